/*
 * Converter that formats a Gerrit timestamp string with GerritTimestampFormatter.ToSeconds, as the
 * change rows do. A non-string value, including null, becomes an empty string, and converting back
 * throws.
 */
using System.Globalization;
using Avalonia.Data.Converters;
using MultiGitGui.Core.Gerrit;

namespace MultiGitGui.App.ViewModels.Gerrit;

public sealed class GerritSecondsConverter : IValueConverter
{
	public static readonly GerritSecondsConverter Instance = new();

	public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
	{
		if (value is not string s)
		{
			return string.Empty;
		}

		return GerritTimestampFormatter.ToSeconds(s);
	}

	public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
		=> throw new NotSupportedException();
}
