/*
 * Drives the diff tool's windows headlessly: each test writes files into a throwaway git
 * repository, opens them through DiffToolApp.CreateWindow or DiffToolStartTests.OpenAsync, then
 * acts on the view models those windows bind. Two-way compare and editing, inline navigation,
 * merge with staging, merge planning, saved window placement, patch apply, repo mode and the
 * external-tool launcher are covered. UI work runs inside HeadlessUi.Run. Asynchronous loads are
 * awaited by polling every 50 ms up to 200 times, about ten seconds, before asserting.
 */
using Avalonia.Controls;
using Avalonia.VisualTree;
using MultiGitGui.App.Services;
using MultiGitGui.Core.Bootstrap;
using MultiGitGui.Core.DiffTool;
using MultiGitGui.Core.Storage;
using MultiGitGui.Core.Editor;
using MultiGitGui.Core.Git;
using MultiGitGui.Core.Services;
using MultiGitGui.Core.Settings;
using MultiGitGui.Core.SyntaxHighlighting;
using MultiGitGui.DiffTool;
using MultiGitGui.DiffTool.Editor;
using MultiGitGui.DiffTool.PatchApply;
using MultiGitGui.DiffTool.Viewer;
using MultiGitGui.Ui.Controls;
using MultiGitGui.Ui.Localization;
using MultiGitGui.Ui.ViewModels;
using MultiGitGui.Ui.Views;

namespace MultiGitGui.Tests;

/// <summary>The diff tool's jobs through the windows DiffToolApp.CreateWindow opens for a command line.</summary>
public sealed class DiffToolJobsTests : IDisposable
{
    /// <summary>
    /// _repo holds the input files and is the repository git commands run in. _data holds storage,
    /// stage copies, patches and the launcher's script and its output files.
    /// </summary>
    private readonly GitRepoFixture _repo = new();
    private readonly TempFolder _data = new();

    public void Dispose()
    {
        _repo.Dispose();
        _data.Dispose();
    }

    [Fact]
    public void Compare_shows_word_changes_and_edits_copy_undo_and_save() => HeadlessUi.Run(async () =>
    {
        var left = _repo.Write("left.txt", "one\ntwo\nalpha beta\nfour\n");
        var right = _repo.Write("right.txt", "one\ntwo  \nalpha BETA\nfour\nadded\n");
        var view = await DiffToolStartTests.OpenAsync<MainWindow, DiffEditorView>(left, right);
        var vm = (DiffEditorViewModel)view.DataContext!;

        Assert.Equal(DiffEditRowKind.Modified, vm.Rows[2].Kind);
        Assert.NotEmpty(vm.Rows[2].RightDiffSpans);
        Assert.Equal(DiffEditRowKind.Modified, vm.Rows[1].Kind);
        // Ignoring whitespace must reach the model rows, the right pane's ShownKind and the inline
        // session alike, so all three are checked.
        vm.SelectWhitespaceIgnoreChangesCommand.Execute(null);
        Assert.Equal(DiffEditRowKind.Context, vm.Rows[1].Kind);
        Assert.Equal(DiffEditRowKind.Context, view.FindControl<AlignedDiffView>("RightPane")!.ShownKind!(vm.Session.Rows[1]));
        vm.InlineView = true;
        Assert.Equal(DiffEditRowKind.Context, vm.InlineDisplaySession!.Rows[1].Kind);
        // Inline view is switched back off so the commands below act on the side-by-side view.
        vm.InlineView = false;

        vm.NextDiffCommand.Execute(null);
        vm.CopySelectionToLeftCommand.Execute(null);
        Assert.Equal("alpha BETA", vm.Session.Left.GetLine(2));
        vm.UndoCommand.Execute(null);
        Assert.Equal("alpha beta", vm.Session.Left.GetLine(2));
        // Redo restores the copy before saving, so the file on disk holds the copied line while
        // every other line and the final newline stay as they were.
        vm.RedoCommand.Execute(null);
        vm.SaveCommand.Execute(null);
        Assert.Equal("one\ntwo\nalpha BETA\nfour\n", File.ReadAllText(left));
    });

    [Fact]
    public void Next_difference_and_next_inline_diff_move_on_in_the_inline_view() => HeadlessUi.Run(async () =>
    {
        var left = _repo.Write("left.txt", "a\nb\nc\nd\ne\nf\ng\n");
        var right = _repo.Write("right.txt", "A\nb\nc\nD\ne\nf\nG\n");
        var vm = (DiffEditorViewModel)(await DiffToolStartTests.OpenAsync<MainWindow, DiffEditorView>(left, right)).DataContext!;
        vm.InlineView = true;
        vm.RevealFirstDifference(requestNavigation: false);
        vm.NextInlineDiffCommand.Execute(null);
        Assert.Equal(3, vm.Selection.BlockStart);
        vm.NextDiffCommand.Execute(null);
        Assert.Equal(6, vm.Selection.BlockStart);
    });

    [Fact]
    public void Replace_all_also_replaces_in_a_collapsed_block() => HeadlessUi.Run(async () =>
    {
        var left = _repo.Write("left.txt", "a\nfoo1\nfoo2\nb\n");
        var right = _repo.Write("right.txt", "a\nbar1\nbar2\nb\n");
        var vm = (DiffEditorViewModel)(await DiffToolStartTests.OpenAsync<MainWindow, DiffEditorView>(left, right)).DataContext!;
        vm.ToggleBlockCollapseCommand.Execute(vm.Rows[1]);
        vm.SearchQuery = "foo";
        vm.ReplaceText = "x";
        vm.ReplaceAllCommand.Execute(null);
        Assert.Equal("x2", vm.Session.Left.GetLine(2));
    });

    [Fact]
    public void A_right_click_in_the_inline_view_of_two_empty_files_does_not_throw() => HeadlessUi.Run(async () =>
    {
        var left = _repo.Write("left.txt", "");
        var right = _repo.Write("right.txt", "");
        // Two empty files leave nothing to diff. The test passes if preparing the inline context
        // menu for row 0 completes without an exception.
        var vm = (DiffEditorViewModel)(await DiffToolStartTests.OpenAsync<MainWindow, DiffEditorView>(left, right)).DataContext!;
        vm.InlineView = true;
        vm.PrepareInlinePaneContextMenu(0);
    });

    [Fact]
    public void A_viewer_line_keeps_its_text_when_its_syntax_spans_change() => HeadlessUi.Run(() =>
    {
        // Setting SyntaxSpans a second time rebuilds the Inlines, and the joined Run texts must
        // still equal Text with nothing lost or doubled.
        var block = new InlineDiffTextBlock { Text = "int x;" };
        block.SyntaxSpans = [new SyntaxSpan(0, 3, SyntaxTokenKind.Keyword)];
        block.SyntaxSpans = [new SyntaxSpan(0, 3, SyntaxTokenKind.Type)];
        Assert.Equal("int x;", string.Concat(block.Inlines!.OfType<Avalonia.Controls.Documents.Run>().Select(r => r.Text)));
        return Task.CompletedTask;
    });

    [Fact]
    public void Save_and_resolve_stages_the_merged_file_and_exits_zero() => HeadlessUi.Run(async () =>
    {
        var result = MakeConflict();
        // Stage(n) writes git's index stage n of f.txt (1 base, 2 ours, 3 theirs) to its own file,
        // in the order the --merge arguments take them, followed by the result path.
        string Stage(int n)
        {
            var path = Path.Combine(_data.Path, $"stage{n}");
            File.WriteAllText(path, _repo.Git("show", $":{n}:f.txt"));
            return path;
        }

        var window = DiffToolApp.CreateWindow(
            DiffToolArguments.Parse(["--merge", Stage(1), Stage(2), Stage(3), result, "--stage-on-resolve"]), new LocalizationService(), null);
        window.Show();
        MergeEditorViewModel? merge = null;
        // The merge editor loads asynchronously, so the loop waits until it exists and CanSave is
        // true, or until about ten seconds pass.
        for (var wait = 0; wait < 200 && merge is not { CanSave: true }; wait++)
        {
            await Task.Delay(50);
            merge = window.GetVisualDescendants().OfType<MergeEditorView>().FirstOrDefault()?.DataContext as MergeEditorViewModel;
        }

        // A line typed above the conflict by hand (Enter at the start of its first marker, then
        // up) stays when the conflict is accepted, also after the two are undone and redone.
        var typing = new AlignedEditor(merge!.ResultSession!, merge.ResultSelection!);
        merge.ResultSelection!.PressBody(DiffEditSide.Left, new ViewPosition(1, 0));
        typing.InsertNewLine();
        merge.ResultSelection.PressBody(DiffEditSide.Left, new ViewPosition(1, 0));
        typing.InsertText("by hand");
        merge.AcceptOursCommand.Execute(null);
        // Two undos and two redos run the history back and forth, so the final text also checks
        // that replay keeps the typed line.
        merge.ResultSession.Undo();
        merge.ResultSession.Undo();
        merge.ResultSession.Redo();
        merge.ResultSession.Redo();
        // After resolving, the file is saved, the exit code is 0 and git lists no unmerged path,
        // which shows --stage-on-resolve staged it.
        await merge.MarkResolvedCommand.ExecuteAsync(null);

        Assert.Equal("a\nby hand\nB-ours\nc\n", File.ReadAllText(result));
        Assert.Equal(0, DiffToolApp.ProgramExitCode);
        Assert.Equal("", _repo.Git("diff", "--name-only", "--diff-filter=U"));
        window.Close();
    });

    [Fact]
    public async Task A_heading_underline_inside_a_conflict_keeps_the_later_conflicts()
    {
        var storage = StorageLocationService.Resolve(BootstrapOptions.Parse(["--data-dir", _data.Path]));
        var runner = new GitProcessRunner(new GitEnvironment(new SettingsStore(storage)), new CommandTranscriptRecorder(), new OperationLog(storage));
        // In ours, x becomes "Title" with an underline of ten equals signs, which resembles a
        // conflict separator. The planner must keep it as text and still find the second conflict
        // at y.
        var plan = await new MultiGitGui.Core.Merge.MergePlanBuilder(new GitCli(runner)).MergeAsync(
            "1\nx\n2\n3\n4\ny\n5\n", "1\nTitle\n==========\n2\n3\n4\nY ours\n5\n", "1\nX theirs\n2\n3\n4\nY theirs\n5\n",
            CancellationToken.None);
        Assert.Equal(2, plan.Document!.Conflicts.Length);
        Assert.Equal(["Title", "=========="], plan.Document.Conflicts[0].OursLines.ToArray());
    }

    [Fact]
    public void A_window_reopens_at_the_size_remembered_for_its_mode() => HeadlessUi.Run(() =>
    {
        var file = _repo.Write("a.txt", "one\n");
        // Store() builds a new DiffToolWindowStore on every call, so the assertions read what was
        // kept when the window closed, not one instance's memory.
        DiffToolWindowStore Store() => new(StorageLocationService.Resolve(BootstrapOptions.Parse(["--data-dir", _data.Path])));

        // A single file argument opens the viewer, so its placement is kept under "viewer" while
        // "diff" keeps a different width.
        var window = DiffToolApp.CreateWindow(DiffToolArguments.Parse([file]), new LocalizationService(), Store());
        window.Show();
        window.Width = 700;
        window.Position = new Avalonia.PixelPoint(40, 30);
        window.Close();

        Assert.Equal(700, Store().GetPlacement("viewer").Width);
        Assert.Equal(40, Store().GetPlacement("viewer").X);
        Assert.NotEqual(700, Store().GetPlacement("diff").Width);
        return Task.CompletedTask;
    });

    [Fact]
    public void A_patch_applies_one_file_and_the_viewer_shows_a_binary_notice() => HeadlessUi.Run(async () =>
    {
        // Both files are committed and then changed, so git diff yields a two-file patch. Checkout
        // restores the tree so that the patch can apply.
        _repo.Write("a.txt", "one\n");
        _repo.Write("b.txt", "two\n");
        _repo.Commit("first");
        _repo.Write("a.txt", "ONE\n");
        _repo.Write("b.txt", "TWO\n");
        var patch = Path.Combine(_data.Path, "change.diff");
        File.WriteAllText(patch, _repo.Git("diff"));
        _repo.Git("checkout", "--", ".");

        var window = (PatchApplyWindow)DiffToolApp.CreateWindow(
            DiffToolArguments.Parse(["--apply-patch", patch, "--repo", _repo.Path]), new LocalizationService(), null);
        window.Show();
        await window.LoadPatchFromPathAsync(patch);
        Assert.Equal(["a.txt", "b.txt"], window.ViewModel.Files.Select(f => f.DisplayPath));
        // Only the current file is applied, so status shows a.txt modified and b.txt untouched.
        await window.ViewModel.ApplyCurrentCommand.ExecuteAsync(null);
        Assert.Equal(" M a.txt\n", _repo.Git("status", "--short"));
        window.Close();

        var binary = Path.Combine(_repo.Path, "b.bin");
        // The file contains zero bytes, and the viewer must answer with the localized binary
        // notice instead of text.
        File.WriteAllBytes(binary, [0, 1, 2, 0]);
        var viewer = await DiffToolStartTests.OpenAsync<TextViewerWindow, TextViewerView>(binary);
        Assert.Equal(new LocalizationService().Get("DiffToolRepoBinary"), ((TextViewerViewModel)viewer.DataContext!).Notice);
    });

    [Fact]
    public void Repo_mode_groups_changes_and_refresh_lists_a_new_file() => HeadlessUi.Run(async () =>
    {
        _repo.Write("a.txt", "one\n");
        _repo.Commit("first");
        _repo.Write("a.txt", "ONE\n");
        _repo.Write("new.txt", "x\n");
        var window = DiffToolApp.CreateWindow(DiffToolArguments.Parse(["--repo", _repo.Path]), new LocalizationService(), null);
        window.Show();
        var list = window.FindControl<ListBox>("FileList")!;
        // The file list fills asynchronously, so RowsAsync waits for the expected count, group
        // header rows included, before reading the displays.
        async Task<string[]> RowsAsync(int count)
        {
            for (var wait = 0; wait < 200 && list.ItemCount != count; wait++)
                await Task.Delay(50);
            return list.Items.Cast<RepoFileItem>().Select(r => r.Display).ToArray();
        }

        var unstaged = new LocalizationService().Get("DiffToolGroupUnstaged");
        var untracked = new LocalizationService().Get("DiffToolGroupUntracked");
        Assert.Equal([unstaged, "a.txt", untracked, "new.txt"], await RowsAsync(4));
        _repo.Write("later.txt", "y\n");
        window.FindControl<Button>("RefreshButton")!.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        // Within a group the names come sorted, so later.txt precedes new.txt. The summary counts
        // files, three, not the five rows.
        Assert.Equal([unstaged, "a.txt", untracked, "later.txt", "new.txt"], await RowsAsync(5));
        Assert.Equal("3 files", window.FindControl<TextBlock>("SummaryText")!.Text);

        // Check again reads the selected a.txt anew.
        _repo.Write("a.txt", "ONE\nTWO\n");
        window.FindControl<Button>("RevalidateButton")!.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        var review = (DiffViewModel)window.FindControl<DiffView>("DiffView")!.DataContext!;
        for (var wait = 0; wait < 200 && !review.Rows.Any(r => r.Text == "TWO"); wait++)
            await Task.Delay(50);
        Assert.Contains(review.Rows, r => r.Text == "TWO");
        window.Close();
    });

    [Fact]
    public void Repo_mode_edit_reads_a_bom_file_keeps_typed_text_and_reports_a_failed_stage() => HeadlessUi.Run(async () =>
    {
        _repo.Write("a.txt", "\uFEFFone\ntwo\n");
        _repo.Commit("first");
        _repo.Write("a.txt", "\uFEFFone\nTWO\n");
        var window = DiffToolApp.CreateWindow(DiffToolArguments.Parse(["--repo", _repo.Path]), new LocalizationService(), null);
        window.Show();
        var edit = window.FindControl<RadioButton>("EditModeRadio")!;
        edit.IsChecked = true;
        edit.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        var editor = (DiffEditorViewModel)window.FindControl<DiffEditorView>("EditorPane")!.DataContext!;
        // The left pane is filled from HEAD once the edit mode loads, which is signalled by "two"
        // appearing.
        for (var wait = 0; wait < 200 && !editor.Session.Left.Lines.Contains("two"); wait++)
            await Task.Delay(50);

        Assert.Equal("one", editor.Session.Left.GetLine(0));

        // Edit pressed again keeps what was typed.
        editor.Session.SetText(DiffEditSide.Right, 1, "typed");
        // The second click and the half-second wait give a reload the chance to run, which must
        // not overwrite the typed right line.
        edit.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        await Task.Delay(500);
        Assert.Equal("typed", editor.Session.Right.GetLine(1));

        // Mark resolved while another git holds the index says so and stages nothing.
        File.WriteAllText(Path.Combine(_repo.Path, ".git", "index.lock"), "");
        await editor.MarkResolvedCommand.ExecuteAsync(null);
        Assert.Contains("index.lock", editor.Notice);
        File.Delete(Path.Combine(_repo.Path, ".git", "index.lock"));
        Assert.Equal("", _repo.Git("diff", "--cached", "--name-only"));
        window.Close();
    });

    /// <summary>f.txt conflicts (B-ours / B-theirs) in the middle of a merge of branch other.</summary>
    private string MakeConflict()
    {
        _repo.Write("f.txt", "a\nb\nc\n");
        _repo.Commit("base");
        _repo.Git("checkout", "-q", "-b", "other");
        _repo.Write("f.txt", "a\nB-theirs\nc\n");
        _repo.Commit("theirs");
        _repo.Git("checkout", "-q", "main");
        var result = _repo.Write("f.txt", "a\nB-ours\nc\n");
        _repo.Commit("ours");
        Assert.Throws<InvalidOperationException>(() => _repo.Git("merge", "other"));
        return result;
    }

    [Fact]
    public void The_program_launches_revision_compare_and_conflict_merge_and_cleans_up_after_exit() => HeadlessUi.Run(async () =>
    {
        var storage = StorageLocationService.Resolve(BootstrapOptions.Parse(["--data-dir", _data.Path]));
        var settings = new SettingsStore(storage);
        var runner = new GitProcessRunner(new GitEnvironment(settings), new CommandTranscriptRecorder(), new OperationLog(storage));
        IDiffToolLauncher launcher = new DiffToolLauncher(
            new GitHistoryService(new LibGitRepositoryFactory(settings), runner), new LocalizationService(),
            new GitQueryService(runner), new GitEnvironment(settings), storage);
        // A stand-in tool that records its arguments and the text of every file it is handed.
        var tool = Path.Combine(_data.Path, "tool.sh");
        // The script puts each argument on its own line in args and concatenates every argument
        // that names an existing file into seen, so the inputs can be checked after their
        // temporary copies are gone.
        File.WriteAllText(tool, $"#!/bin/sh\nprintf '%s\\n' \"$@\" > {_data.Path}/args\nfor a; do [ -f \"$a\" ] && cat \"$a\"; done > {_data.Path}/seen\n");
        File.SetUnixFileMode(tool, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // The override is static, so the finally block must clear it, or later launches would run
        // the script.
        DiffToolLauncher.ExecutableOverride = tool;
        try
        {
            // A launch must return null, and its onExit callback must fire within 20 seconds; the
            // arguments are then read from the file the script wrote.
            async Task<string[]> LaunchAsync(Func<Func<Task>, Task<string?>> launch)
            {
                var exited = new TaskCompletionSource();
                Assert.Null(await launch(() => { exited.SetResult(); return Task.CompletedTask; }));
                await exited.Task.WaitAsync(TimeSpan.FromSeconds(20));
                return File.ReadAllLines(Path.Combine(_data.Path, "args"));
            }

            var result = MakeConflict();
            var merge = await LaunchAsync(onExit => launcher.LaunchMergeAsync(_repo.Path, "f.txt", onExit));
            Assert.Contains("--stage-on-resolve", merge);
            // Index 4 is the result path, after --merge and the three stage files. Index 1, the
            // base copy, must be deleted once the tool has exited.
            Assert.Equal(result, merge[4]);
            Assert.Contains("B-theirs", File.ReadAllText(Path.Combine(_data.Path, "seen")));
            Assert.False(File.Exists(merge[1]));

            // The merge is aborted so that the file diff starts from the committed f.txt.
            _repo.Git("merge", "--abort");
            _repo.Write("f.txt", "changed\n");
            var diff = await LaunchAsync(onExit => launcher.LaunchFileDiffAsync(_repo.Path, "HEAD", null, "f.txt", "f.txt", "HEAD", "working", onExit));
            // seen begins with the HEAD text, so the first file handed over is a temporary copy of
            // HEAD, and diff[0] must be deleted after the tool exits.
            Assert.StartsWith("a\nB-ours\nc\n", File.ReadAllText(Path.Combine(_data.Path, "seen")));
            Assert.Contains(_data.Path, diff);
            Assert.False(File.Exists(diff[0]));
        }
        finally
        {
            DiffToolLauncher.ExecutableOverride = null;
        }
    });
}
