using MultiGitGui.Core.Gerrit.Security;
using MultiGitGui.Core.Settings;

namespace MultiGitGui.Core.Gerrit;

/// <summary>
/// Builds a <see cref="GerritRestGateway"/> from the saved settings and the credential store.
/// </summary>
public sealed class GerritGatewayFactory : IGerritGatewayFactory
{
    private readonly ISettingsStore _settings;
    private readonly IGerritCredentialStore _credentialStore;

    public GerritGatewayFactory(ISettingsStore settings, IGerritCredentialStore credentialStore)
    {
        _settings = settings;
        _credentialStore = credentialStore;
    }

    /// <summary>Null when no Gerrit base URL has been configured yet.</summary>
    public IGerritGateway? CreateIfConfigured()
    {
        var baseUrl = _settings.Current.Gerrit.BaseUrl;
        // A whitespace-only URL counts as not configured.
        return string.IsNullOrWhiteSpace(baseUrl) ? null : Create(baseUrl);
    }

    public IGerritGateway Create(string baseUrl)
    {
        // Every call builds a new gateway from the current settings and stored credentials.
        var gateway = new GerritRestGateway(baseUrl);
        // Credentials are set only when a non-empty password is stored. Otherwise the gateway gets
        // no credentials.
        if (_credentialStore.TryLoad(out var password, out _) && !string.IsNullOrEmpty(password))
        {
            // A missing username becomes an empty string, and the password is still applied.
            var displayUser = _settings.Current.Gerrit.Username ?? string.Empty;
            gateway.SetCredentials(displayUser, password);
        }
        return gateway;
    }
}
