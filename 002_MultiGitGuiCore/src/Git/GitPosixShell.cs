using System.IO;

namespace MultiGitGui.Core.Git;

/// <summary>
/// Finds the POSIX <c>sh</c> that git's hooks and sequence-editor scripts run under.
/// </summary>
public static class GitPosixShell
{
    /// <summary>
    /// Outside Windows the system <c>/bin/sh</c>; on Windows the <c>sh.exe</c> a Git for Windows
    /// install ships beside <c>cmd\git.exe</c> or under the exec path's install root. Null when
    /// none exists.
    /// </summary>
    public static string? Resolve(string executablePath, string? execPath)
    {
        if (!OperatingSystem.IsWindows())
        {
            return File.Exists("/bin/sh") ? "/bin/sh" : null;
        }

        foreach (var start in new[] { Path.GetDirectoryName(executablePath), execPath })
        {
            // Walk up from git.exe's folder or from mingw64\libexec\git-core to the install root.
            for (var directory = start; !string.IsNullOrEmpty(directory); directory = Path.GetDirectoryName(directory))
            {
                foreach (var candidate in new[] { Path.Combine(directory, "bin", "sh.exe"), Path.Combine(directory, "usr", "bin", "sh.exe") })
                {
                    if (File.Exists(candidate))
                    {
                        return candidate;
                    }
                }
            }
        }

        return null;
    }
}
