namespace MultiGitGui.Ui.Controls;

/// <summary>
/// The glass border of menus, flyouts and tooltips; a type of its own so popup themes and styles
/// can address it apart from window glass.
/// </summary>
public sealed class PopupGlassBorder : BackdropBlurBorder
{
}
