/*
 * Hosts the rebase workbench view in its own window and keeps that window in step with the view
 * model through events. The view model raises RequestClose and RequestActivate, and the window
 * mirrors Title changes. Native close attempts are intercepted unless AllowNativeClose is set.
 * While a run is Starting or Running, closing is refused with an error. Otherwise the attempt
 * becomes RequestCancel, so the view model decides when to close. All subscriptions are removed in
 * OnClosed.
 */
using System;
using System.ComponentModel;
using Avalonia.Controls;
using MultiGitGui.App.ViewModels;
using MultiGitGui.Ui.Controls;

namespace MultiGitGui.App.Views;

public sealed class RebaseWorkbenchWindow : Window
{
    private readonly RebaseWorkbenchViewModel _viewModel;

    public RebaseWorkbenchWindow(RebaseWorkbenchViewModel viewModel)
    {
        _viewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
        // The child RebaseWorkbenchView inherits this DataContext.
        DataContext = viewModel;
        Title = viewModel.Title;
        Width = 1100;
        Height = 720;
        MinWidth = 720;
        MinHeight = 480;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = Avalonia.Media.Brushes.Transparent;
        TransparencyBackgroundFallback = Avalonia.Media.Brushes.Transparent;
        // On macOS acrylic blur is requested first, with plain transparency as the fallback; on
        // other platforms only transparency is requested.
        TransparencyLevelHint = OperatingSystem.IsMacOS()
            ? new[] { WindowTransparencyLevel.AcrylicBlur, WindowTransparencyLevel.Transparent }
            : new[] { WindowTransparencyLevel.Transparent };
        Classes.Add("visualEffects");
        // The main window becomes the owner only under the classic desktop lifetime and only when
        // it exists.
        if (Avalonia.Application.Current?.ApplicationLifetime is
            Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop
            && desktop.MainWindow is { } main)
        {
            Owner = main;
        }
        Content = new BackdropBlurBorder
        {
            Classes = { "card" },
            BlurRadius = 20,
            CornerRadius = new Avalonia.CornerRadius(14),
            Margin = new Avalonia.Thickness(8),
            Padding = new Avalonia.Thickness(4),
            ClipToBounds = true,
            Child = new RebaseWorkbenchView()
        };
        viewModel.RequestClose += OnRequestClose;
        viewModel.RequestActivate += OnRequestActivate;
        viewModel.PropertyChanged += OnViewModelPropertyChanged;
        Closed += OnClosed;
        Closing += OnClosing;
    }

    private void OnClosing(object? sender, WindowClosingEventArgs e)
    {
        if (_viewModel.AllowNativeClose)
        {
            return;
        }
        if (_viewModel.Phase is RebaseWorkbenchPhase.Starting or RebaseWorkbenchPhase.Running)
        {
            e.Cancel = true;
            _viewModel.Error = Ui.Localization.Loc.Instance.Get("RebaseWorkbenchCannotCloseWhileRunning");
            return;
        }
        // Any other phase cancels the native close and hands the decision to the view model
        // through RequestCancel.
        e.Cancel = true;
        _viewModel.RequestCancel();
    }

    /// <summary>
    /// Close() goes through OnClosing again, so RequestClose only closes the window if
    /// AllowNativeClose is already true when it is raised.
    /// </summary>
    private void OnRequestClose(object? sender, EventArgs e) => Close();

    private void OnRequestActivate(object? sender, EventArgs e)
    {
        // A minimized window is restored first so that Activate actually brings it into view.
        if (WindowState == WindowState.Minimized)
        {
            WindowState = WindowState.Normal;
        }
        Activate();
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(RebaseWorkbenchViewModel.Title))
        {
            Title = _viewModel.Title;
        }
    }

    /// <summary>
    /// Detaching from the view model's events stops it from referencing this closed window.
    /// </summary>
    private void OnClosed(object? sender, EventArgs e)
    {
        _viewModel.RequestClose -= OnRequestClose;
        _viewModel.RequestActivate -= OnRequestActivate;
        _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
        Closing -= OnClosing;
        Closed -= OnClosed;
    }
}
