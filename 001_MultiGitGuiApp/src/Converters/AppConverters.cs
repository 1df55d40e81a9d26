/*
 * Exposes the shared UI converters under the app's own namespace, so views can bind to them
 * through AppConverters. Each field is a static readonly copy of the matching UiConverters member,
 * read once when this class is first initialized and never reassigned afterwards.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Media;
using MultiGitGui.Core.Models;
using MultiGitGui.Ui.Converters;
using MultiGitGui.Ui.Localization;

namespace MultiGitGui.App.Converters;

/// <summary>
/// Adds no conversion logic of its own, so a change in behaviour belongs in UiConverters. A new
/// converter needs a field here as well before bindings can use it through this class.
/// </summary>
public static class AppConverters
{
    public static readonly IValueConverter ZeroToEmpty = UiConverters.ZeroToEmpty;
    public static readonly IValueConverter IsNotZero = UiConverters.IsNotZero;
    public static readonly IValueConverter IsZero = UiConverters.IsZero;
    public static readonly IValueConverter FailureForeground = UiConverters.FailureForeground;
    public static readonly IValueConverter NotNull = UiConverters.NotNull;
    public static readonly IValueConverter IsNull = UiConverters.IsNull;
    public static readonly IValueConverter IsNullOrEmptyString = UiConverters.IsNullOrEmptyString;
    public static readonly IValueConverter IsNotEmptyString = UiConverters.IsNotEmptyString;
    public static readonly IValueConverter BoldWhenTrue = UiConverters.BoldWhenTrue;
    public static readonly IValueConverter TextWrapping = UiConverters.TextWrapping;
    public static readonly IValueConverter RelativeTime = UiConverters.RelativeTime;
    public static readonly IValueConverter AbsoluteTime = UiConverters.AbsoluteTime;
    public static readonly IValueConverter ByteSize = UiConverters.ByteSize;
    public static readonly IValueConverter DiffRowBackground = UiConverters.DiffRowBackground;
    public static readonly IValueConverter DiffRowGutter = UiConverters.DiffRowGutter;
    public static readonly IValueConverter OperationStateBrush = UiConverters.OperationStateBrush;
    public static readonly IValueConverter OperationStateLabel = UiConverters.OperationStateLabel;
    public static readonly IValueConverter ChangeAreaBrush = UiConverters.ChangeAreaBrush;
    public static readonly IValueConverter ThemeName = UiConverters.ThemeName;
    public static readonly IValueConverter CloseBehaviorName = UiConverters.CloseBehaviorName;
    public static readonly IValueConverter PixelGridLength = UiConverters.PixelGridLength;
    /// <summary>
    /// PopupShadowSpace is the only multi-value converter in the set. It therefore has to be used
    /// from a multi-binding, not a single binding.
    /// </summary>
    public static readonly IMultiValueConverter PopupShadowSpace = UiConverters.PopupShadowSpace;
    public static readonly IValueConverter LeftIndent = UiConverters.LeftIndent;
    public static readonly IValueConverter Localize = UiConverters.Localize;
}
