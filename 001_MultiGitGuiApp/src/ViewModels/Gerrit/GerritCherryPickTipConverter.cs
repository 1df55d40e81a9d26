/*
 * Chooses the cherry-pick tooltip key for Loc.Get. Only a boxed true gives the available tip.
 * False, null or any other value gives the unavailable tip.
 */
using System.Globalization;
using Avalonia.Data.Converters;
using MultiGitGui.Ui.Localization;

namespace MultiGitGui.App.ViewModels.Gerrit;

public sealed class GerritCherryPickTipConverter : IValueConverter
{
	public static readonly GerritCherryPickTipConverter Instance = new();

	public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
		=> Loc.Get(value is true ? "GerritCherryPickTip" : "GerritCherryPickUnavailableTip");

	public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
		=> throw new NotSupportedException();
}
