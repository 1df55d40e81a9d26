namespace MultiGitGui.Core.Update;

/// <summary>Atsisiuntimo eigos momentinė būsena.</summary>
/// <param name="BytesDownloaded">Iki šiol parsiųsta baitų.</param>
/// <param name="TotalBytes">Visas baitų skaičius; 0, jei nežinomas (nėra Content-Length).</param>
/// <param name="BytesPerSecond">Esamas sparta baitais per sekundę.</param>
public sealed record DownloadProgress(long BytesDownloaded, long TotalBytes, double BytesPerSecond)
{
	/// <summary>Užbaigtumas 0..1; 0, jei bendras dydis nežinomas.</summary>
	public double Fraction => TotalBytes > 0 ? Math.Clamp(BytesDownloaded / (double)TotalBytes, 0, 1) : 0;
}
