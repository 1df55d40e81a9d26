using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows.Input;

using MultiGitGui.App.ViewModels;
using MultiGitGui.Ui.Services;

namespace MultiGitGui.App.Services;

/// <summary>
/// Adapts the app's shell + window-layout services into the UI-library-owned <see cref="IDiffHost"/> contract
/// so the shared UI code stays independent of the app. Thin forward: clipboard and default-app open go through the
/// shell; maximize state and its toggle command come from the window layout, with change notification forwarded.
/// </summary>
public sealed class DiffHostAdapter : IDiffHost, INotifyPropertyChanged
{
    private readonly IShellService _shell;
    private readonly WindowLayoutState _layout;

    public DiffHostAdapter(IShellService shell, WindowLayoutState layout)
    {
        _shell = shell;
        _layout = layout;
        // Only IsContentMaximized is re-raised with this adapter as the sender; the layout's other
        // property changes are not forwarded.
        _layout.PropertyChanged += (_, e) =>
        {
            // A null property name means that all properties changed, so it also has to be
            // forwarded as a change to IsContentMaximized.
            if (e.PropertyName == nameof(WindowLayoutState.IsContentMaximized) || e.PropertyName == null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsContentMaximized)));
            }
        };
    }

    public bool IsContentMaximized => _layout.IsContentMaximized;

    /// <summary>
    /// Returns the layout's own command object, so its CanExecute state follows the layout.
    /// </summary>
    public ICommand ToggleContentMaximizedCommand => _layout.ToggleContentMaximizedCommand;

    /// <summary>
    /// Always true; this host never hides file history.
    /// </summary>
    public bool CanShowFileHistory => true;

    public Task CopyTextAsync(string text) => _shell.CopyTextAsync(text);

    public void OpenWithDefaultApp(string path) => _shell.OpenWithDefaultApp(path);

    public event PropertyChangedEventHandler? PropertyChanged;
}
