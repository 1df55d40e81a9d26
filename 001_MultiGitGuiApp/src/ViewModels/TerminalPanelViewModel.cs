using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MultiGitGui.App.Services;
using MultiGitGui.Ui.Localization;

namespace MultiGitGui.App.ViewModels;

/// <summary>
/// The terminal tab of the bottom panel: a command box that runs one command at a time in the
/// selected repository and shows what it writes.
/// </summary>
public sealed partial class TerminalPanelViewModel : ObservableObject
{
    /// <summary>Older text is dropped once the output grows past this many characters.</summary>
    private const int MaxOutputLength = 200_000;

    private readonly IQuickTerminalRunner _runner;
    private readonly IUiDispatcher _ui;
    private readonly StringBuilder _buffer = new();
    private readonly object _bufferGate = new();
    private bool _publishPending;
    private CancellationTokenSource? _run;
    private IReadOnlyList<RepositoryStatusViewModel> _repositories = [];
    private readonly List<string> _history = new();
    private int _historyIndex;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RunCommand))]
    private string _commandText = string.Empty;

    [ObservableProperty]
    private string _output = string.Empty;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RunCommand))]
    [NotifyCanExecuteChangedFor(nameof(CancelCommand))]
    private bool _isRunning;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasRepository))]
    [NotifyCanExecuteChangedFor(nameof(RunCommand))]
    private string? _workingDirectory;

    [ObservableProperty]
    private string? _repositoryName;

    public TerminalPanelViewModel(IQuickTerminalRunner runner, ILocalizationService localization, IUiDispatcher ui)
    {
        _runner = runner;
        _ui = ui;
        Localization = localization;
    }

    public ILocalizationService Localization { get; }

    public bool HasRepository => !string.IsNullOrEmpty(WorkingDirectory);

    public bool CanRun => !IsRunning && HasRepository && !string.IsNullOrWhiteSpace(CommandText);

    public void SetRepository(RepositoryStatusViewModel? repository) => SetRepositories(repository is null ? [] : [repository]);

    /// <summary>
    /// Commands run in each selected repository in turn; with none, the command box is disabled.
    /// </summary>
    public void SetRepositories(IReadOnlyList<RepositoryStatusViewModel> repositories)
    {
        _repositories = repositories;
        WorkingDirectory = repositories.FirstOrDefault()?.RepositoryPath;
        RepositoryName = repositories.Count == 1 ? repositories[0].DisplayName
            : repositories.Count > 1 ? Localization.Format("ScopeRepositories", repositories.Count) : null;
    }

    /// <summary>Puts an earlier command in the box: a negative step goes back, a positive one forward.</summary>
    public void RecallHistory(int step)
    {
        if (_history.Count == 0)
            return;
        _historyIndex = Math.Clamp(_historyIndex + step, 0, _history.Count);
        CommandText = _historyIndex < _history.Count ? _history[_historyIndex] : string.Empty;
    }

    [RelayCommand(CanExecute = nameof(CanRun))]
    private async Task RunAsync()
    {
        var commandLine = CommandText.Trim();
        var repositories = _repositories;
        CommandText = string.Empty;
        _history.Remove(commandLine);
        _history.Add(commandLine);
        _historyIndex = _history.Count;
        IsRunning = true;
        using var run = new CancellationTokenSource();
        _run = run;
        try
        {
            foreach (var repository in repositories)
            {
                Append($"{repository.DisplayName}> {commandLine}");
                var exitCode = await _runner.RunAsync(repository.RepositoryPath, commandLine, Append, run.Token);
                if (exitCode != 0)
                {
                    Append(Localization.Format("TerminalExitCode", exitCode));
                }
            }
        }
        catch (OperationCanceledException)
        {
            Append(Localization.Get("TerminalCanceled"));
        }
        catch (Exception exception)
        {
            // A program that cannot be started is reported in the output, like its own errors.
            Append(exception.Message);
        }
        finally
        {
            _run = null;
            IsRunning = false;
            Publish();
        }
    }

    [RelayCommand(CanExecute = nameof(IsRunning))]
    private void Cancel() => _run?.Cancel();

    [RelayCommand]
    private void Clear()
    {
        lock (_bufferGate)
        {
            _buffer.Clear();
        }

        Output = string.Empty;
    }

    /// <summary>
    /// Lines may arrive on any thread; they are buffered and shown on the UI thread in batches.
    /// </summary>
    private void Append(string line)
    {
        lock (_bufferGate)
        {
            _buffer.AppendLine(line);
            if (_buffer.Length > MaxOutputLength)
            {
                _buffer.Remove(0, _buffer.Length - MaxOutputLength);
            }

            if (_publishPending)
            {
                return;
            }

            _publishPending = true;
        }

        _ui.Post(Publish);
    }

    private void Publish()
    {
        string text;
        lock (_bufferGate)
        {
            _publishPending = false;
            text = _buffer.ToString();
        }

        Output = text;
    }
}
