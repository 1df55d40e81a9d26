namespace MultiGitGui.Core.Gerrit.Security;

/// <summary>
/// 机器绑定 Gerrit 凭据的可持久化结构；不得包含明文 token 或任何可驱动解密的材料。
/// </summary>
public sealed class GerritCredentialEnvelope
{
    /// <summary>
    /// TryLoad rejects any envelope whose Version differs from this value, so raising it makes
    /// files saved earlier unreadable, and they get deleted.
    /// </summary>
    public const int CurrentVersion = 1;
    /// <summary>
    /// Only new saves use this count. Loading uses the Iterations value stored in the envelope, so
    /// changing it does not break existing files.
    /// </summary>
    public const int CurrentIterations = 100_000;

    public int Version { get; set; } = CurrentVersion;

    public int Iterations { get; set; } = CurrentIterations;

    /// <summary>Base64 编码的随机 salt（16 字节）。</summary>
    public string Salt { get; set; } = string.Empty;

    /// <summary>Base64 编码的 AES-GCM nonce（12 字节）。</summary>
    public string Nonce { get; set; } = string.Empty;

    /// <summary>Base64 编码的 AES-GCM 密文。</summary>
    public string Ciphertext { get; set; } = string.Empty;

    /// <summary>Base64 编码的 AES-GCM auth tag（16 字节）。</summary>
    public string Tag { get; set; } = string.Empty;
}
