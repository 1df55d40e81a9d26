namespace MultiGitGui.Core.Gerrit;

/// <summary>Creates Gerrit gateways from the saved settings and stored credentials.</summary>
public interface IGerritGatewayFactory
{
    /// <summary>Null when no Gerrit base URL has been configured yet.</summary>
    IGerritGateway? CreateIfConfigured();

    IGerritGateway Create(string baseUrl);
}
