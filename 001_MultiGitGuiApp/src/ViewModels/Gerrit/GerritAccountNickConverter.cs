/*
 * Avalonia converter that shows an account's nickname through GerritAccountFormatter. A value that
 * is not an account is passed on as null, and converting back throws.
 */
using System.Globalization;
using Avalonia.Data.Converters;
using MultiGitGui.Core.Gerrit;

namespace MultiGitGui.App.ViewModels.Gerrit;

public sealed class GerritAccountNickConverter : IValueConverter
{
	public static readonly GerritAccountNickConverter Instance = new();

	public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
		=> GerritAccountFormatter.Nick(value as GerritAccountInfo);

	public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
		=> throw new NotSupportedException();
}
