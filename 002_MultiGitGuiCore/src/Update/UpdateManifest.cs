namespace MultiGitGui.Core.Update;

/// <summary>
/// Atnaujinimo manifestas — serveryje generuojamo failo modelis.
/// </summary>
public sealed class UpdateManifest
{
	/// <summary>Išleistos versijos eilutė.</summary>
	public string Version { get; set; }

	/// <summary>Išleidimo laikas tekstu — informacinis.</summary>
	public string PublishedAt { get; set; }

	/// <summary>Pakeitimų sąrašo URL.</summary>
	public string ChangelogUrl { get; set; }

	/// <summary>Diegimo paketo blokas.</summary>
	public UpdateInstallerManifest Installer { get; set; }
}

/// <summary>Windows manifesto platformos blokas.</summary>
public sealed class WindowsUpdateManifest
{
	/// <summary>
	/// No property has a default, so any key missing from the server file stays null, or 0 for the
	/// numeric fields, after deserialization.
	/// </summary>
	public string Platform { get; set; }
	public string Version { get; set; }
	public string PublishedAt { get; set; }
	public string File { get; set; }
	/// <summary>
	/// Size, Sha256 and DirectUrl are carried exactly as received, and nothing in this type checks
	/// their format.
	/// </summary>
	public long Size { get; set; }
	public string Sha256 { get; set; }
	public string DirectUrl { get; set; }

	/// <summary>
	/// Direct URL to the release's changelog, if the server publishes one.
	/// </summary>
	public string ChangelogUrl { get; set; }
}

/// <summary>Diegimo paketo metaduomenys iš <see cref="UpdateManifest"/>.</summary>
public sealed class UpdateInstallerManifest
{
	public string Version { get; set; }
	public string File { get; set; }
	public long Size { get; set; }
	/// <summary>
	/// Parts and ChunkSize are stored as given, and nothing here checks them against Size.
	/// </summary>
	public int Parts { get; set; }
	public long ChunkSize { get; set; }
	public string Sha256 { get; set; }
	public string DirectUrl { get; set; }
}
