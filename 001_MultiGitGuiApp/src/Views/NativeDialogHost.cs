/*
 * Routes a host's dialog surface into a separate window that is created on first use. That window
 * shows and hides itself as its dialog layer's visibility changes. The wrapped host still supplies
 * data context, focus manager, modal state and closed status. Escape and close attempts in the
 * dialog window surface as EscapePressed. When the host closes, the dialog window is closed for
 * real and Closed is re-raised. Activating the owner re-activates a visible dialog so it stays in
 * front.
 */
namespace MultiGitGui.App.Views;

using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Threading;
using MultiGitGui.App.ViewModels;
using MultiGitGui.App.ViewModels.Dialogs;

/// <summary>
/// Shows dialogs in a separate <see cref="NativeDialogWindow"/> while exposing
/// the <see cref="IDialogHostWindow"/> surface of the wrapped host. The dialog
/// content still binds through <see cref="DataContext"/> to the host's
/// view-model; animation and backdrop calls are no-ops here.
/// </summary>
public sealed class NativeDialogHost : IDialogHostWindow
{
    private readonly IDialogHostWindow _host;
    private readonly Window? _owner;
    private NativeDialogWindow? _window;

    public NativeDialogHost(IDialogHostWindow host)
    {
        _host = host;
        // Null when the host is not an Avalonia Window; sizing then falls back to the sheet limits
        // and the dialog is shown without an owner.
        _owner = host as Window;
        _host.Closed += OnHostClosed;

        if (_owner is not null)
        {
            _owner.Activated += (_, _) =>
            {
                if (_window?.IsVisible == true)
                {
                    _window.Activate();
                }
            };
        }
    }

    /// <summary>
    /// Reading any of these window parts creates the dialog window if it does not yet exist.
    /// </summary>
    public NativeDialogWindow Window => EnsureWindow();

    public DialogHost DialogHost => EnsureWindow().Dialogs;

    public Panel DialogLayer => EnsureWindow().DialogLayer;

    public MultiGitGui.Ui.Controls.DialogGlassBorder DialogFrame => EnsureWindow().DialogFrame;

    public bool IsClosed => _host.IsClosed;

    public object? DataContext => _host.DataContext;

    /// <summary>
    /// Uses the dialog window's provider only once that window exists; reading this never creates
    /// it.
    /// </summary>
    public Avalonia.Platform.Storage.IStorageProvider? StorageProvider =>
        _window?.StorageProvider ?? _host.StorageProvider;

    public IFocusManager? FocusManager => _host.FocusManager;

    public event EventHandler? EscapePressed;

    public event EventHandler? Closed;

    public void SetDialogModalState(bool isModal)
    {
        _host.SetDialogModalState(isModal);
    }

    public void ResetDialogPlacement()
    {
        // A hidden window is left alone here, since Show fits it again when it next appears.
        var window = EnsureWindow();
        if (!window.IsVisible)
        {
            return;
        }

        // The default size is zero, which Fit treats as no owner size and answers with the sheet
        // limits.
        var ownerClient = _owner?.ClientSize ?? default;
        window.Fit(ownerClient, IsLargeDialog(window.Dialogs.DialogContent));
        window.CenterOnOwner();
    }

    public void AnimateDialogIn()
    {
    }

    public Task AnimateDialogOutAsync()
    {
        return Task.CompletedTask;
    }

    public void ResetDialogAnimationState()
    {
    }

    public void FocusPreferredDialogControl()
    {
        EnsureWindow().FocusPreferredControl();
    }

    public Task PushDialogBackdropAsync()
    {
        return Task.CompletedTask;
    }

    public void PopDialogBackdrop()
    {
    }

    /// <summary>
    /// Workbench and commit-details content get a fixed share of the owner instead of sizing to
    /// their content.
    /// </summary>
    internal static bool IsLargeDialog(object? content)
    {
        return content is RebaseWorkbenchViewModel
            or ConflictWorkbenchViewModel
            or CommitDetailsDialogViewModel;
    }

    private NativeDialogWindow EnsureWindow()
    {
        if (_window is not null)
        {
            return _window;
        }

        var window = new NativeDialogWindow();
        window.EscapeRequested += (_, _) => EscapePressed?.Invoke(this, EventArgs.Empty);
        // Showing the dialog layer shows the window and hiding it hides the window; changes to any
        // other property are ignored.
        window.DialogLayer.PropertyChanged += (_, e) =>
        {
            if (e.Property != Visual.IsVisibleProperty)
            {
                return;
            }

            if (window.DialogLayer.IsVisible)
            {
                Show(window);
            }
            else if (window.IsVisible)
            {
                window.Hide();
            }
        };

        // Cached so later accessors reuse one window and the handlers above are attached only
        // once.
        _window = window;
        return window;
    }

    private void Show(NativeDialogWindow window)
    {
        // Repeated visibility notifications neither re-fit nor re-show a window that is already
        // up.
        if (window.IsVisible)
        {
            return;
        }

        var ownerClient = _owner?.ClientSize ?? default;
        window.Fit(ownerClient, IsLargeDialog(window.Dialogs.DialogContent));

        if (_owner is not null)
        {
            // Showing with an owner ties the dialog to the owner window; without one it opens as a
            // plain top-level window.
            window.Show(_owner);
        }
        else
        {
            window.Show();
        }
    }

    private void OnHostClosed(object? sender, EventArgs e)
    {
        // CloseForReal is needed because a plain Close from a user request would be cancelled and
        // turned into EscapeRequested.
        _window?.CloseForReal();
        Closed?.Invoke(this, EventArgs.Empty);
    }
}
