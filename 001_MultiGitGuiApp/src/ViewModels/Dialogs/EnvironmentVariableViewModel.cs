/*
 * A bindable key and value pair, both starting empty and raising change notifications.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace MultiGitGui.App.ViewModels.Dialogs;

public sealed partial class EnvironmentVariableViewModel : ObservableObject
{
    [ObservableProperty] private string _key = string.Empty;
    [ObservableProperty] private string _value = string.Empty;
}
