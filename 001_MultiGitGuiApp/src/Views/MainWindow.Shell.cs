using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using MultiGitGui.App.Services;
using MultiGitGui.App.ViewModels;
using MultiGitGui.App.ViewModels.Gerrit;
using MultiGitGui.Core.Settings;
using MultiGitGui.Ui.Controls;
using MultiGitGui.Ui.Theming;

namespace MultiGitGui.App.Views;

/// <summary>
/// The edge or corner of the resizable dialog sheet a handle drags; handles name it in their Tag.
/// </summary>
[Flags]
public enum DialogResizeEdge
{
    None = 0,
    North = 1,
    South = 2,
    East = 4,
    West = 8,
    NorthEast = North | East,
    NorthWest = North | West,
    SouthEast = South | East,
    SouthWest = South | West,
}

/// <summary>
/// The window's construction, its state and the members the other parts and the services call.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>Default width of the resizable sheet (commit details) before the user resizes it.</summary>
    private const double ResizableSheetDefaultWidth = 960;

    /// <summary>Default height of the resizable sheet as a share of the window height.</summary>
    private const double ResizableSheetHeightFraction = 0.8;

    private readonly ScaleTransform _dialogScale = new(1, 1);
    private readonly TranslateTransform _dialogOffset = new();
    private readonly GenerationGate _wallpaperGate = new();

    private ISettingsStore? _settings;
    private TrayService? _tray;
    private bool _forceClose;
    private bool _closed;
    private bool _hiddenInTray;
    private bool _reduceMotion;
    private bool _visualEffectsEnabled;
    private bool _applyingSidebarColumns;
    private bool _applyingOutputDockRows;
    private bool _dialogChromeLayoutHooked;
    private int _backdropCaptureFailureLogged;

    private Point? _dialogDragStart;
    private Point _dialogDragOrigin;
    private DialogResizeEdge _sheetResizeEdge;
    private Point _sheetResizeStart;
    private double _sheetResizeStartWidth;
    private double _sheetResizeStartHeight;
    private Point _sheetResizeStartOffset;
    private double? _sheetWidth;
    private double? _sheetHeight;

    private Avalonia.Media.Imaging.Bitmap? _wallpaperBitmap;
    private CancellationTokenSource? _wallpaperDecodeCts;

    private IDisposable? _clipUpdate;
    private IDisposable? _nativeShapeThrottle;
    private IDisposable? _nativeShapeTrailing;
    private bool _nativeShapeDirty;
    private NativeShapeKey? _lastNativeShape;

    public MainWindow()
    {
        InitializeComponent();
        // The dialog card scales around its centre and moves by the drag offset.
        DialogChrome.RenderTransform = new TransformGroup { Children = { _dialogScale, _dialogOffset } };
        var templateServices = new RootObjectServices(this);
        ToastItems.ItemTemplate = new FuncDataTemplate<ToastItemViewModel>(
            (_, _) => (Control)ToastItemTemplate.Build(templateServices));
        GerritWorkspaceHost.ContentTemplate = new FuncDataTemplate<GerritHelperViewModel>(
            (_, _) => GerritHelperTemplate.Build());

        Opened += OnOpened;
        Closing += OnClosing;
        Closed += OnClosed;
        Resized += OnResized;
        DataContextChanged += OnDataContextChanged;
    }

    /// <summary>Raised when Escape or the dialog's close button asks to cancel the open dialog.</summary>
    public event EventHandler? EscapePressed;

    /// <summary>
    /// Joins the window to the settings (close behaviour) and the tray icon (show and exit).
    /// </summary>
    public void AttachShellServices(ISettingsStore settings, TrayService tray)
    {
        _settings = settings;
        _tray = tray;
        tray.ShowRequested += (_, _) => RestoreFromTray();
        tray.ExitRequested += (_, _) => ForceClose();
        VisualEffects.Apply(this, settings.Current.Ui);
    }

    /// <summary>Restores the saved window size and maximized state.</summary>
    public void ApplyPlacement(UiOptions ui)
    {
        if (ui.WindowWidth > 0)
        {
            Width = ui.WindowWidth;
        }

        if (ui.WindowHeight > 0)
        {
            Height = ui.WindowHeight;
        }

        WindowState = ui.WindowMaximized ? WindowState.Maximized : WindowState.Normal;
    }

    /// <summary>Chooses what the backdrop borders blur: the live window scene or the wallpaper.</summary>
    public void ApplyBackdropSource(bool enableLiveBackdrop)
    {
        BackdropSourceMode.Apply(enableLiveBackdrop);
        RefreshAllBackdrops();
    }

    /// <summary>
    /// Turns the translucent window and the blurred surfaces on or off. The transparency hint is
    /// written only when it differs, because each write makes the platform rebuild the surface.
    /// </summary>
    public void ApplyVisualEffects(bool enabled)
    {
        _visualEffectsEnabled = enabled;
        if (Application.Current is { } application)
        {
            application.Resources["MggBackdropEnabled"] = enabled;
        }

        Classes.Set("visualEffects", enabled);
        DialogFrame.IsBackdropEnabled = enabled;
        IReadOnlyList<WindowTransparencyLevel> desired = enabled
            ? ShellTransparency.Resolve(OperatingSystem.IsMacOS(), VisualStyleRuntime.IsNeumorphic)
            : [WindowTransparencyLevel.None];
        if (!TransparencyLevelsEqual(TransparencyLevelHint, desired))
        {
            TransparencyLevelHint = desired;
        }

        RefreshAllBackdrops();
    }

    /// <summary>
    /// While a dialog is open the shell behind it takes no pointer input; the key handler keeps Tab
    /// inside the dialog.
    /// </summary>
    public void SetDialogModalState(bool isModal)
    {
        WindowFrame.IsHitTestVisible = !isModal;
        ToastItems.IsHitTestVisible = !isModal;
    }

    /// <summary>Focuses the dialog's preferred control once its content has been laid out.</summary>
    public void FocusPreferredDialogControl()
    {
        Dispatcher.UIThread.Post(FocusDialogContent, DispatcherPriority.Loaded);
    }

    /// <summary>Gives focus back to a control that had it before a dialog opened.</summary>
    public static void FocusElement(IInputElement? element)
    {
        if (element is not null)
        {
            DialogHostFocus.FocusElement(element);
        }
    }

    /// <summary>On macOS, lets the client area run under the native traffic lights and applies the native chrome.</summary>
    public void ApplyMacWindowChrome()
    {
        if (!OperatingSystem.IsMacOS())
        {
            return;
        }

        ExtendClientAreaToDecorationsHint = MacOsChromeOptions.UseNativeTrafficLights;
        RequestNativeWindowShape(immediate: true);
    }

    private static bool UsesTrayCloseBehavior(ISettingsStore settings) =>
        settings.Current.Ui.CloseBehavior == CloseBehavior.MinimizeToTray;

    private void RefreshAllBackdrops()
    {
        foreach (var border in this.GetVisualDescendants().OfType<BackdropBlurBorder>())
        {
            border.InvalidateVisual();
        }
    }

    /// <summary>Coalesces clip updates: many size events in one frame give one update.</summary>
    private void RequestWindowFrameClip()
    {
        if (_closed || _hiddenInTray)
        {
            return;
        }

        _clipUpdate?.Dispose();
        _clipUpdate = DispatcherTimer.RunOnce(() =>
        {
            _clipUpdate = null;
            UpdateWindowFrameClip();
        }, TimeSpan.FromMilliseconds(16), DispatcherPriority.Render);
    }

    private void UpdateWindowFrameClip()
    {
        var radius = GetWindowCornerRadius();
        WindowFrame.CornerRadius = radius;
        var size = WindowFrame.Bounds.Size;
        WindowFrame.Clip = radius == default || size.Width <= 0 || size.Height <= 0
            ? null
            : ContinuousCornerGeometry.CreateAvaloniaPath(new Rect(size), radius);
        UpdateCaptionButtonCornerRadius();
    }

    /// <summary>
    /// The drawn close button's outer corner follows the window's rounded corner; with the system
    /// title bar there is no drawn button.
    /// </summary>
    private void UpdateCaptionButtonCornerRadius()
    {
        var radius = GetWindowCornerRadius();
        foreach (var button in this.GetVisualDescendants().OfType<Button>().Where(b => b.Name == "PART_CloseButton"))
        {
            button.CornerRadius = new CornerRadius(0, radius.TopRight, 0, 0);
        }
    }

    /// <summary>
    /// Square when maximized, full screen, or framed by the system; otherwise the themed window
    /// radius, unless the platform rounds the window itself.
    /// </summary>
    private CornerRadius GetWindowCornerRadius()
    {
        if (WindowState is WindowState.Maximized or WindowState.FullScreen || !ExtendClientAreaToDecorationsHint)
        {
            return new CornerRadius(0);
        }

        var spec = WindowCornerPolicy.Current(this);
        return spec.OsRoundsWindow ? new CornerRadius(0) : new CornerRadius(spec.AppFrameRadius);
    }

    [DllImport("user32.dll")]
    private static extern int SetWindowRgn(IntPtr hWnd, IntPtr hRgn, [MarshalAs(UnmanagedType.Bool)] bool redraw);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetClientRect(IntPtr hWnd, out NativeRect rect);

    [DllImport("user32.dll")]
    private static extern uint GetDpiForWindow(IntPtr hWnd);

    [DllImport("gdi32.dll")]
    private static extern IntPtr CreatePolygonRgn(NativePoint[] points, int count, int fillMode);

    [DllImport("gdi32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool DeleteObject(IntPtr handle);

    private struct NativeRect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    /// <summary>
    /// A newer wallpaper request makes older decodes stale; their results are dropped.
    /// </summary>
    private sealed class GenerationGate
    {
        private long _current;

        public long Begin() => Interlocked.Increment(ref _current);

        public bool IsCurrent(long generation) => Interlocked.Read(ref _current) == generation;
    }

    /// <summary>
    /// The services the code-built toast template asks for: the window as the root object.
    /// </summary>
    private sealed class RootObjectServices(MainWindow root) : IServiceProvider, IRootObjectProvider
    {
        public object RootObject => root;

        public object IntermediateRootObject => root;

        public object? GetService(Type serviceType) =>
            serviceType == typeof(IRootObjectProvider) ? this : null;
    }
}
