/*
 * Holds the main window's dock layout state: a resizable left sidebar and a bottom output/terminal
 * panel around the main content. Visibility and sizes are seeded from the settings store. The
 * class then turns the current flags, plus the last measured free space, into Avalonia GridLength
 * values for the rail, panel, splitter and content columns and rows. Each generated property
 * setter runs a partial change hook that keeps the maximize modes mutually exclusive and re-raises
 * change notifications for every derived property and a layout event. Visibility and size changes
 * are written back through ISettingsStore.Update only when they differ from the stored value.
 */
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MultiGitGui.Core.Settings;

namespace MultiGitGui.App.ViewModels;

public sealed partial class WindowLayoutState : ObservableObject
{
    /// <summary>
    /// Assigns the backing fields directly rather than the generated properties, so no change hooks
    /// fire and nothing is written back to settings during construction.
    /// </summary>
    public WindowLayoutState(ISettingsStore settings)
    {
        _settings = settings;
        _showSidebar = _settings.Current.Ui.ShowSidebar;
        _sidebarWidth = _settings.Current.Ui.SidebarWidth;
        _showOutputPanel = _settings.Current.Ui.ShowOutputPanel;
        _outputPanelHeight = _settings.Current.Ui.OutputPanelHeight;
    }

    /// <summary>
    /// Pixel sizes for the vertical layout math: splitter thickness, the rail height shown when the
    /// panel is hidden, the smallest docked panel height, and the height always left to main
    /// content.
    /// </summary>
    public const double OutputSplitterHeight = 4.0;
    public const double CollapsedRailHeight = 30.0;
    public const double DockedPanelMinHeight = 120.0;
    public const double MainContentMinHeight = 140.0;

    /// <summary>
    /// Horizontal counterparts used by GetDockedSidebarWidth: splitter width, collapsed rail width,
    /// smallest docked sidebar width and the width always left to main content.
    /// </summary>
    public const double SidebarSplitterWidth = 4.0;
    public const double CollapsedSidebarRailWidth = 30.0;
    public const double DockedSidebarMinWidth = 180.0;
    public const double MainContentMinWidth = 320.0;

    [ObservableProperty]
    private bool _showSidebar;

    [ObservableProperty]
    private double _sidebarWidth;

    [ObservableProperty]
    private bool _isSidebarMaximized;

    [ObservableProperty]
    private bool _showOutputPanel;

    [ObservableProperty]
    private double _outputPanelHeight;

    [ObservableProperty]
    private bool _isOutputPanelMaximized;

    [ObservableProperty]
    private bool _isContentMaximized;

    [ObservableProperty]
    private int _bottomPanelTabIndex;

    private readonly ISettingsStore _settings;
    /// <summary>
    /// Last measured free space reported by the view; it stays zero until a positive measurement
    /// arrives, and the docked-size calculations treat zero as not yet known.
    /// </summary>
    private double _outputPanelAvailableHeight;
    private double _sidebarAvailableWidth;

    public double EffectiveSidebarWidth => ShowSidebar ? SidebarWidth : 0;

    public bool IsSidebarCollapsed => !ShowSidebar;

    public bool CanResizeSidebar => ShowSidebar && !IsSidebarMaximized && !IsContentMaximized;

    /// <summary>
    /// The rail takes width only while the sidebar is hidden and content is not maximized, so the
    /// rail and the panel column never both take space.
    /// </summary>
    public GridLength SidebarRailColumnWidth =>
        IsContentMaximized
            ? Pixel(0)
            : IsSidebarCollapsed
              ? Pixel(CollapsedSidebarRailWidth)
              : Pixel(0);

    /// <summary>
    /// Content maximization and a hidden sidebar take precedence over sidebar maximization; a
    /// maximized sidebar takes the star share while MainContentColumnWidth drops to zero.
    /// </summary>
    public GridLength SidebarPanelColumnWidth
    {
        get
        {
            if (IsContentMaximized || !ShowSidebar)
            {
                return Pixel(0);
            }

            if (IsSidebarMaximized)
            {
                return new GridLength(1, GridUnitType.Star);
            }

            return Pixel(GetDockedSidebarWidth());
        }
    }

    public GridLength SidebarSplitterColumnWidth =>
        CanResizeSidebar ? Pixel(SidebarSplitterWidth) : Pixel(0);

    public GridLength MainContentColumnWidth =>
        IsSidebarMaximized ? Pixel(0) : new GridLength(1, GridUnitType.Star);

    public bool IsOutputPanelCollapsed => !ShowOutputPanel;

    public bool CanResizeOutputPanel => ShowOutputPanel && !IsOutputPanelMaximized && !IsContentMaximized;

    /// <summary>
    /// Index 0 selects output and 1 selects terminal; any other index leaves both flags false.
    /// </summary>
    public bool IsOutputTabSelected => BottomPanelTabIndex == 0;

    public bool IsTerminalTabSelected => BottomPanelTabIndex == 1;

    /// <summary>
    /// The main row collapses only when the output panel is maximized and content is not.
    /// </summary>
    public GridLength MainContentRowHeight =>
        !IsContentMaximized && IsOutputPanelMaximized ? Pixel(0) : new GridLength(1, GridUnitType.Star);

    public GridLength OutputPanelRowHeight
    {
        get
        {
            if (IsContentMaximized)
            {
                return Pixel(0);
            }

            // A hidden panel still keeps a 30 px rail row, unlike content maximization, which
            // removes the row entirely.
            if (!ShowOutputPanel)
            {
                return Pixel(CollapsedRailHeight);
            }

            if (IsOutputPanelMaximized)
            {
                return new GridLength(1, GridUnitType.Star);
            }

            // The Max keeps the upper bound at or above DockedPanelMinHeight, so Math.Clamp never
            // sees max below min. With 600 available the cap is 600 - 140 - 4 = 456. Before any
            // height is measured (0), only the minimum applies, so the stored height is kept.
            var maximum = Math.Max(
                DockedPanelMinHeight,
                _outputPanelAvailableHeight <= 0
                    ? OutputPanelHeight
                    : _outputPanelAvailableHeight - MainContentMinHeight - OutputSplitterHeight
            );
            var clamped = Math.Clamp(OutputPanelHeight, DockedPanelMinHeight, maximum);
            return Pixel(clamped);
        }
    }

    /// <summary>
    /// Raised after every batch of layout notifications, including when only the measured space
    /// changed, so a view can react to a re-layout that bindings alone would miss.
    /// </summary>
    public event EventHandler? OutputDockLayoutChanged;
    public event EventHandler? SidebarLayoutChanged;

    [RelayCommand]
    private void ToggleSidebarMaximized()
    {
        // Maximizing first shows the sidebar, because SidebarPanelColumnWidth returns zero for a
        // hidden sidebar even when it is maximized.
        if (IsSidebarMaximized)
        {
            IsSidebarMaximized = false;
            return;
        }

        EnsureSidebarVisible();
        IsSidebarMaximized = true;
    }

    [RelayCommand]
    private void ToggleOutputPanelMaximized()
    {
        if (IsOutputPanelMaximized)
        {
            IsOutputPanelMaximized = false;
            return;
        }

        EnsureOutputPanelVisible();
        IsOutputPanelMaximized = true;
    }

    [RelayCommand]
    private void ToggleContentMaximized()
    {
        // Turning this on clears both panel maximize flags through OnIsContentMaximizedChanged.
        IsContentMaximized = !IsContentMaximized;
    }

    public bool IsSidebarChromeVisible => ShowSidebar && !IsContentMaximized;

    public bool IsSidebarRailVisible => IsSidebarCollapsed && !IsContentMaximized;

    public bool IsOutputPanelChromeVisible => ShowOutputPanel && !IsContentMaximized;

    public bool IsOutputPanelRailVisible => IsOutputPanelCollapsed && !IsContentMaximized;

    public void PersistSidebarWidth(double width)
    {
        // Rounds and clamps to 180..900 before updating both the live value and settings; for
        // example, a drag to 1234.6 stores 900. Writes closer than 1 px to the stored value are
        // skipped.
        var clamped = Math.Clamp(Math.Round(width), DockedSidebarMinWidth, 900);
        SidebarWidth = clamped;
        if (Math.Abs(_settings.Current.Ui.SidebarWidth - clamped) < 1)
        {
            return;
        }

        _settings.Update(s => s.Ui.SidebarWidth = clamped);
    }

    public void UpdateSidebarAvailableWidth(double width)
    {
        // Ignores non-positive widths and changes under half a pixel, so sub-pixel measurement
        // jitter does not re-raise every layout notification.
        if (width <= 0 || Math.Abs(_sidebarAvailableWidth - width) < 0.5)
        {
            return;
        }

        _sidebarAvailableWidth = width;
        NotifySidebarLayout();
    }

    public void SyncSidebarWidthFromActual(double actualWidth)
    {
        if (!CanResizeSidebar || actualWidth <= 0)
        {
            return;
        }

        // If the preferred width exceeds what currently fits (say 700 wanted but only 676
        // allowed), the narrower actual width is a clamp and not a user choice, so the preference
        // is kept for when space returns.
        if (SidebarWidth > GetDockedSidebarWidth())
        {
            return;
        }

        var rounded = Math.Round(actualWidth);
        if (Math.Abs(SidebarWidth - rounded) < 1)
        {
            return;
        }

        SidebarWidth = rounded;
        if (Math.Abs(_settings.Current.Ui.SidebarWidth - rounded) >= 1)
        {
            _settings.Update(s => s.Ui.SidebarWidth = rounded);
        }
    }

    public void PersistOutputPanelHeight(double height)
    {
        // The stored range is 80..1200, but OutputPanelRowHeight still renders at least 120; for
        // example, a stored 90 displays as 120.
        var clamped = Math.Clamp(Math.Round(height), 80, 1200);
        OutputPanelHeight = clamped;
        if (Math.Abs(_settings.Current.Ui.OutputPanelHeight - clamped) < 1)
        {
            return;
        }

        _settings.Update(s => s.Ui.OutputPanelHeight = clamped);
    }

    public void UpdateOutputPanelAvailableHeight(double height)
    {
        if (height <= 0 || Math.Abs(_outputPanelAvailableHeight - height) < 0.5)
        {
            return;
        }

        _outputPanelAvailableHeight = height;
        NotifyOutputPanelLayout();
    }

    public void SyncOutputPanelHeightFromActual(double actualHeight)
    {
        if (!CanResizeOutputPanel || actualHeight <= 0)
        {
            return;
        }

        var row = OutputPanelRowHeight;
        // Same guard as the sidebar: the sync runs only for a pixel-sized row whose size is not a
        // clamp below the stored height.
        if (row.GridUnitType != GridUnitType.Pixel || OutputPanelHeight > row.Value)
        {
            return;
        }

        var rounded = Math.Round(actualHeight);
        if (Math.Abs(OutputPanelHeight - rounded) < 1)
        {
            return;
        }

        OutputPanelHeight = rounded;
        if (Math.Abs(_settings.Current.Ui.OutputPanelHeight - rounded) >= 1)
        {
            _settings.Update(s => s.Ui.OutputPanelHeight = rounded);
        }
    }

    public void EnsureSidebarVisible()
    {
        if (!ShowSidebar)
        {
            ShowSidebar = true;
        }
    }

    public void EnsureOutputPanelVisible()
    {
        if (!ShowOutputPanel)
        {
            ShowOutputPanel = true;
        }
    }

    public void PersistWindowPlacement(double width, double height, bool maximized)
    {
        // Placement is written on every call, with rounded dimensions, in a single Update.
        _settings.Update(s =>
        {
            s.Ui.WindowWidth = Math.Round(width);
            s.Ui.WindowHeight = Math.Round(height);
            s.Ui.WindowMaximized = maximized;
        });
    }

    /// <summary>
    /// Floors at zero so that a negative value never reaches GridLength.
    /// </summary>
    private static GridLength Pixel(double value) =>
        new(Math.Max(0, value), GridUnitType.Pixel);

    /// <summary>
    /// Before any measurement, the width is clamped to 180..900. After one, the cap is available
    /// minus 320 minus 4, never below 180 and never above 900; for example, 1000 available gives
    /// 676, so a 700 width docks at 676.
    /// </summary>
    private double GetDockedSidebarWidth()
    {
        if (_sidebarAvailableWidth <= 0)
        {
            return Math.Clamp(SidebarWidth, DockedSidebarMinWidth, 900);
        }

        var maximum = Math.Max(
            DockedSidebarMinWidth,
            _sidebarAvailableWidth - MainContentMinWidth - SidebarSplitterWidth
        );
        return Math.Clamp(SidebarWidth, DockedSidebarMinWidth, Math.Min(900, maximum));
    }

    /// <summary>
    /// Re-raises every derived output property whichever input changed, then fires the event, so
    /// all bindings see one consistent state.
    /// </summary>
    private void NotifyOutputPanelLayout()
    {
        OnPropertyChanged(nameof(IsOutputPanelCollapsed));
        OnPropertyChanged(nameof(CanResizeOutputPanel));
        OnPropertyChanged(nameof(MainContentRowHeight));
        OnPropertyChanged(nameof(OutputPanelRowHeight));
        OnPropertyChanged(nameof(IsOutputPanelChromeVisible));
        OnPropertyChanged(nameof(IsOutputPanelRailVisible));
        OutputDockLayoutChanged?.Invoke(this, EventArgs.Empty);
    }

    private void NotifySidebarLayout()
    {
        OnPropertyChanged(nameof(IsSidebarCollapsed));
        OnPropertyChanged(nameof(CanResizeSidebar));
        OnPropertyChanged(nameof(SidebarRailColumnWidth));
        OnPropertyChanged(nameof(SidebarPanelColumnWidth));
        OnPropertyChanged(nameof(SidebarSplitterColumnWidth));
        OnPropertyChanged(nameof(MainContentColumnWidth));
        OnPropertyChanged(nameof(IsSidebarChromeVisible));
        OnPropertyChanged(nameof(IsSidebarRailVisible));
        SidebarLayoutChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Hiding the sidebar also drops its maximized state, so it comes back docked when shown again.
    /// </summary>
    partial void OnShowSidebarChanged(bool value)
    {
        if (!value && IsSidebarMaximized)
        {
            IsSidebarMaximized = false;
        }
        OnPropertyChanged(nameof(EffectiveSidebarWidth));
        NotifySidebarLayout();
        if (_settings.Current.Ui.ShowSidebar != value)
        {
            _settings.Update(s => s.Ui.ShowSidebar = value);
        }
    }

    partial void OnSidebarWidthChanged(double value)
    {
        OnPropertyChanged(nameof(EffectiveSidebarWidth));
        NotifySidebarLayout();
    }

    /// <summary>
    /// Sidebar and content maximization are mutually exclusive; clearing content re-enters
    /// OnIsContentMaximizedChanged with false, which only re-notifies.
    /// </summary>
    partial void OnIsSidebarMaximizedChanged(bool value)
    {
        if (value && IsContentMaximized)
        {
            IsContentMaximized = false;
        }

        NotifySidebarLayout();
    }

    partial void OnShowOutputPanelChanged(bool value)
    {
        if (!value && IsOutputPanelMaximized)
        {
            IsOutputPanelMaximized = false;
        }
        NotifyOutputPanelLayout();
        if (_settings.Current.Ui.ShowOutputPanel != value)
        {
            _settings.Update(s => s.Ui.ShowOutputPanel = value);
        }
    }

    partial void OnOutputPanelHeightChanged(double value) => NotifyOutputPanelLayout();

    partial void OnIsOutputPanelMaximizedChanged(bool value)
    {
        if (value && IsContentMaximized)
        {
            IsContentMaximized = false;
        }

        NotifyOutputPanelLayout();
    }

    /// <summary>
    /// Clearing each panel maximize flag re-enters its hook with false, which only notifies. Both
    /// layouts are then refreshed, because every derived size depends on this flag.
    /// </summary>
    partial void OnIsContentMaximizedChanged(bool value)
    {
        if (value)
        {
            if (IsSidebarMaximized)
            {
                IsSidebarMaximized = false;
            }

            if (IsOutputPanelMaximized)
            {
                IsOutputPanelMaximized = false;
            }
        }

        NotifySidebarLayout();
        NotifyOutputPanelLayout();
    }

    /// <summary>
    /// Only the two tab-selection flags depend on the index.
    /// </summary>
    partial void OnBottomPanelTabIndexChanged(int value)
    {
        OnPropertyChanged(nameof(IsOutputTabSelected));
        OnPropertyChanged(nameof(IsTerminalTabSelected));
    }
}
