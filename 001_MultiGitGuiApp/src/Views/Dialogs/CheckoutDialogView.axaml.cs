/*
 * Drives the checkout dialog's branch picker from code-behind; whether the popup of branch
 * candidates is open lives in the view model's IsPickerOpen. The “..” button opens the popup and
 * focuses CandidateList. Escape closes it, and losing focus closes it only when focus has not
 * moved into the list or the button. A candidate is applied through ApplyCandidateCommand either
 * by Enter on the selected item or by a left-button press on a row.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Avalonia.VisualTree;
using MultiGitGui.App.ViewModels.Dialogs;
namespace MultiGitGui.App.Views.Dialogs;
public partial class CheckoutDialogView : UserControl
{
    public CheckoutDialogView()
    {
        InitializeComponent();

        // 用隧道路由订阅指针按下事件：
        // 候选分支是 Popup 里的悬浮列表，在列表项自身处理之前先拿到按下事件。
        CandidateList.AddHandler(PointerPressedEvent, OnCandidateListPointerPressed, RoutingStrategies.Tunnel, handledEventsToo: false);
    }

    private void OnPickBranchClick(object? sender, RoutedEventArgs e)
    {
        // Every handler does nothing until a CheckoutDialogViewModel is bound as DataContext.
        if (DataContext is not CheckoutDialogViewModel viewModel)
        {
            return;
        }

        // 弹窗已经打开时，再次点击“..”只把候选列表重新聚焦回来。
        if (viewModel.IsPickerOpen)
        {
            CandidateList.Focus();
            return;
        }

        // The list is focused right after opening so arrow keys and Enter reach
        // OnCandidateListKeyDown straight away.
        viewModel.IsPickerOpen = true;
        CandidateList.Focus();
    }

    private void OnBranchKeyDown(object? sender, KeyEventArgs e)
    {
        if (DataContext is not CheckoutDialogViewModel viewModel)
        {
            return;
        }

        // 候选弹窗打开时 Esc 只关闭弹窗。
        if (e.Key == Key.Escape && viewModel.IsPickerOpen)
        {
            viewModel.IsPickerOpen = false;
            e.Handled = true;
        }
    }

    private void OnBranchLostFocus(object? sender, RoutedEventArgs e)
    {
        // With the popup already closed there is nothing to decide, so no deferred check is
        // queued.
        if (DataContext is not CheckoutDialogViewModel viewModel || !viewModel.IsPickerOpen)
        {
            return;
        }

        // 失焦可能是点到了候选列表或“..”按钮，延后一拍判断真实焦点落点，避免误关弹窗。
        Dispatcher.UIThread.Post(() =>
        {
            // Both targets are checked because a click on the list or on the “..” button moves
            // focus there while the popup should stay open.
            if (!CandidateList.IsKeyboardFocusWithin && !PickBranchButton.IsKeyboardFocusWithin)
            {
                viewModel.IsPickerOpen = false;
            }
        }, DispatcherPriority.Input);
    }

    private void OnCandidateListKeyDown(object? sender, KeyEventArgs e)
    {
        if (DataContext is not CheckoutDialogViewModel viewModel)
        {
            return;
        }

        // 候选列表上 Esc：关闭弹窗，然后把焦点拉回填写框。
        if (e.Key == Key.Escape)
        {
            viewModel.IsPickerOpen = false;
            e.Handled = true;
            BranchBox.Focus();
            return;
        }

        // 回车应用当前选中的候选。
        if (e.Key != Key.Enter)
        {
            return;
        }

        // Enter with no selected candidate stays unhandled and keeps routing.
        if (CandidateList.SelectedItem is BranchCandidateViewModel candidate)
        {
            viewModel.ApplyCandidateCommand.Execute(candidate);
            e.Handled = true;
        }
    }

    private void OnCandidateListPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Right or middle presses fall through to normal list handling.
        if (DataContext is not CheckoutDialogViewModel viewModel
            || !e.GetCurrentPoint(CandidateList).Properties.IsLeftButtonPressed)
        {
            return;
        }

        // 候选列表是 Popup 中的悬浮面板；按到列表行时直接应用对应的候选。
        if (e.Source is Visual visual
            && visual.FindAncestorOfType<ListBoxItem>() is { DataContext: BranchCandidateViewModel candidate })
        {
            // The source may be a child inside the row, so the nearest ListBoxItem ancestor
            // supplies the candidate; marking it handled keeps the row from processing the press
            // as well.
            viewModel.ApplyCandidateCommand.Execute(candidate);
            e.Handled = true;
        }
    }
}
