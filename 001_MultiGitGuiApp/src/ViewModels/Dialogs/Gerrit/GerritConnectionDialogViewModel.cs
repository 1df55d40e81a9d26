/*
 * Reads the Gerrit address, user name and auto-refresh options from settings, and whether a
 * password is saved from the credential store. The user can test them against the server, and Save
 * writes the password to the credential store and the rest to settings. TryBuildBaseUri asks
 * GerritUriBuilder whether the typed address is valid, and the help link, the test and the save
 * all depend on that answer. While a test runs, IsBusy disables both Test and Save.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MultiGitGui.App.Services;
using MultiGitGui.Core.Gerrit;
using MultiGitGui.Core.Gerrit.Security;
using MultiGitGui.Core.Settings;
using MultiGitGui.Ui.Localization;

namespace MultiGitGui.App.ViewModels.Dialogs.Gerrit;

/// <summary>
/// Edits the Gerrit server address, the account and its HTTP password, and the auto-refresh
/// options. The password goes to the machine-bound credential store, never to settings. Closes
/// with true when saved.
/// </summary>
public sealed partial class GerritConnectionDialogViewModel : DialogViewModelBase<bool>
{
    private readonly ISettingsStore _settings;
    private readonly IGerritCredentialStore _credentials;
    private readonly IGerritGatewayFactory _gateways;
    private readonly IShellService _shell;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HttpPasswordHelpUrl))]
    [NotifyPropertyChangedFor(nameof(CanOpenHelp))]
    [NotifyCanExecuteChangedFor(nameof(OpenHttpPasswordHelpCommand))]
    private string _baseUrl;

    [ObservableProperty]
    private string _username;

    /// <summary>Empty keeps the saved password.</summary>
    [ObservableProperty]
    private string _token = string.Empty;

    /// <summary>
    /// Set once from the credential store when the dialog opens.
    /// </summary>
    [ObservableProperty]
    private bool _hasSavedToken;

    [ObservableProperty]
    private bool _autoRefreshEnabled;

    [ObservableProperty]
    private int _autoRefreshIntervalSeconds;

    [ObservableProperty]
    private string? _errorMessage;

    [ObservableProperty]
    private string? _infoMessage;

    /// <summary>
    /// True only while a connection test is awaited; through CanRun it disables the Test and Save
    /// commands.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(TestConnectionCommand))]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    private bool _isBusy;

    public GerritConnectionDialogViewModel(
        ISettingsStore settings,
        IGerritCredentialStore credentials,
        IGerritGatewayFactory gateways,
        ILocalizationService localization,
        IDialogService dialogs,
        IShellService shell)
    {
        _settings = settings;
        _credentials = credentials;
        _gateways = gateways;
        _shell = shell;
        Localization = localization;
        // The backing fields are set directly, not through the generated properties, so no change
        // handlers or notifications run during construction. Null settings become empty strings
        // for the text boxes.
        var gerrit = settings.Current.Gerrit;
        _baseUrl = gerrit.BaseUrl ?? string.Empty;
        _username = gerrit.Username ?? string.Empty;
        _autoRefreshEnabled = gerrit.AutoRefreshEnabled;
        _autoRefreshIntervalSeconds = gerrit.AutoRefreshIntervalSeconds;
        // The typed password starts empty, so leaving the field untouched keeps this saved
        // password when saving.
        _hasSavedToken = credentials.HasStoredCredential;
    }

    public ILocalizationService Localization { get; }

    /// <summary>
    /// The server's own page for generating an HTTP password; null until the address is valid.
    /// </summary>
    public string? HttpPasswordHelpUrl => TryBuildBaseUri(out var uri) ? uri + "settings/#HTTPCredentials" : null;

    public bool CanOpenHelp => HttpPasswordHelpUrl is not null;

    public bool CanRun => !IsBusy;

    [RelayCommand(CanExecute = nameof(CanOpenHelp))]
    private void OpenHttpPasswordHelp()
    {
        if (HttpPasswordHelpUrl is { } url)
        {
            _shell.OpenUrl(url);
        }
    }

    /// <summary>
    /// Reads the server version without signing in, then, with a password at hand, lists the
    /// account's own changes to prove it is accepted. Nothing is saved.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanRun))]
    private async Task TestConnectionAsync()
    {
        ErrorMessage = null;
        InfoMessage = null;
        if (!TryBuildBaseUri(out var uri))
        {
            ErrorMessage = Localization.Get("GerritEnterBaseUrlFirst");
            return;
        }

        IsBusy = true;
        try
        {
            using var gateway = _gateways.Create(uri.ToString());
            // Credentials are cleared first, so the test uses only the typed or saved password.
            // With neither, it checks the address without signing in.
            gateway.ClearCredentials();
            if (CurrentToken() is { } token)
            {
                gateway.SetCredentials(Username.Trim(), token);
            }

            // An unreachable server or a wrong address throws here, and the exception's message
            // lands in ErrorMessage.
            var version = await gateway.GetVersionAsync(CancellationToken.None);
            // The account query runs only when a password was supplied. A rejected password fails
            // this call and is reported as an error, even though the version read succeeded.
            if (gateway.HasCredentials)
            {
                await gateway.QueryChangesAsync("owner:self", 0, CancellationToken.None);
            }

            InfoMessage = Localization.Format("GerritConnectionOk", version);
        }
        catch (Exception exception)
        {
            ErrorMessage = exception.Message;
        }
        finally
        {
            // Runs after success or failure, so the commands come back either way.
            IsBusy = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanRun))]
    private void Save()
    {
        ErrorMessage = null;
        var url = BaseUrl.Trim();
        // An empty address is allowed: it turns the Gerrit helper off.
        if (url.Length > 0 && !TryBuildBaseUri(out _))
        {
            ErrorMessage = Localization.Get("GerritEnterBaseUrlFirst");
            return;
        }

        // The typed password is stored before any setting is written, so a store failure leaves
        // settings untouched and the dialog open. An empty field skips the store and keeps the
        // saved password.
        if (Token.Length > 0 && !_credentials.TrySave(Token, out var error))
        {
            ErrorMessage = error;
            return;
        }

        _settings.Update(s =>
        {
            s.Gerrit.BaseUrl = url.Length == 0 ? null : url;
            // A user name that is blank or only whitespace is saved as null.
            s.Gerrit.Username = string.IsNullOrWhiteSpace(Username) ? null : Username.Trim();
            s.Gerrit.AutoRefreshEnabled = AutoRefreshEnabled;
            // The interval is bounded to 15 through 3600 seconds: 5 is saved as 15, and 7200 as
            // 3600.
            s.Gerrit.AutoRefreshIntervalSeconds = Math.Clamp(AutoRefreshIntervalSeconds, 15, 3600);
        });
        Close(true);
    }

    [RelayCommand]
    private void CancelDialog() => Close(false);

    /// <summary>The typed password, else the saved one, else null.</summary>
    private string? CurrentToken()
    {
        if (Token.Length > 0)
        {
            return Token;
        }

        // A failed load and an empty saved value both count as no password, so the test then runs
        // without credentials.
        return _credentials.TryLoad(out var saved, out _) && !string.IsNullOrEmpty(saved) ? saved : null;
    }

    /// <summary>
    /// Returns false, with uri left null, only when GerritUriBuilder throws ArgumentException. Any
    /// other exception still propagates to the caller.
    /// </summary>
    private bool TryBuildBaseUri(out Uri uri)
    {
        try
        {
            uri = GerritUriBuilder.BuildBaseUri(BaseUrl);
            return true;
        }
        catch (ArgumentException)
        {
            uri = null!;
            return false;
        }
    }
}
