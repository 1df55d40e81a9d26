/*
 * Builds a conflict-resolution window in code around a ConflictWorkbenchViewModel. It has a
 * refresh toolbar, a blurred card holding either the conflict list or an empty-state message, and
 * a complete button. The list selection is two-way bound to SelectedConflict, and double-tap or
 * Enter sends the selected FileChange to OpenMergeEditorCommand. A context menu passes the
 * right-clicked FileChange to the take-ours and take-theirs commands. The constructor subscribes
 * to the view model's RequestClose and PropertyChanged events, and OnClosed removes both handlers
 * before calling CompleteAsyncWork.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using MultiGitGui.App.ViewModels;
using MultiGitGui.Core.Models;
using MultiGitGui.Ui.Controls;
using System;
using System.Globalization;
using System.Threading.Tasks;

namespace MultiGitGui.App.Views;

public sealed class ConflictWorkbenchWindow : Window
{
	private readonly ConflictWorkbenchViewModel _viewModel;

	public ConflictWorkbenchWindow(ConflictWorkbenchViewModel viewModel)
	{
		_viewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));

		DataContext = viewModel;
		Title = viewModel.Title;
		Width = 900;
		Height = 560;
		MinWidth = 600;
		MinHeight = 400;
		WindowStartupLocation = WindowStartupLocation.CenterOwner;

		// TransparencyLevelHint is an ordered preference list, so macOS tries acrylic blur first
		// and falls back to plain transparency, while other platforms request transparency only.
		TransparencyLevelHint = OperatingSystem.IsMacOS()
			? new[] { WindowTransparencyLevel.AcrylicBlur, WindowTransparencyLevel.Transparent }
			: new[] { WindowTransparencyLevel.Transparent };
		Background = Brushes.Transparent;
		TransparencyBackgroundFallback = Brushes.Transparent;
		Classes.Add("visualEffects");

		// Set owner to main window if available
		if (Avalonia.Application.Current?.ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime lifetime)
		{
			// Owner is assigned only under the classic desktop lifetime and only when a main
			// window exists, which is what CenterOwner positions against.
			if (lifetime.MainWindow is Window mainWindow)
			{
				Owner = mainWindow;
			}
		}

		// Toolbar with refresh button
		var refreshButton = new Button
		{
			Content = viewModel.RefreshLabel,
			Command = viewModel.RefreshCommand
		};

		var toolbar = new StackPanel
		{
			Orientation = Orientation.Horizontal,
			HorizontalAlignment = HorizontalAlignment.Left,
			Spacing = 6,
			Margin = new Thickness(8, 6)
		};
		toolbar.Children.Add(refreshButton);

		// List of conflicts
		var listBox = new ListBox
		{
			ItemsSource = viewModel.Conflicts,
			Margin = new Thickness(8, 0)
		};
		// TwoWay keeps the list's SelectedItem and the view model's SelectedConflict in sync in
		// both directions.
		listBox.Bind(
			ListBox.SelectedItemProperty,
			new Binding(nameof(ConflictWorkbenchViewModel.SelectedConflict))
			{
				Source = viewModel,
				Mode = BindingMode.TwoWay
			});

		// Custom item template to preserve DataContext for ContextMenu
		listBox.ItemTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<FileChange>((change, _) =>
		{
			var stack = new StackPanel { Orientation = Orientation.Vertical, Margin = new Thickness(4, 2) };
			stack.Children.Add(new TextBlock { Text = change?.Path ?? string.Empty, FontWeight = FontWeight.SemiBold });
			var desc = new TextBlock { Text = change?.ConflictDescription ?? string.Empty, Opacity = 0.7, FontSize = 12 };
			// A null or empty description hides the second line, so those items render as a single
			// path line.
			desc.IsVisible = !string.IsNullOrEmpty(change?.ConflictDescription);
			stack.Children.Add(desc);
			return stack;
		}, true);

		// Wire up double-tap and Enter key for opening merge editor
		listBox.DoubleTapped += async (_, _) => await TryOpenMergeEditorAsync(listBox);
		// Only Enter triggers the editor here; every other key passes through untouched.
		listBox.KeyDown += async (_, e) =>
		{
			if (e.Key == Key.Enter)
			{
				await TryOpenMergeEditorAsync(listBox);
			}
		};

		// Context menu for conflicts
		var takeOursItem = new MenuItem
		{
			Header = viewModel.TakeOursLabel,
			Command = viewModel.TakeOursCommand
		};
		var takeTheirsItem = new MenuItem
		{
			Header = viewModel.TakeTheirsLabel,
			Command = viewModel.TakeTheirsCommand
		};

		var contextMenu = new ContextMenu
		{
			ItemsSource = new[] { takeOursItem, takeTheirsItem }
		};
		listBox.ContextMenu = contextMenu;

		// Track which file was right-clicked for context menu commands
		FileChange? contextFile = null;

		// Set CommandParameter when context menu is requested
		listBox.AddHandler(InputElement.ContextRequestedEvent, (_, e) =>
		{
			// Handles the event in the tunnel phase, so it runs before the item under the pointer.
			// FindFileChange climbs from the event source to the nearest FileChange. If the
			// request did not start on an item, the current selection is used. The result goes
			// into contextFile, which the Opening handler below also reads.
			contextFile = FindFileChange(e.Source as Control) ?? viewModel.SelectedConflict;

			// Select the item under the pointer
			if (contextFile is not null)
			{
				// Selecting the right-clicked row makes the highlighted item match the file the
				// menu commands will act on.
				listBox.SelectedItem = contextFile;
				viewModel.SelectedConflict = contextFile;
				takeOursItem.CommandParameter = contextFile;
				takeTheirsItem.CommandParameter = contextFile;
			}
		}, RoutingStrategies.Tunnel, handledEventsToo: false);

		// Re-resolves the parameter at open time so both menu items always carry a target: the
		// last recorded context file, or else the current selection.
		contextMenu.Opening += (_, _) =>
		{
			var target = contextFile ?? viewModel.SelectedConflict;
			takeOursItem.CommandParameter = target;
			takeTheirsItem.CommandParameter = target;
		};

		// Empty state text
		var emptyText = new TextBlock
		{
			Text = viewModel.EmptyText,
			HorizontalAlignment = HorizontalAlignment.Center,
			VerticalAlignment = VerticalAlignment.Center,
			Margin = new Thickness(16),
			Opacity = 0.6
		};
		// Both visibilities hang off HasConflicts in opposite senses. When it is true the list
		// shows and the text hides, and when it is false the reverse.
		emptyText.Bind(
			IsVisibleProperty,
			new Binding(nameof(ConflictWorkbenchViewModel.HasConflicts))
			{
				Source = viewModel,
				Converter = new InverseBooleanConverter()
			});
		listBox.Bind(
			IsVisibleProperty,
			new Binding(nameof(ConflictWorkbenchViewModel.HasConflicts))
			{
				Source = viewModel
			});

		// Transparent list background
		listBox.Background = Brushes.Transparent;
		listBox.BorderThickness = new Thickness(0);

		// Blur container for the conflict list
		var listContainer = new BackdropBlurBorder
		{
			Classes = { "card" },
			BlurRadius = 16,
			CornerRadius = new CornerRadius(12),
			Padding = new Thickness(4),
			Margin = new Thickness(8, 4, 8, 4),
			ClipToBounds = true
		};

		// Both children sit in the same grid cell and overlap; the HasConflicts bindings decide
		// which one is visible.
		var listGrid = new Grid();
		listGrid.Children.Add(listBox);
		listGrid.Children.Add(emptyText);
		listContainer.Child = listGrid;

		// Complete merge button
		var completeButton = new Button
		{
			Content = viewModel.CompleteLabel,
			Command = viewModel.CompleteCommand,
			Classes = { "primary" },
			HorizontalAlignment = HorizontalAlignment.Right,
			Margin = new Thickness(8, 6)
		};

		var bottomBar = new StackPanel
		{
			Orientation = Orientation.Horizontal,
			HorizontalAlignment = HorizontalAlignment.Right,
			Children = { completeButton }
		};

		// Main layout
		var mainGrid = new Grid
		{
			RowDefinitions = new RowDefinitions("Auto,*,Auto")
		};
		// Auto rows size the toolbar and bottom bar to their content, and the star row gives all
		// remaining height to the list.
		Grid.SetRow(toolbar, 0);
		Grid.SetRow(listContainer, 1);
		Grid.SetRow(bottomBar, 2);

		mainGrid.Children.Add(toolbar);
		mainGrid.Children.Add(listContainer);
		mainGrid.Children.Add(bottomBar);

		// Window background blur
		var backdropBlur = new BackdropBlurBorder
		{
			Classes = { "card" },
			BlurRadius = 20,
			CornerRadius = new CornerRadius(14),
			Margin = new Thickness(8),
			Padding = new Thickness(8),
			ClipToBounds = true,
			Child = mainGrid
		};

		Content = backdropBlur;

		// Wire up close request
		viewModel.RequestClose += OnRequestClose;

		Closed += OnClosed;
		// These two handlers and RequestClose are removed in OnClosed.
		_viewModel.PropertyChanged += OnViewModelPropertyChanged;
	}

	/// <summary>
	/// Walks up the Parent chain until a control whose DataContext is a FileChange, and returns
	/// null after passing the root. For example, a click on an item's path TextBlock inherits that
	/// item's FileChange as DataContext and returns it at once.
	/// </summary>
	private static FileChange? FindFileChange(Control? control)
	{
		while (control is not null)
		{
			if (control.DataContext is FileChange change)
			{
				return change;
			}

			control = control.Parent as Control;
		}

		return null;
	}

	private void OnViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
	{
		// Title is the only property copied by hand; the other view-model values reach the UI
		// through bindings or are read once at construction.
		if (e.PropertyName == nameof(ConflictWorkbenchViewModel.Title))
		{
			Title = _viewModel.Title;
		}
	}

	private void OnRequestClose(object? sender, EventArgs e)
	{
		Close();
	}

	private async Task TryOpenMergeEditorAsync(ListBox listBoxControl)
	{
		// Get current selection from the list box or ViewModel
		FileChange? selectedConflict = listBoxControl.SelectedItem as FileChange ?? _viewModel.SelectedConflict;
		if (selectedConflict is null)
		{
			return;
		}

		// Checks CanExecute first so a disabled command is skipped instead of run.
		if (_viewModel.OpenMergeEditorCommand.CanExecute(selectedConflict))
		{
			await _viewModel.OpenMergeEditorCommand.ExecuteAsync(selectedConflict);
		}
	}

	private void OnClosed(object? sender, EventArgs e)
	{
		_viewModel.RequestClose -= OnRequestClose;
		Closed -= OnClosed;
		_viewModel.PropertyChanged -= OnViewModelPropertyChanged;

		// Runs after every handler is detached, so no further view-model events reach this window.
		_viewModel.CompleteAsyncWork();
	}

	/// <summary>
	/// Convert negates a bool and returns true for anything else, such as null, so the empty text
	/// shows while HasConflicts yields no bool. ConvertBack negates a bool and returns false
	/// otherwise.
	/// </summary>
	private sealed class InverseBooleanConverter : IValueConverter
	{
		public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
		{
			if (value is bool b)
			{
				return !b;
			}
			return true;
		}

		public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
		{
			if (value is bool b)
			{
				return !b;
			}
			return false;
		}
	}
}
