/*
 * Wraps the host in a NativeDialogHost when native backdrops are in use; otherwise returns it
 * unchanged.
 */
namespace MultiGitGui.App.Views;

using MultiGitGui.Ui.Theming;

public static class DialogHostFactory
{
    public static IDialogHostWindow Create(IDialogHostWindow host)
    {
        if (!VisualStyleRuntime.UsesNativeBackdrop)
        {
            return host;
        }

        return new NativeDialogHost(host);
    }
}
