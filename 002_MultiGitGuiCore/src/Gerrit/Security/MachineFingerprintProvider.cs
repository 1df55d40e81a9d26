/*
 * Returns a per-machine identifier string, or null when none can be read. GetFingerprint picks one
 * reader per operating system, and any system that is neither Windows nor macOS is treated as
 * Linux. Every reader catches its own errors and returns null, and the outer try in GetFingerprint
 * catches anything left, so callers see null instead of an exception. Nothing is cached: each call
 * rereads the registry or files, or starts processes on macOS.
 */
using System.Diagnostics;
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace MultiGitGui.Core.Gerrit.Security;

/// <summary>
/// 按 OS 读取稳定机器标识（Windows: HKLM\SOFTWARE\Microsoft\Cryptography\MachineGuid；
/// Linux: /etc/machine-id / /var/lib/dbus/machine-id；macOS: ioreg IOPlatformUUID）。
/// 任何读取异常或缺失都变成 null/不可服务，绝不回退到通用主机名。
/// </summary>
public sealed class MachineFingerprintProvider : IMachineFingerprintProvider
{
    /// <summary>
    /// Runs the full GetFingerprint, so on macOS checking availability starts the same external
    /// processes as fetching the value.
    /// </summary>
    public bool CanProvide => GetFingerprint() is not null;

    public string? GetFingerprint()
    {
        try
        {
            if (OperatingSystem.IsWindows())
            {
                return GetWindowsMachineGuid();
            }

            if (OperatingSystem.IsMacOS())
            {
                return GetMacPlatformUuid();
            }

            return GetLinuxMachineId();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The attribute pairs with the OperatingSystem.IsWindows guard in GetFingerprint, which lets
    /// the platform analyzer accept the Registry calls.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static string? GetWindowsMachineGuid()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            // A missing key or a non-string value gives null; a value that is present is trimmed.
            var value = key?.GetValue("MachineGuid") as string;
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }
        catch
        {
            return null;
        }
    }

    private static string? GetMacPlatformUuid()
    {
        try
        {
            // Runs ioreg with depth 2 on the IOPlatformExpertDevice class, without a shell, so the
            // arguments go straight to the process.
            var startInfo = new ProcessStartInfo
            {
                FileName = "/usr/sbin/ioreg",
                Arguments = "-d2 -c IOPlatformExpertDevice",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            using var process = Process.Start(startInfo);
            if (process is null)
            {
                return ReadMacFallback();
            }
            // Output is read to its end before the wait, which avoids a stall on a full pipe. The
            // wait itself is capped at 2000 ms.
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit(2000);

            const string marker = "IOPlatformUUID";
            // For a line such as "IOPlatformUUID" = "ABC", firstQuote is the quote closing the key
            // name. The search for = starts there, valueStart is the quote after =, valueEnd is
            // the next quote, and "ABC" is returned trimmed. secondQuote only confirms that
            // another quote exists; the value is located from the equals sign.
            var markerIndex = output.IndexOf(marker, StringComparison.Ordinal);
            if (markerIndex >= 0)
            {
                // 形如（空格数可变）：  "IOPlatformUUID" = "XXXX"
                var firstQuote = output.IndexOf('"', markerIndex + marker.Length);
                if (firstQuote >= 0)
                {
                    var secondQuote = output.IndexOf('"', firstQuote + 1);
                    if (secondQuote >= 0)
                    {
                        var equals = output.IndexOf('=', firstQuote);
                        var valueStart = equals >= 0 ? output.IndexOf('"', equals) : -1;
                        var valueEnd = valueStart >= 0 ? output.IndexOf('"', valueStart + 1) : -1;
                        if (valueStart >= 0 && valueEnd > valueStart)
                        {
                            var value = output.Substring(valueStart + 1, valueEnd - valueStart - 1);
                            if (!string.IsNullOrWhiteSpace(value))
                            {
                                return value.Trim();
                            }
                        }
                    }
                }
            }

            // Reached when the marker, the quotes or a nonblank value are missing. An exception
            // anywhere above also ends in the same fallback.
            return ReadMacFallback();
        }
        catch
        {
            return ReadMacFallback();
        }
    }

    private static string? ReadMacFallback()
    {
        try
        {
            // Output is searched case-insensitively for "Hardware UUID:", and the rest of that
            // line is taken. For "Hardware UUID: ABC" followed by a newline, the result is "ABC".
            var startInfo = new ProcessStartInfo
            {
                FileName = "/usr/sbin/system_profiler",
                Arguments = "SPHardwareDataType",
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            using var process = Process.Start(startInfo);
            if (process is null)
            {
                return null;
            }
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit(2000);

            const string marker = "Hardware UUID:";
            var index = output.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
            if (index >= 0)
            {
                var rest = output.Substring(index + marker.Length).Trim();
                var newline = rest.IndexOf('\n');
                if (newline >= 0)
                {
                    rest = rest.Substring(0, newline).Trim();
                }
                return string.IsNullOrWhiteSpace(rest) ? null : rest;
            }

            return null;
        }
        catch
        {
            return null;
        }
    }

    private static string? GetLinuxMachineId()
    {
        // /etc/machine-id is tried first. The dbus path is used only when the first is missing,
        // unreadable or blank.
        return TryRead("/etc/machine-id") ?? TryRead("/var/lib/dbus/machine-id");
    }

    /// <summary>
    /// Whitespace-only content and any read error both give null, which lets the ?? in
    /// GetLinuxMachineId move on to the next path.
    /// </summary>
    internal static string? TryRead(string path)
    {
        try
        {
            if (!File.Exists(path))
            {
                return null;
            }

            var value = File.ReadAllText(path).Trim();
            return string.IsNullOrWhiteSpace(value) ? null : value;
        }
        catch
        {
            return null;
        }
    }
}
