namespace MultiGitGui.Core.Gerrit.Security;

/// <summary>A stable identifier of this machine, which the stored Gerrit credentials are bound to.</summary>
public interface IMachineFingerprintProvider
{
    /// <summary>Whether a fingerprint can be read on this machine.</summary>
    bool CanProvide { get; }

    /// <summary>The fingerprint, or null when none can be read.</summary>
    string? GetFingerprint();
}
