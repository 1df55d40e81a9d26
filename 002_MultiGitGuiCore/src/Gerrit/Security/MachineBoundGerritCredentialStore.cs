/*
 * Saves, loads and clears one encrypted token file. Saving derives a 256-bit key from the machine
 * fingerprint, a fixed discriminator and a fresh salt, encrypts with AES-GCM under a fresh nonce,
 * and writes the Base64 parts as a JSON envelope through an atomic write. Loading reverses those
 * steps using the salt, nonce and iteration count stored in the envelope. Save, load and clear
 * each hold the same lock, so within one instance they never interleave. On load, a malformed or
 * undecryptable envelope, or an unavailable fingerprint, deletes the file. A missing file or a
 * read error leaves the disk as it was.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using MultiGitGui.Core.Git;
using MultiGitGui.Core.Storage;

namespace MultiGitGui.Core.Gerrit.Security;

/// <summary>
/// 机器绑定的 Gerrit 凭据存储：用 PBKDF2-SHA256 + AES-GCM 把 token 加密后落盘到
/// <c>gerrit/credential.json</c>；信封密钥由本机机器标识与场景常量派生，因此在另一台
/// 机器或把文件复制过去均无法解密。解密失败或格式错误一律把凭据视为无效并删除
/// 损坏文件——<see cref="TryLoad"/> 绝不把损坏内容当作 token 返回。
/// </summary>
public sealed class MachineBoundGerritCredentialStore : IGerritCredentialStore
{
    /// <summary>派生密钥时拼接的固定场景常量；把它换掉会让旧信封在新实现下解不出来。</summary>
    private const string Discriminator = "MultiGitGui.Gerrit.Credential.v1";

    private readonly IStoragePathProvider _paths;
    private readonly IMachineFingerprintProvider _fingerprint;
    /// <summary>
    /// Serializes TrySave, TryLoad and Clear within this instance only. It has no effect across
    /// processes or across other instances using the same file.
    /// </summary>
    private readonly System.Threading.Lock _gate = new();

    public MachineBoundGerritCredentialStore(IStoragePathProvider paths, IMachineFingerprintProvider fingerprint)
    {
        _paths = paths;
        _fingerprint = fingerprint;
    }

    /// <summary>
    /// Only checks that the file exists, outside the lock, so a file reported here can still fail
    /// TryLoad and be deleted.
    /// </summary>
    public bool HasStoredCredential => File.Exists(_paths.Layout.GerritCredentialFile);

    public bool TrySave(string token, out string? error)
    {
        using (_gate.EnterScope())
        {
            return TrySaveCore(token, out error);
        }
    }

    private bool TrySaveCore(string token, out string? error)
    {
        error = null;
        // Only null or empty input is refused; a whitespace token is encrypted as given.
        if (string.IsNullOrEmpty(token))
        {
            error = "Token is empty.";
            return false;
        }

        // The fingerprint is the machine half of the key input, so saving stops rather than derive
        // a key without it.
        var fingerprint = _fingerprint.GetFingerprint();
        if (string.IsNullOrWhiteSpace(fingerprint))
        {
            error = "Machine identifier is unavailable; cannot save the credential.";
            return false;
        }

        try
        {
            // Salt and nonce are fresh on every save, so saving the same token twice gives
            // different envelopes. The sizes written here (16, 12 and a 16-byte tag) are what
            // TryLoad checks later.
            var salt = RandomNumberGenerator.GetBytes(16);
            var nonce = RandomNumberGenerator.GetBytes(12);
            var key = DeriveKey(fingerprint, Discriminator, salt, GerritCredentialEnvelope.CurrentIterations);
            var plaintext = Encoding.UTF8.GetBytes(token);
            // AES-GCM ciphertext has the plaintext's length. For example, a 40-byte UTF-8 token
            // gives 40 bytes of ciphertext plus the separate 16-byte tag.
            var ciphertext = new byte[plaintext.Length];
            var tag = new byte[16];

            // The 16 passed here fixes the tag size, so Encrypt needs exactly the 16-byte tag
            // buffer above.
            using (var aesGcm = new AesGcm(key, 16))
            {
                aesGcm.Encrypt(nonce, plaintext, ciphertext, tag);
            }

            // Clears the key and plaintext bytes as soon as encryption finishes, before
            // serialization.
            CryptographicOperations.ZeroMemory(key);
            CryptographicOperations.ZeroMemory(plaintext);

            var envelope = new GerritCredentialEnvelope
            {
                Version = GerritCredentialEnvelope.CurrentVersion,
                Iterations = GerritCredentialEnvelope.CurrentIterations,
                Salt = Convert.ToBase64String(salt),
                Nonce = Convert.ToBase64String(nonce),
                Ciphertext = Convert.ToBase64String(ciphertext),
                Tag = Convert.ToBase64String(tag),
            };
            var json = JsonSerializer.Serialize(envelope, AppJsonContext.Default.GerritCredentialEnvelope);
            // The whole envelope is written through AtomicFileStore first. TryRestrictPermissions
            // swallows its own errors, so it never turns a completed write into false.
            AtomicFileStore.WriteAllText(_paths.Layout.GerritCredentialFile, json);
            TryRestrictPermissions(_paths.Layout.GerritCredentialFile);
            return true;
        }
        catch (Exception ex)
        {
            // The exception message passes through SecretRedactor before reaching the caller.
            error = SecretRedactor.Redact(ex.Message);
            return false;
        }
    }

    public bool TryLoad(out string? token, out string? error)
    {
        using (_gate.EnterScope())
        {
            return TryLoadCore(out token, out error);
        }
    }

    private bool TryLoadCore(out string? token, out string? error)
    {
        token = null;
        error = null;

        var path = _paths.Layout.GerritCredentialFile;
        // A missing file is reported without touching the disk.
        if (!File.Exists(path))
        {
            error = "No stored credential.";
            return false;
        }

        string raw;
        try
        {
            raw = File.ReadAllText(path);
        }
        catch (Exception ex)
        {
            error = SecretRedactor.Redact(ex.Message);
            return false;
        }

        // Empty or whitespace content counts as corrupt and deletes the file.
        if (string.IsNullOrWhiteSpace(raw))
        {
            DeleteAndReport(out error);
            return false;
        }

        GerritCredentialEnvelope? envelope;
        try
        {
            envelope = JsonSerializer.Deserialize(raw, AppJsonContext.Default.GerritCredentialEnvelope);
        }
        catch
        {
            DeleteAndReport(out error);
            return false;
        }

        // The envelope must be non-null, hold all four Base64 fields and carry version 1.
        // Iterations is not checked here, but a zero or negative count makes Pbkdf2 throw, and the
        // outer catch then deletes the file.
        if (envelope is null
            || string.IsNullOrWhiteSpace(envelope.Salt)
            || string.IsNullOrWhiteSpace(envelope.Nonce)
            || string.IsNullOrWhiteSpace(envelope.Ciphertext)
            || string.IsNullOrWhiteSpace(envelope.Tag)
            || envelope.Version != GerritCredentialEnvelope.CurrentVersion)
        {
            DeleteAndReport(out error);
            return false;
        }

        // Without the fingerprint the key cannot be rederived, so the file is deleted. The custom
        // Chinese message tells the user the credential is bound to this machine and must be
        // entered again.
        var fingerprint = _fingerprint.GetFingerprint();
        if (string.IsNullOrWhiteSpace(fingerprint))
        {
            DeleteAndReport(out error, "机器标识不可用，凭据与本机绑定，请重新输入。");
            return false;
        }

        try
        {
            // Invalid Base64 throws FormatException, which the outer catch turns into deletion.
            var salt = Convert.FromBase64String(envelope.Salt);
            var nonce = Convert.FromBase64String(envelope.Nonce);
            var ciphertext = Convert.FromBase64String(envelope.Ciphertext);
            var tag = Convert.FromBase64String(envelope.Tag);

            // Nonce and tag must be exactly 12 and 16 bytes as TrySave writes them. Salt only
            // needs at least 8 bytes, while saves write 16.
            if (nonce.Length != 12 || tag.Length != 16 || salt.Length < 8)
            {
                DeleteAndReport(out error);
                return false;
            }

            // Uses the stored iteration count rather than CurrentIterations, so an envelope
            // written with a different count still decrypts.
            var key = DeriveKey(fingerprint, Discriminator, salt, envelope.Iterations);
            var plaintext = new byte[ciphertext.Length];
            try
            {
                using (var aesGcm = new AesGcm(key, 16))
                {
                    // Decrypt throws a CryptographicException when the tag does not verify. This
                    // covers a different machine fingerprint, a changed discriminator or an edited
                    // file.
                    aesGcm.Decrypt(nonce, ciphertext, tag, plaintext);
                    token = Encoding.UTF8.GetString(plaintext);
                    CryptographicOperations.ZeroMemory(plaintext);
                    CryptographicOperations.ZeroMemory(key);
                    return true;
                }
            }
            catch (CryptographicException)
            {
                CryptographicOperations.ZeroMemory(key);
                DeleteAndReport(out error);
                return false;
            }
        }
        catch
        {
            DeleteAndReport(out error);
            return false;
        }
    }

    /// <summary>
    /// Deletes the file if present and swallows any I/O error, so repeated calls, or calls with
    /// nothing stored, have no further effect.
    /// </summary>
    public void Clear()
    {
        using (_gate.EnterScope())
        {
            try
            {
                var path = _paths.Layout.GerritCredentialFile;
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch
            {
                // 忽略：清除失败不应打断调用方
            }
        }
    }

    /// <summary>删除可能存在的损坏信封并报告原因；绝不把损坏内容当作 token 返回。</summary>
    private void DeleteAndReport(out string? error, string? custom = null)
    {
        // Deletion errors are ignored, so error is set even when the file could not be removed.
        try
        {
            var path = _paths.Layout.GerritCredentialFile;
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
            // 忽略：文件可能已不存在或被占用
        }

        error = custom ?? "Credential is bound to this machine and must be re-entered. The stored credential was cleared.";
    }

    /// <summary>
    /// The PBKDF2 password is the UTF-8 of the machine id, a pipe and the discriminator, and 32
    /// output bytes make a 256-bit AES key. Changing any of these inputs, the salt or the iteration
    /// count gives a different key and a failed decryption.
    /// </summary>
    private static byte[] DeriveKey(string machineId, string discriminator, byte[] salt, int iterations)
    {
        var passwordBytes = Encoding.UTF8.GetBytes($"{machineId}|{discriminator}");
        try
        {
            return Rfc2898DeriveBytes.Pbkdf2(passwordBytes, salt, iterations, HashAlgorithmName.SHA256, outputLength: 32);
        }
        finally
        {
            // Clears the password bytes even when Pbkdf2 throws.
            CryptographicOperations.ZeroMemory(passwordBytes);
        }
    }

    /// <summary>
    /// On Linux and macOS the file becomes owner read/write only (mode 600). Elsewhere, including
    /// Windows, it is left as created, and any error is swallowed.
    /// </summary>
    private static void TryRestrictPermissions(string path)
    {
        try
        {
            if (OperatingSystem.IsLinux() || OperatingSystem.IsMacOS())
            {
                // 仅属主可读写
                File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            }
        }
        catch
        {
            // 权限收紧失败不阻断保存
        }
    }
}
