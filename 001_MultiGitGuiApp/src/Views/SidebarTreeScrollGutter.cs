using Avalonia;

namespace MultiGitGui.App.Views;

/// <summary>
/// Right-margin thickness for the sidebar/repos tree scroll viewer.
/// Reserves a fixed strip on the right so the vertical scrollbar never sits
/// on top of the "..." context-menu button, which is pinned at the row's
/// layout right edge (around the row's left padding). See SidebarView.axaml.
/// <para>
/// The strip is only reserved when the tree is currently taller than its
/// viewport — i.e., when the vertical scrollbar is actually visible. When
/// the tree fits entirely, there's no scrollbar to clear and we want the
/// rows to span the full panel width; otherwise the rows shrink for no
/// reason and look obviously broken.
/// </para>
/// </summary>
public static class SidebarTreeScrollGutter
{
	public const double Width = 7.0;

	public static Thickness For(Size extent, Size viewport)
	{
		// Strictly greater, so a tree exactly as tall as its viewport counts as fitting and
		// reserves no strip.
		bool verticalScrollbarVisible = extent.Height > viewport.Height;
		// Only the right side gets the strip; default is a zero Thickness, so rows keep the full
		// width.
		return verticalScrollbarVisible
			? new Thickness(0, 0, Width, 0)
			: default;
	}
}
