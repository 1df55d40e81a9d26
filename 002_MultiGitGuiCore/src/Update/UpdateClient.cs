/*
 * Fetches an update manifest, a changelog and an installer over HTTPS, and keeps the installer in
 * the cache's "updates" folder only once its size and SHA-256 match the manifest. The two metadata
 * calls share a 30-second timeout linked to the caller's token, while the installer download uses
 * only the caller's token. The download writes to a ".part" file and resumes it with a Range
 * request when bytes are already present. It starts over after a 416 or a Content-Range that does
 * not match, and on a 404 it falls back to numbered part files under ApiBaseUrl. A final file that
 * already verifies is returned without any request, and a new one replaces it only after the
 * checks pass.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Runtime.ExceptionServices;
using MultiGitGui.Core.Storage;
using IO=System.IO;
namespace MultiGitGui.Core.Update;
public sealed class UpdateClient:IUpdateClient {
 /// <summary>
 /// Relative request paths in GetLatestAsync resolve against the injected client's BaseAddress, so
 /// that client needs one set. Neither dependency is disposed here, so the caller keeps ownership
 /// of both.
 /// </summary>
 private HttpClient client; private IStoragePathProvider storagePaths;
 // SECURITY: Update metadata must be fetched from the project's official deployment over TLS.
 public const string ApiBaseUrl="https://updates.example/";
 // SECURITY: Metadata requests are bounded and externally cancellable so a hostile response cannot hang update checks indefinitely.
 private static readonly TimeSpan MetadataTimeout=TimeSpan.FromSeconds(30);
 /// <summary>
 /// This size (128 KiB) is shared by the file streams, the copy buffers and the hashing buffer.
 /// </summary>
 private const int BufferSize=128*1024;
 /// <summary>
 /// This caps the fallback probing at part1 through part64, even when the manifest's Parts value is
 /// larger or missing.
 /// </summary>
 private const int MaximumFallbackParts=64;
 public UpdateClient(HttpClient httpClient,IStoragePathProvider paths){client=httpClient;storagePaths=paths;}
 /// <summary>
 /// HttpCompletionOption.ResponseHeadersRead lets the JSON stream straight from the body, and the
 /// linked timeout covers both the headers and the body read. Off Windows, a null result from
 /// deserialization becomes an InvalidDataException. On Windows, the flat legacy manifest must name
 /// the "win32" platform in any letter case. Its fields are then copied into an UpdateManifest
 /// whose Installer repeats the top-level Version.
 /// </summary>
 public async Task<UpdateManifest> GetLatestAsync(CancellationToken cancellationToken){using(var timeout=CreateMetadataTimeout(cancellationToken)) using(var response=await client.GetAsync(OperatingSystem.IsWindows()?"api/win32.json":"api/latest.json",HttpCompletionOption.ResponseHeadersRead,timeout.Token)){response.EnsureSuccessStatusCode();await using var stream=await response.Content.ReadAsStreamAsync(timeout.Token);if(!OperatingSystem.IsWindows())return await JsonSerializer.DeserializeAsync(stream,AppJsonContext.Default.UpdateManifest,timeout.Token)??throw new InvalidDataException("The update manifest was empty.");var legacy=await JsonSerializer.DeserializeAsync(stream,AppJsonContext.Default.WindowsUpdateManifest,timeout.Token);if(legacy==null||!string.Equals(legacy.Platform,"win32",StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("The Windows update manifest was invalid.");return new UpdateManifest{Version=legacy.Version,PublishedAt=legacy.PublishedAt,ChangelogUrl=legacy.ChangelogUrl,Installer=new UpdateInstallerManifest{Version=legacy.Version,File=legacy.File,Size=legacy.Size,Sha256=legacy.Sha256,DirectUrl=legacy.DirectUrl}};}}
 /// <summary>
 /// The URL is checked before any request is sent. The whole body is then read into one string
 /// under the same timeout used for the manifest.
 /// </summary>
 public async Task<string> GetChangelogAsync(string changelogUrl,CancellationToken cancellationToken){if(!TryResolveHttpsUri(changelogUrl,out var uri))throw new InvalidDataException("The update changelog URL is not a valid HTTPS URL.");using var timeout=CreateMetadataTimeout(cancellationToken);using var response=await client.GetAsync(uri,HttpCompletionOption.ResponseHeadersRead,timeout.Token);response.EnsureSuccessStatusCode();return await response.Content.ReadAsStringAsync(timeout.Token);}
 // SECURITY: Verify the installer size and SHA-256 from the manifest, resuming via a Range request where possible.
 public async Task<string> DownloadInstallerAsync(UpdateInstallerManifest installer,IProgress<DownloadProgress>? progress,CancellationToken cancellationToken){ValidateInstaller(installer,out var name,out var uri,out var expected);var dir=IO.Path.Combine(storagePaths.EnsureDirectory(StorageCategory.Cache),"updates");IO.Directory.CreateDirectory(dir);var partial=IO.Path.Combine(dir,name+".part");var final=IO.Path.Combine(dir,name);if(await IsVerifiedFileAsync(final,installer.Size,expected,cancellationToken)){progress?.Report(new DownloadProgress(installer.Size,installer.Size,0d));return final;}TryDelete(final);for(int attempt=0;attempt<2;attempt++){var downloadedLength=GetLength(partial);if(downloadedLength>installer.Size){TryDelete(partial);downloadedLength=0;}using var request=new HttpRequestMessage(HttpMethod.Get,uri);if(downloadedLength>0)request.Headers.Range=new RangeHeaderValue(downloadedLength,null);using var responseMessage=await client.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,cancellationToken);using var response=responseMessage;if(response.StatusCode==HttpStatusCode.NotFound && await TryDownloadInstallerPartsAsync(installer,name,partial,progress,cancellationToken))break;if(response.StatusCode==HttpStatusCode.RequestedRangeNotSatisfiable && downloadedLength>0){TryDelete(partial);continue;}response.EnsureSuccessStatusCode();bool append= downloadedLength>0 && response.StatusCode==HttpStatusCode.PartialContent;if(append && response.Content.Headers.ContentRange?.From is long from && from!=downloadedLength){TryDelete(partial);continue;}if(!append)downloadedLength=0;await using(var input=await response.Content.ReadAsStreamAsync(cancellationToken))
{await using var output=new FileStream(partial,append?IO.FileMode.Append:IO.FileMode.Create,IO.FileAccess.Write,FileShare.Read,BufferSize,useAsync:true);var copied=downloadedLength;var timer=Stopwatch.StartNew();var buffer=new byte[BufferSize];int read;while((read=await input.ReadAsync(buffer,cancellationToken))>0){await output.WriteAsync(buffer.AsMemory(0,read),cancellationToken);copied+=read;progress?.Report(new DownloadProgress(copied,installer.Size,copied/Math.Max(timer.Elapsed.TotalSeconds,0.001)));}await output.FlushAsync(cancellationToken);}break;}var length=GetLength(partial);if(length!=installer.Size)throw new InvalidDataException($"The downloaded installer size was {length} bytes; expected {installer.Size}.");if(!(await ComputeSha256Async(partial,cancellationToken)).Equals(expected,StringComparison.OrdinalIgnoreCase)){TryDelete(partial);throw new InvalidDataException("The downloaded installer failed SHA-256 verification.");}IO.File.Move(partial,final,overwrite:true);progress?.Report(new DownloadProgress(installer.Size,installer.Size,0d));return final;}
 /// <summary>
 /// The partial file is deleted first so resumed bytes never mix with part data. The first part
 /// creates the file and later parts append to it. A 404 on part1 returns false, and the caller's
 /// original 404 then throws through EnsureSuccessStatusCode. With Parts = 3, parts 1 to 3 are
 /// fetched and a 404 on part2 throws. With Parts = 0, fetching continues until the first 404 or
 /// the cap. Any copied byte counts as success, and the caller's size and hash checks decide the
 /// rest.
 /// </summary>
 private async Task<bool> TryDownloadInstallerPartsAsync(UpdateInstallerManifest installer,string fileName,string partialPath,IProgress<DownloadProgress>? progress,CancellationToken cancellationToken){TryDelete(partialPath);var expectedParts=installer.Parts;long copied=0;var timer=Stopwatch.StartNew();for(int part=1;part<=MaximumFallbackParts;part++){var uri=new Uri(new Uri(ApiBaseUrl),$"downloads/{Uri.EscapeDataString(fileName)}.part{part}");using var response=await client.GetAsync(uri,HttpCompletionOption.ResponseHeadersRead,cancellationToken);if(response.StatusCode==HttpStatusCode.NotFound){if(copied==0)return false;if(expectedParts>0)response.EnsureSuccessStatusCode();break;}response.EnsureSuccessStatusCode();await using var input=await response.Content.ReadAsStreamAsync(cancellationToken);await using var output=new FileStream(partialPath,copied>0?IO.FileMode.Append:IO.FileMode.Create,IO.FileAccess.Write,FileShare.Read,BufferSize,useAsync:true);var buffer=new byte[BufferSize];int read;while((read=await input.ReadAsync(buffer,cancellationToken))>0){await output.WriteAsync(buffer.AsMemory(0,read),cancellationToken);copied+=read;progress?.Report(new DownloadProgress(copied,installer.Size,copied/Math.Max(timer.Elapsed.TotalSeconds,0.001)));}await output.FlushAsync(cancellationToken);if(expectedParts>0 && part>=expectedParts)break;}return copied>0;}
 /// <summary>
 /// The name must equal its own Path.GetFileName, so a value such as "sub/setup.exe" is rejected
 /// and the installer always lands directly in the updates folder. The hash must have exactly 64
 /// hex digits in either case, because later comparisons ignore case.
 /// </summary>
 private static void ValidateInstaller(UpdateInstallerManifest installer,out string fileName,out Uri downloadUri,out string expectedHash){fileName=installer.File?.Trim()??string.Empty;if(fileName.Length==0||!string.Equals(IO.Path.GetFileName(fileName),fileName,StringComparison.Ordinal))throw new InvalidDataException("The update manifest contains an invalid installer filename.");if(installer.Size<=0)throw new InvalidDataException("The update manifest contains an invalid installer size.");expectedHash=installer.Sha256?.Trim()??string.Empty;if(expectedHash.Length!=64||expectedHash.Any(c=>!Uri.IsHexDigit(c)))throw new InvalidDataException("The update manifest contains an invalid SHA-256 hash.");if(!TryResolveHttpsUri(installer.DirectUrl,out downloadUri))throw new InvalidDataException("The update installer URL is not a valid HTTPS URL.");}
 /// <summary>
 /// A relative value such as "notes.md" is resolved against ApiBaseUrl before the scheme check. Any
 /// absolute URL whose scheme is not https returns false with a null uri.
 /// </summary>
 private static bool TryResolveHttpsUri(string? value,out Uri? uri){if(Uri.TryCreate(value,UriKind.RelativeOrAbsolute,out var parsed)){if(!parsed.IsAbsoluteUri)parsed=new Uri(new Uri(ApiBaseUrl),parsed);if(parsed.Scheme.Equals(Uri.UriSchemeHttps,StringComparison.OrdinalIgnoreCase)){uri=parsed;return true;}}uri=null;return false;}
 /// <summary>
 /// The returned source cancels when the caller cancels or after MetadataTimeout, whichever comes
 /// first. The caller must dispose it.
 /// </summary>
 private static CancellationTokenSource CreateMetadataTimeout(CancellationToken cancellationToken){var timeout=CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);timeout.CancelAfter(MetadataTimeout);return timeout;}
 /// <summary>
 /// A missing file or an IOException gives 0, which callers treat as nothing downloaded yet.
 /// </summary>
 private static long GetLength(string path){try{return IO.File.Exists(path)?new IO.FileInfo(path).Length:0;}catch(IO.IOException){return 0;}}
 /// <summary>
 /// The size is compared first so that a file of the wrong length is never hashed.
 /// </summary>
 private static async Task<bool> IsVerifiedFileAsync(string path,long expectedSize,string expectedHash,CancellationToken cancellationToken){if(GetLength(path)!=expectedSize)return false;return string.Equals(await ComputeSha256Async(path,cancellationToken),expectedHash,StringComparison.OrdinalIgnoreCase);}
 /// <summary>
 /// The file is read in BufferSize chunks into an incremental SHA-256, and the digest is returned
 /// as lowercase hex.
 /// </summary>
 private static async Task<string> ComputeSha256Async(string path,CancellationToken cancellationToken){await using var stream=new FileStream(path,IO.FileMode.Open,IO.FileAccess.Read,FileShare.Read,BufferSize,useAsync:true);using var hash=IncrementalHash.CreateHash(HashAlgorithmName.SHA256);var buffer=new byte[BufferSize];int read;while((read=await stream.ReadAsync(buffer,cancellationToken))>0)hash.AppendData(buffer.AsSpan(0,read));return Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();}
 /// <summary>
 /// An IOException, such as a file held open elsewhere, is ignored and the file is left in place.
 /// </summary>
 private static void TryDelete(string path){try{if(IO.File.Exists(path))IO.File.Delete(path);}catch(IO.IOException){}}
}
