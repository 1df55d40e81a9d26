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

    /// <summary>
    /// Commands run in the single selected repository; with none, the command box is disabled.
    /// </summary>
    public void SetRepository(RepositoryStatusViewModel? repository)
    {
        WorkingDirectory = repository?.RepositoryPath;
        RepositoryName = repository?.DisplayName;
    }

    [RelayCommand(CanExecute = nameof(CanRun))]
    private async Task RunAsync()
    {
        var commandLine = CommandText.Trim();
        var directory = WorkingDirectory!;
        CommandText = string.Empty;
        IsRunning = true;
        using var run = new CancellationTokenSource();
        _run = run;
        Append($"{RepositoryName}> {commandLine}");
        try
        {
            var exitCode = await _runner.RunAsync(directory, commandLine, Append, run.Token);
            if (exitCode != 0)
            {
                Append(Localization.Format("TerminalExitCode", exitCode));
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
