/*
 * Shows an unsaved-edits prompt as an overlay inside the owner window and returns the user's
 * choice as a task. BuildOverlay wires the save, discard and cancel buttons, the close icon and
 * the Escape key to a single completion callback. ShowAsync turns that callback into a
 * TaskCompletionSource result and awaits it. The overlay is added to the owner's content panel,
 * and non-panel content is first wrapped in a Grid. When the overlay loads, the glass backdrop is
 * frozen and the primary button is focused. After a choice arrives, the backdrop is unfrozen and
 * the overlay is removed. The overloads without keys supply the default localization key set.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using MultiGitGui.Ui.Controls;
using MultiGitGui.Ui.Localization;

namespace MultiGitGui.DiffTool.Editor;

internal static class UnsavedEditsDialog
{
    public static async Task<DiffEditorUnsavedCloseChoice> ShowAsync(
        Window owner,
        ILocalizationService localization)
        => await ShowAsync(
            owner,
            localization,
            titleKey: "DiffEditorUnsavedTitle",
            messageKey: "DiffEditorUnsavedMessage",
            saveKey: "DiffEditorUnsavedSaveExit",
            discardKey: "DiffEditorUnsavedDiscardExit");

    public static async Task<DiffEditorUnsavedCloseChoice> ShowAsync(
        Window owner,
        ILocalizationService localization,
        string titleKey,
        string messageKey,
        string saveKey,
        string discardKey)
    {
        // RunContinuationsAsynchronously stops the cleanup after the await from running inline
        // inside the click handler that calls TrySetResult. TrySetResult keeps only the first
        // choice, so later clicks or key presses are ignored.
        var completion = new TaskCompletionSource<DiffEditorUnsavedCloseChoice>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        var (overlay, chrome) = BuildOverlay(
            localization,
            choice => completion.TrySetResult(choice),
            titleKey,
            messageKey,
            saveKey,
            discardKey);
        var host = EnsureOverlayHost(owner);
        StretchOverlay(host, overlay);
        // This work waits for Loaded because the backdrop freeze and the descendant search for the
        // focus target need the overlay to be in the visual tree.
        overlay.Loaded += (_, _) =>
        {
            chrome.FreezeBackdrop();
            FocusDefaultButton(overlay);
        };
        // Cleanup runs once a choice arrives and detaches the overlay so the owner's content is
        // usable again. A Grid created by EnsureOverlayHost stays in place.
        try
        {
            return await completion.Task;
        }
        finally
        {
            chrome.UnfreezeBackdrop();
            host.Children.Remove(overlay);
        }
    }

    internal static (Panel Overlay, DialogGlassBorder Chrome) BuildOverlay(
        ILocalizationService localization,
        Action<DiffEditorUnsavedCloseChoice> complete)
        => BuildOverlay(
            localization,
            complete,
            titleKey: "DiffEditorUnsavedTitle",
            messageKey: "DiffEditorUnsavedMessage",
            saveKey: "DiffEditorUnsavedSaveExit",
            discardKey: "DiffEditorUnsavedDiscardExit");

    internal static (Panel Overlay, DialogGlassBorder Chrome) BuildOverlay(
        ILocalizationService localization,
        Action<DiffEditorUnsavedCloseChoice> complete,
        string titleKey,
        string messageKey,
        string saveKey,
        string discardKey)
    {
        // The overlay stretches over the whole host and uses ZIndex 1000 so it draws above sibling
        // content. Its first child is the backdrop border.
        var overlay = new Panel
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            Focusable = true,
            ZIndex = 1000,
        };
        // Cycle keeps Tab focus moving among the dialog's controls instead of escaping to the
        // window content underneath.
        KeyboardNavigation.SetTabNavigation(overlay, KeyboardNavigationMode.Cycle);
        overlay.Children.Add(new Border { Classes = { "dialogBackdrop", "dialogGlass" } });

        // IsDefault lets Enter trigger save.
        var save = new Button
        {
            Content = localization.Get(saveKey),
            Classes = { "primary" },
            IsDefault = true,
        };
        save.Click += (_, _) => complete(DiffEditorUnsavedCloseChoice.SaveAndExit);

        var discard = new Button { Content = localization.Get(discardKey) };
        discard.Click += (_, _) => complete(DiffEditorUnsavedCloseChoice.DiscardExit);

        // Escape normally reaches the tunnelling handler below first, which marks the key event
        // handled.
        var cancel = new Button
        {
            Content = localization.Get("Cancel"),
            IsCancel = true,
        };
        cancel.Click += (_, _) => complete(DiffEditorUnsavedCloseChoice.Cancel);

        var footer = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 8,
            Children = { save, discard, cancel },
        };

        var title = new Border
        {
            Classes = { "dialogTitle" },
            Child = new TextBlock
            {
                Classes = { "heading" },
                Text = localization.Get(titleKey),
                TextTrimming = TextTrimming.CharacterEllipsis,
            },
        };
        var content = new ScrollViewer
        {
            Content = new StackPanel
            {
                Classes = { "dialogBody" },
                Children =
                {
                    new SelectableTextBlock
                    {
                        Text = localization.Get(messageKey),
                        TextWrapping = TextWrapping.Wrap,
                    },
                },
            },
        };
        var footerHost = new Border { Classes = { "dialogFooter" }, Child = footer };
        // The three Auto rows hold, in order, the title, the scrollable message and the button
        // footer.
        var grid = new Grid
        {
            Classes = { "dialogPanel", "small" },
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto"),
        };
        Grid.SetRow(title, 0);
        Grid.SetRow(content, 1);
        Grid.SetRow(footerHost, 2);
        grid.Children.Add(title);
        grid.Children.Add(content);
        grid.Children.Add(footerHost);
        // This border is returned as Chrome so ShowAsync can freeze and unfreeze its backdrop.
        var glass = new DialogGlassBorder
        {
            Classes = { "dialog", "dialogGlass" },
            Child = grid,
        };
        // The close icon sits in the same panel as the glass, aligned top-right over it, and maps
        // to Cancel.
        var closeButton = CreateCloseButton(localization, () => complete(DiffEditorUnsavedCloseChoice.Cancel));
        var surface = new Panel();
        surface.Children.Add(glass);
        surface.Children.Add(closeButton);
        var shell = new ContinuousCornerBorder
        {
            Classes = { "dialogShell", "dialogGlass" },
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(20),
            Child = surface,
        };
        overlay.Children.Add(shell);

        // Tunnel routing lets the overlay see Escape before any focused child does, and setting
        // Handled stops the event from going further.
        overlay.AddHandler(InputElement.KeyDownEvent, (_, e) =>
        {
            if (e.Key != Key.Escape)
            {
                return;
            }

            complete(DiffEditorUnsavedCloseChoice.Cancel);
            e.Handled = true;
        }, RoutingStrategies.Tunnel);

        return (overlay, glass);
    }

    private static Button CreateCloseButton(ILocalizationService localization, Action cancel)
    {
        var icon = new PathIcon { Data = ToolWindowChrome.IconGeometry("MggIconClose") };
        // The icon theme is applied only when the application resource resolves to a ControlTheme;
        // otherwise the PathIcon keeps its default theme.
        if (Application.Current is { } app
            && app.TryFindResource("MggIcon", out var iconTheme)
            && iconTheme is ControlTheme controlTheme)
        {
            icon.Theme = controlTheme;
        }

        var button = new Button
        {
            Classes = { "icon" },
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 9, 10, 0),
            Content = icon,
        };
        ToolTip.SetTip(button, localization.Get("Close"));
        button.Click += (_, _) => cancel();
        return button;
    }

    /// <summary>
    /// Existing Panel content, such as a DockPanel, is reused so the overlay layers over it. Any
    /// other content control is moved into a new Grid that becomes the window content.
    /// </summary>
    private static Panel EnsureOverlayHost(Window owner)
    {
        if (owner.Content is Panel panel)
        {
            return panel;
        }

        var host = new Grid();
        if (owner.Content is Control existing)
        {
            host.Children.Add(existing);
        }

        owner.Content = host;
        return host;
    }

    /// <summary>
    /// In a Grid host the overlay spans every row and column. Math.Max(1, …) covers grids with no
    /// definitions, which still have one implicit cell. For example, 3 rows and no columns give
    /// RowSpan 3 and ColumnSpan 1.
    /// </summary>
    private static void StretchOverlay(Panel host, Control overlay)
    {
        if (host is Grid grid)
        {
            Grid.SetRow(overlay, 0);
            Grid.SetColumn(overlay, 0);
            Grid.SetRowSpan(overlay, Math.Max(1, grid.RowDefinitions.Count));
            Grid.SetColumnSpan(overlay, Math.Max(1, grid.ColumnDefinitions.Count));
        }

        host.Children.Add(overlay);
    }

    /// <summary>
    /// The first visual descendant Button with the "primary" class, which is the save button here,
    /// receives focus. If none is found, nothing happens.
    /// </summary>
    private static void FocusDefaultButton(Panel overlay)
    {
        overlay
            .GetVisualDescendants()
            .OfType<Button>()
            .FirstOrDefault(button => button.Classes.Contains("primary"))
            ?.Focus();
    }
}
