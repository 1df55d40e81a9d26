namespace MultiGitGui.Core.Bootstrap;

using MultiGitGui.Core.Diagnostics;

public static partial class AppBootstrap {
}
