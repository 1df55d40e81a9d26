/*
 * Runs the diff pane headlessly against a real git diff. The fixture commits a.txt and then edits
 * it, so the diff drops "two" and adds "four". Open puts a DiffView bound to a DiffViewModel in a
 * shown window and loads that parsed document. Each test then checks the AlignedDiffView panes
 * through their row sessions, rendered pixels, simulated mouse and keyboard input, the clipboard,
 * or the saved file. Pixel positions assume rows 22 pixels high.
 */
using System.ComponentModel;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Media;
using MultiGitGui.Core.Editor;
using MultiGitGui.Core.Git;
using MultiGitGui.Core.Git.Parsers;
using MultiGitGui.Core.Models;
using MultiGitGui.Core.Text;
using MultiGitGui.Ui.Controls;
using MultiGitGui.Ui.Localization;
using MultiGitGui.Ui.Services;
using MultiGitGui.Ui.ViewModels;
using MultiGitGui.Ui.Views;

namespace MultiGitGui.Tests;

/// <summary>The diff pane (DiffView over DiffViewModel, drawn by AlignedDiffView) on a real working-tree diff.</summary>
public sealed class DiffViewTests : IDisposable
{
    private readonly GitRepoFixture _repo = new();
    /// <summary>
    /// Parsed once per test, since xunit builds a new instance, and so a new repository, for each
    /// test.
    /// </summary>
    private readonly DiffDocument _document;

    public DiffViewTests()
    {
        _repo.Write("a.txt", "one\ntwo\nthree\n");
        _repo.Commit("first");
        // The working tree now differs from the commit: "two" is removed and "four" is added after
        // "three".
        _repo.Write("a.txt", "one\nthree\nfour\n");
        _document = UnifiedDiffParser.Parse(_repo.Git("diff", "--no-color", "a.txt"));
    }

    public void Dispose() => _repo.Dispose();

    [Fact]
    public void Side_by_side_shows_the_removed_row_on_the_left_and_the_added_row_on_the_right() => HeadlessUi.Run(() =>
    {
        var (window, view, vm) = Open();
        // Side-by-side is turned on after Open's layout pass, so the panes are read from the
        // session rather than from a fresh layout.
        vm.SideBySide = true;
        var left = view.FindControl<AlignedDiffView>("LeftPane")!;
        var right = view.FindControl<AlignedDiffView>("RightPane")!;
        var rows = left.Session!.Rows;
        var removed = rows.IndexOf(rows.Single(r => r.Kind == DiffEditRowKind.Removed));
        var added = rows.IndexOf(rows.Single(r => r.Kind == DiffEditRowKind.Added));
        Assert.Equal("two", left.Session.GetText(DiffEditSide.Left, rows[removed]));
        Assert.Equal("four", right.Session!.GetText(DiffEditSide.Right, rows[added]));

        // Grabbed once; RowColour reads every sample from this same frame.
        var frame = window.CaptureRenderedFrame()!;
        Color RowColour(AlignedDiffView pane, int viewLine)
        {
            // Samples 20 pixels in from the pane's right edge, clear of the gutter and text, at
            // the middle of the row: viewLine 2 gives y = 2 * 22 + 11 = 55 in pane coordinates,
            // then translated into window pixels.
            var point = pane.TranslatePoint(new Point(pane.Bounds.Width - 20, viewLine * 22 + 11), window)!.Value;
            return HeadlessUi.Pixel(frame, (int)point.X, (int)point.Y);
        }

        // Removed rows are tinted red on the left, added rows green on the right; the other pane
        // shows a grey filler there.
        Assert.True(RowColour(left, removed) is var r && r.R > r.G + 10, "left removed row is red");
        Assert.True(RowColour(right, added) is var g && g.G > g.R + 20, "right added row is green");
        // Compares red and green to tell the neutral filler from a tinted row. The right pane's
        // row at the removed row's index carries no text on that side.
        Assert.True(RowColour(right, removed) is var f && Math.Abs(f.R - f.G) < 10, "right pane has a filler");
        window.Close();
        return Task.CompletedTask;
    });

    [Fact]
    public void Rows_selected_in_the_gutter_are_copied_to_the_clipboard() => HeadlessUi.Run(async () =>
    {
        var (window, view, _) = Open();
        var pane = view.FindControl<AlignedDiffView>("UnifiedPane")!;
        var rows = pane.Session!.Rows;
        // Finds the row by its left-side text, so the test does not rely on where the hunk header
        // or context rows fall.
        var two = Enumerable.Range(0, rows.Count).Single(i => pane.Session.GetText(DiffEditSide.Left, rows[i]) == "two");

        // x = 4 lands in the gutter. The drag ends on the row after "two", so two whole rows are
        // selected.
        var from = pane.TranslatePoint(new Point(4, two * 22 + 11), window)!.Value;
        var to = pane.TranslatePoint(new Point(4, (two + 1) * 22 + 11), window)!.Value;
        window.MouseDown(from, MouseButton.Left);
        window.MouseMove(to);
        window.MouseUp(to, MouseButton.Left);
        // Ctrl+C copies through the view model, which hands the text to
        // ClipboardHost.CopyTextAsync and so to this window's clipboard.
        window.KeyPress(Key.C, RawInputModifiers.Control, PhysicalKey.C, "c");

        // The selected rows are joined with the platform newline, not with the file's own "\n".
        Assert.Equal("two" + Environment.NewLine + "three", await window.Clipboard!.TryGetTextAsync());
        window.Close();
    });

    [Fact]
    public void Typing_into_the_editable_worktree_pane_edits_the_file() => HeadlessUi.Run(() =>
    {
        var path = Path.Combine(_repo.Path, "a.txt");
        // Unlike the other tests, this one passes a worktree edit context. LeftText is the
        // committed text and RightText the current file, which makes the unified pane writable.
        var (window, view, vm) = Open(new DiffLoadContext
        {
            RepositoryPath = _repo.Path,
            Scope = DiffScope.WorkingTree,
            WorktreeEdit = new DiffWorktreeEdit
            {
                FullPath = path,
                LeftText = "one\ntwo\nthree\n",
                RightText = File.ReadAllText(path),
                Encoding = TextFileEncoding.EditorEncoding.Utf8,
                Eol = "\n",
            },
        });
        var pane = view.FindControl<AlignedDiffView>("UnifiedPane")!;
        Assert.False(pane.IsReadOnly);
        var rows = pane.Session!.Rows;
        var four = rows.IndexOf(rows.Single(r => r.Kind == DiffEditRowKind.Added));

        // Clicking near the right edge of the added row puts the caret after "four", so the typed
        // "!" is appended.
        var end = pane.TranslatePoint(new Point(pane.Bounds.Width - 20, four * 22 + 11), window)!.Value;
        window.MouseDown(end, MouseButton.Left);
        window.MouseUp(end, MouseButton.Left);
        window.KeyTextInput("!");

        Assert.Equal("four!", pane.Session.GetText(DiffEditSide.Right, rows[four]));
        Assert.True(vm.HasUnsavedWorktreeEdits);
        Assert.True(vm.TrySaveWorktree());
        // The save keeps the "\n" line ending from the context and changes only the edited line.
        Assert.Equal("one\nthree\nfour!\n", File.ReadAllText(path));
        window.Close();
        return Task.CompletedTask;
    });

    [Fact]
    public void Next_hunk_in_a_newly_shown_document_goes_to_its_first_hunk() => HeadlessUi.Run(() =>
    {
        _repo.Write("b.txt", string.Concat(Enumerable.Range(1, 20).Select(i => $"{i}\n")));
        _repo.Commit("b");
        _repo.Write("b.txt", string.Concat(Enumerable.Range(1, 20).Select(i => i is 2 or 18 ? "x\n" : $"{i}\n")));
        DiffDocument Parse() => UnifiedDiffParser.Parse(_repo.Git("diff", "--no-color", "b.txt"));
        var (window, _, vm) = Open();
        DiffRowViewModel? scrolled = null;
        vm.ScrollToRowRequested += (_, row) => scrolled = row;
        vm.Show(Parse());
        vm.GoToNextHunkCommand.Execute(null);
        // The second call moves the hunk cursor to the second hunk, so a stale position would
        // carry over into the next Show.
        vm.GoToNextHunkCommand.Execute(null);
        // Reparsing gives a new document object with the same content, so the view model has to
        // reset its hunk position on Show, not on a change of text.
        vm.Show(Parse());
        vm.GoToNextHunkCommand.Execute(null);
        // vm.Rows now holds the rows of the second Show, so this checks that the scroll went to a
        // row of the current document.
        Assert.Same(vm.Rows.First(r => r.RowKind == DiffRowKind.HunkHeader), scrolled);
        window.Close();
        return Task.CompletedTask;
    });

    [Fact]
    public void Dragging_one_side_by_side_scrollbar_scrolls_both_panes() => HeadlessUi.Run(() =>
    {
        // A 400-character line is wider than the 900-pixel window, so both panes get horizontal
        // scroll range.
        _repo.Write("c.txt", new string('x', 400) + "\n");
        _repo.Commit("c");
        _repo.Write("c.txt", new string('y', 400) + "\n");
        var (window, view, vm) = Open();
        vm.Show(UnifiedDiffParser.Parse(_repo.Git("diff", "--no-color", "c.txt")));
        vm.SideBySide = true;
        // Layout must run after switching to side-by-side, or the scrollbars have no extent for
        // the value to land in.
        window.UpdateLayout();

        view.FindControl<ScrollBar>("LeftHScroll")!.Value = 100;

        Assert.True(view.FindControl<AlignedDiffView>("LeftPane")!.ScrollX > 0);
        Assert.True(view.FindControl<AlignedDiffView>("RightPane")!.ScrollX > 0);
        window.Close();
        return Task.CompletedTask;
    });

    private (Window Window, DiffView View, DiffViewModel ViewModel) Open(DiffLoadContext? context = null)
    {
        var host = new ClipboardHost();
        var vm = new DiffViewModel(new LocalizationService(), host, new NoMedia());
        var view = new DiffView { DataContext = vm };
        var window = new Window { Width = 900, Height = 500, Content = view };
        // Set before Show so that CopyTextAsync has a window whose clipboard it can use.
        host.Window = window;
        window.Show();
        // Runs after Show so the view is attached. A null context shows the diff read-only.
        vm.Show(_document, context);
        // Brings Bounds up to date for TranslatePoint in the tests.
        window.UpdateLayout();
        return (window, view, vm);
    }

    /// <summary>Stand-in for the program's host: copies go to the test window's clipboard.</summary>
    private sealed class ClipboardHost : IDiffHost
    {
        public Window? Window { get; set; }
        public bool IsContentMaximized => false;
        public ICommand? ToggleContentMaximizedCommand => null;
        public bool CanShowFileHistory => false;

        public event PropertyChangedEventHandler? PropertyChanged { add { } remove { } }

        public Task CopyTextAsync(string text) => Window!.Clipboard!.SetTextAsync(text);

        public void OpenWithDefaultApp(string path)
        {
        }
    }

    private sealed class NoMedia : IDiffMediaSource
    {
        public Task<byte[]?> ReadSideAsync(DiffLoadContext context, string path, bool oldSide, CancellationToken cancellationToken) =>
            Task.FromResult<byte[]?>(null);
    }
}
