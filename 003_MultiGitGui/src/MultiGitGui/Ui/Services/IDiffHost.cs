using System.ComponentModel;
using System.Windows.Input;

namespace MultiGitGui.Ui.Services;

/// <summary>
/// What the diff view needs from the program hosting it: the content-maximize state and its toggle,
/// whether file history can be shown, the clipboard and opening a file with its default application.
/// </summary>
public interface IDiffHost : INotifyPropertyChanged
{
    bool IsContentMaximized { get; }

    ICommand? ToggleContentMaximizedCommand { get; }

    bool CanShowFileHistory { get; }

    Task CopyTextAsync(string text);

    void OpenWithDefaultApp(string path);
}
