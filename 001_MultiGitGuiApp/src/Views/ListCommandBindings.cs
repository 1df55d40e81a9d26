/*
 * Lets a ListBox forward selection changes and double taps to ICommand objects set through two
 * attached properties. Setting either property runs a class handler that unhooks the matching
 * ListBox event and, if the new value is a command, hooks it again. Each event handler reads the
 * command back from the list box when the event fires. A selection change passes the selected item
 * to the command, while a double tap passes null.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using System.Windows.Input;

namespace MultiGitGui.App.Views;

public static class ListCommandBindings
{
  /// <summary>
  /// Registered only for ListBox, with a null default and one-way binding as the default mode.
  /// </summary>
  public static readonly AttachedProperty<ICommand> SelectItemCommandProperty =
    AvaloniaProperty.RegisterAttached<ListBox, ICommand>(
      "SelectItemCommand",
      typeof(ListCommandBindings),
      null!,
      inherits: false,
      defaultBindingMode: Avalonia.Data.BindingMode.OneWay);

  public static readonly AttachedProperty<ICommand> DoubleTappedCommandProperty =
    AvaloniaProperty.RegisterAttached<ListBox, ICommand>(
      "DoubleTappedCommand",
      typeof(ListCommandBindings),
      null!,
      inherits: false,
      defaultBindingMode: Avalonia.Data.BindingMode.OneWay);

  static ListCommandBindings()
  {
    SelectItemCommandProperty.Changed.AddClassHandler<ListBox>(
      OnSelectItemCommandChanged);
    DoubleTappedCommandProperty.Changed.AddClassHandler<ListBox>(
      OnDoubleTappedCommandChanged);
  }

  public static ICommand GetSelectItemCommand(AvaloniaObject element) =>
    element.GetValue(SelectItemCommandProperty);

  public static void SetSelectItemCommand(AvaloniaObject element,
    ICommand value) =>
    element.SetValue(SelectItemCommandProperty, value);

  public static ICommand GetDoubleTappedCommand(AvaloniaObject element) =>
    element.GetValue(DoubleTappedCommandProperty);

  public static void SetDoubleTappedCommand(AvaloniaObject element,
    ICommand value) =>
    element.SetValue(DoubleTappedCommandProperty, value);

  private static void OnSelectItemCommandChanged(ListBox listBox,
    AvaloniaPropertyChangedEventArgs e)
  {
    // Removing first stops a reassigned command from hooking the same handler twice, and a null
    // value leaves the event unhooked.
    listBox.SelectionChanged -= OnSelectionChanged;

    if (e.NewValue is ICommand)
    {
      listBox.SelectionChanged += OnSelectionChanged;
    }
  }

  private static void OnDoubleTappedCommandChanged(ListBox listBox,
    AvaloniaPropertyChangedEventArgs e)
  {
    listBox.DoubleTapped -= OnDoubleTapped;
    if (e.NewValue is ICommand)
    {
      listBox.DoubleTapped += OnDoubleTapped;
    }
  }

  private static void OnSelectionChanged(object? sender,
    SelectionChangedEventArgs e)
  {
    if (sender is not ListBox listBox ||
       GetSelectItemCommand(listBox) is not ICommand command)
    {
      return;
    }

    var selected = listBox.SelectedItem;
    // Clearing the selection gives a null item, which is never forwarded to the command.
    if (selected is null || !command.CanExecute(selected))
    {
      return;
    }

    command.Execute(selected);
  }

  private static void OnDoubleTapped(object? sender, TappedEventArgs e)
  {
    if (sender is not ListBox listBox ||
       GetDoubleTappedCommand(listBox) is not ICommand command)
    {
      return;
    }

    // The command receives null here, not the tapped item.
    if (!command.CanExecute(null))
    {
      return;
    }

    command.Execute(null);
  }
}
