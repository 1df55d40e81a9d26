using System.Threading.Tasks;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using MultiGitGui.Ui.Controls;

namespace MultiGitGui.App.Views;

/// <summary>
/// The host-window surface a <see cref="DialogService"/> needs. Splitting it out of
/// <see cref="MainWindow"/> allows a second window (e.g. <c>GerritWindow</c>) to host its
/// own <see cref="Ui.Controls.DialogHost"/> without duplicating the service.
/// </summary>
public interface IDialogHostWindow
{
    /// <summary>
    /// The members below are what DialogService needs from any window that hosts dialogs.
    /// </summary>
    Ui.Controls.DialogHost DialogHost { get; }
    Avalonia.Controls.Panel DialogLayer { get; }
    DialogGlassBorder DialogFrame { get; }

    void SetDialogModalState(bool isModal);
    bool IsClosed { get; }
    void ResetDialogPlacement();
    void AnimateDialogIn();
    Task AnimateDialogOutAsync();
    void ResetDialogAnimationState();
    void FocusPreferredDialogControl();
    Task PushDialogBackdropAsync();
    void PopDialogBackdrop();

    event System.EventHandler EscapePressed;
    /// <summary>
    /// Lets the dialog service react when its host window goes away.
    /// </summary>
    event System.EventHandler Closed;

    object? DataContext { get; }
    IStorageProvider StorageProvider { get; }
    IFocusManager? FocusManager { get; }
}
