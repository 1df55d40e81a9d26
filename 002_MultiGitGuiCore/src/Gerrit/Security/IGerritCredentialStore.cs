namespace MultiGitGui.Core.Gerrit.Security;

/// <summary>
/// 机器绑定的 Gerrit 鉴权凭据存储；token 在任何时刻不得以明文形式出现在
/// 持久化文件、对外快照或日志中。
/// </summary>
public interface IGerritCredentialStore
{
    /// <summary>是否已存在持久化凭据文件。</summary>
    bool HasStoredCredential { get; }

    /// <summary>
    /// 以机器绑定信封方式保存 token，并尽量收紧文件权限。
    /// 失败时返回 false 并给出脱敏后的原因。
    /// </summary>
    bool TrySave(string token, out string? error);

    /// <summary>
    /// 读取并校验已存储的 token；格式错误、AEAD 失败或跨机器均视为
    /// 凭据无效——内部删除损坏文件并返回 false，绝不把损坏内容当作 token 返回。
    /// </summary>
    bool TryLoad(out string? token, out string? error);

    /// <summary>清除已存储的凭据文件（忽略文件不存在）；绝不触及 git 侧凭据。</summary>
    void Clear();
}
