/*
 * Shows a placeholder as soon as the window is created. Once the window has opened, it probes the
 * file in the background and swaps in a TextViewerView bound to a freshly loaded
 * TextViewerViewModel. Unsupported, binary and image files get an empty view with a notice, while
 * text files are read off the UI thread and highlighted by their detected language. A single
 * CancellationTokenSource is cancelled when the window closes and is checked before every content
 * swap.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using MultiGitGui.Core.DiffTool;
using MultiGitGui.Core.SyntaxHighlighting;
using MultiGitGui.Core.Text;
using MultiGitGui.Ui.Localization;

namespace MultiGitGui.DiffTool.Viewer;

/// <summary>Read-only single-file viewer window.</summary>
public sealed class TextViewerWindow : Window
{
    private readonly string _path;
    private readonly ILocalizationService _localization;
    /// <summary>
    /// Cancelled by Closed; every stage of LoadAsync checks it, including inside each UI-thread
    /// callback.
    /// </summary>
    private readonly System.Threading.CancellationTokenSource _loadCts = new();
    private bool _openedFired;
    /// <summary>
    /// Set only when a view replaces the placeholder; both stay null if the load is cancelled or
    /// fails.
    /// </summary>
    internal TextViewerView? _viewerView;
    internal TextViewerViewModel? _viewerViewModel;

    public TextViewerWindow(string path, ILocalizationService localization,
        MultiGitGui.Core.Storage.IDiffToolWindowStore? windowStore = null)
    {
        _path = path;
        _localization = localization;
        Title = ToolWindowChrome.FormatTitle(path);
        WindowPlacementBehavior.Attach(this, windowStore, "viewer",
            900, 640, 560, 380);
        Icon = ToolWindowChrome.CreateWindowIcon();

        Content = OpenShellContent.Create();
        Closed += (_, _) => _loadCts.Cancel();
        Opened += OnOpened;
    }

    private void OnOpened(object? sender, EventArgs e)
    {
        // The flag and the unsubscribe together make the load start at most once.
        if (_openedFired) return;
        _openedFired = true;
        Opened -= OnOpened;
        try { Activate(); } catch { /* best effort */ }
        // Started without awaiting; LoadAsync catches its own exceptions, so none reach the event
        // handler.
        _ = LoadAsync();
    }

    private async System.Threading.Tasks.Task LoadAsync()
    {
        try
        {
            // Awaits an empty dispatcher item at Loaded priority, so pending UI work of higher
            // priority runs before the file is touched.
            await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(static () => { }, Avalonia.Threading.DispatcherPriority.Loaded);
            if (_loadCts.IsCancellationRequested) return;
            var token = _loadCts.Token;
            var probe = DiffOpenProbe.Probe(_path);
            // Directories, links and oversized files are shown as an empty plain-text view with
            // the unsupported notice instead of being read.
            if (probe == DiffOpenKind.Unsupported)
            {
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    if (_loadCts.IsCancellationRequested) return;
                    var vm = new TextViewerViewModel(_localization);
                    vm.Load(Path.GetFileName(_path),
                        new TextFileResult(string.Empty, _localization.Get("DiffUnsupportedFileType"), TextFileEncoding.EditorEncoding.Utf8, "\n"),
                        SyntaxLanguage.PlainText);
                    vm.Notice = _localization.Get("DiffUnsupportedFileType");
                    _viewerViewModel = vm;
                    _viewerView = new TextViewerView { DataContext = vm };
                    Content = _viewerView;
                });
                return;
            }

            // Binary files and images share one notice and are never passed to the reader.
            if (probe is DiffOpenKind.Binary or DiffOpenKind.Image)
            {
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    if (_loadCts.IsCancellationRequested) return;
                    var vm = new TextViewerViewModel(_localization);
                    vm.Load(Path.GetFileName(_path),
                        new TextFileResult(string.Empty, _localization.Get("DiffToolRepoBinary"), TextFileEncoding.EditorEncoding.Utf8, "\n"),
                        SyntaxLanguage.PlainText);
                    vm.Notice = _localization.Get("DiffToolRepoBinary");
                    _viewerViewModel = vm;
                    _viewerView = new TextViewerView { DataContext = vm };
                    Content = _viewerView;
                });
                return;
            }

            TextFileResult result;
            try
            {
                // The token only stops the read from being scheduled after close; a read already
                // running is not interrupted, hence the check after it.
                result = await System.Threading.Tasks.Task.Run(() => TextFileReader.Read(_path), token);
            }
            catch (System.OperationCanceledException)
            {
                return;
            }
            if (_loadCts.IsCancellationRequested) return;
            var fileName = System.IO.Path.GetFileName(_path);
            // Name and language are worked out before switching to the UI thread, where a new view
            // model is built from the result.
            var language = SyntaxLanguageDetector.Detect(_path);
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // Checked again inside the callback because the window may close between queuing
                // and running it.
                if (_loadCts.IsCancellationRequested) return;
                var vm = new TextViewerViewModel(_localization);
                vm.Load(fileName, result, language);
                _viewerViewModel = vm;
                _viewerView = new TextViewerView { DataContext = vm };
                Content = _viewerView;
            });
        }
        catch (System.OperationCanceledException)
        {
            // Window closed while opening.
        }
        catch (Exception ex)
        {
            try
            {
                // The error text replaces the placeholder; if even this fails, the placeholder
                // stays.
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    if (_loadCts.IsCancellationRequested) return;
                    Content = new TextBlock
                    {
                        Text = _localization.Format("DiffToolLaunchFailedWith", ex.Message),
                        TextWrapping = TextWrapping.Wrap,
                        Margin = new Avalonia.Thickness(16),
                        Classes = { "muted" },
                        VerticalAlignment = VerticalAlignment.Center,
                        HorizontalAlignment = HorizontalAlignment.Center
                    };
                });
            }
            catch
            {
                /* keep current Content skeleton */
            }
        }
    }
}
