/*
 * Starts the diff tool's window through DiffToolApp.CreateWindow from parsed argument lists and
 * checks which window type each command line yields and that the window reaches its main view. An
 * unknown option still yields a MainWindow but sets the program exit code to the invalid-arguments
 * value. Both tests run through HeadlessUi.Run, and their files live in a git repository fixture
 * that each test instance owns and disposes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.VisualTree;
using MultiGitGui.Core.DiffTool;
using MultiGitGui.DiffTool;
using MultiGitGui.DiffTool.Editor;
using MultiGitGui.DiffTool.PatchApply;
using MultiGitGui.DiffTool.Viewer;
using MultiGitGui.Ui.Localization;
using MultiGitGui.Ui.Views;

namespace MultiGitGui.Tests;

/// <summary>The diff tool's own mode choice (DiffToolApp.CreateWindow) on the command lines it is started with.</summary>
public sealed class DiffToolStartTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new class instance for each test, so each test writes into its own repository
    /// and Dispose removes it.
    /// </summary>
    private readonly GitRepoFixture _repo = new();

    public void Dispose() => _repo.Dispose();

    [Fact]
    public void Each_mode_opens_its_window_for_its_arguments() => HeadlessUi.Run(async () =>
    {
        // a.txt is committed as "one\ntwo\n" and then changed to "one\n2\n", so the git diff on
        // the next lines yields a one-line patch against that commit.
        var left = _repo.Write("a.txt", "one\ntwo\n");
        _repo.Commit("first");
        var right = _repo.Write("b.txt", "one\nTWO\n");
        _repo.Write("a.txt", "one\n2\n");
        // The patch file is written into the repository itself, so the --apply-patch case below
        // can point at the same repository with --repo.
        var patch = _repo.Write("change.diff", _repo.Git("diff", "a.txt"));
        // The shared base styles are added to the application for this test only and removed in
        // the finally block, so later tests on the same Application start without them.
        var styles = new StyleInclude(new Uri("avares://MultiGitGui.Tests/"))
        {
            Source = new Uri("avares://MultiGitGui.Ui/Styles/BaseStyles.axaml"),
        };
        Application.Current!.Styles.Add(styles);
        try
        {
            var diff = await OpenAsync<MainWindow, DiffEditorView>(left, right);
            // GetLine is zero-based here: index 1 of "one\nTWO\n" is "TWO", which shows the right
            // pane holds b.txt.
            Assert.Equal("TWO", ((DiffEditorViewModel)diff.DataContext!).Session.Right.GetLine(1));
            // The merge case passes left as both of the first two paths, then right, then an empty
            // result file.
            await OpenAsync<MainWindow, MergeEditorView>("--merge", left, left, right, _repo.Write("result.txt", ""));
            await OpenAsync<RepoModeWindow, DiffView>("--repo", _repo.Path);
            await OpenAsync<PatchApplyWindow, DiffView>("--apply-patch", patch, "--repo", _repo.Path);
            await OpenAsync<TextViewerWindow, TextViewerView>(left);
        }
        finally
        {
            Application.Current.Styles.Remove(styles);
        }
    });

    [Fact]
    public void A_bad_argument_gives_the_error_exit_code() => HeadlessUi.Run(() =>
    {
        var window = DiffToolApp.CreateWindow(DiffToolArguments.Parse(["--no-such-option"]), new LocalizationService(), null);

        Assert.IsType<MainWindow>(window);
        // ProgramExitCode is static state on DiffToolApp, read right after CreateWindow has run on
        // the bad arguments.
        Assert.Equal(MainWindow.InvalidArgumentsExitCode, DiffToolApp.ProgramExitCode);
        return Task.CompletedTask;
    });

    /// <summary>Opens the window the arguments choose and waits until it shows its main view.</summary>
    internal static async Task<TView> OpenAsync<TWindow, TView>(params string[] args)
        where TWindow : Window
        where TView : Control
    {
        var window = DiffToolApp.CreateWindow(DiffToolArguments.Parse(args), new LocalizationService(), null);
        Assert.IsType<TWindow>(window);
        window.Show();
        try
        {
            // Polls up to 200 times with 50 ms between tries, about 10 seconds, before it gives up
            // with the TimeoutException below.
            for (var wait = 0; wait < 200; wait++)
            {
                if (window.GetVisualDescendants().OfType<TView>().FirstOrDefault() is { } view)
                    return view;
                await Task.Delay(50);
            }

            throw new TimeoutException($"{typeof(TWindow).Name} showed no {typeof(TView).Name} for {string.Join(' ', args)}");
        }
        finally
        {
            // The window is closed on return and on timeout alike, so the next OpenAsync call
            // starts with no window still shown.
            window.Close();
        }
    }
}
