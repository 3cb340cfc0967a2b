/*
 * Keeps a local install folder in step with a remote update server. GetManifestAsync reads the
 * server's manifest. The GetFilesToUpdate and GetUtilityFilesToUpdate methods compare each listed
 * file with the disk and the saved state. UpdateApplicationAsync then downloads the stale files of
 * an application and of its utility dependencies, reporting through events. Each download is
 * unpacked if gzipped, verified by MD5, and recorded in the in-memory state. The state is written
 * to disk only after every file of the update has succeeded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using AlvaVia.Payloader.Models;

namespace AlvaVia.Payloader.Services;

/// <summary>
/// Service for checking and downloading updates
/// </summary>
public class UpdateService : IDisposable
{
    private readonly HttpClient _httpClient;
    private readonly string _baseUrl;
    private readonly string _installPath;
    private readonly string _statePath;
    /// <summary>
    /// Loaded once in the constructor and shared by all methods. Per-file entries are added as each
    /// download succeeds, but they reach disk only through SaveLocalState.
    /// </summary>
    private LocalState _localState;
    /// <summary>
    /// Replaced at the start of each UpdateApplicationAsync call, so Cancel only affects the most
    /// recent update.
    /// </summary>
    private CancellationTokenSource? _cts;

    public event Action<string>? StatusChanged;
    /// <summary>
    /// The index is 1-based and counts across both app and utility files, so it runs from 1 to
    /// total.
    /// </summary>
    public event Action<int, int, string>? ProgressChanged; // index, total, filename
    /// <summary>
    /// Totals are in transfer bytes: the compressed size where one is given, otherwise the plain
    /// size.
    /// </summary>
    public event Action<long, long>? BytesProgressChanged;  // downloaded, total
    public event Action<string>? ErrorOccurred;
    public event Action? UpdateCompleted;

    public UpdateService(string baseUrl, string installPath)
    {
        // A trailing slash is removed because every URL is built as base + "/" + path.
        _baseUrl = baseUrl.TrimEnd('/');
        _installPath = installPath;
        // The state file lives inside the install folder, so every install path keeps its own
        // record of what it holds.
        _statePath = Path.Combine(installPath, ".miralin-state.json");
        _httpClient = new HttpClient();
        _httpClient.Timeout = TimeSpan.FromMinutes(30);
        // Any failure to read the state yields an empty state. The first run then falls back to
        // hashing files on disk.
        _localState = LoadLocalState();
    }

    private LocalState LoadLocalState()
    {
        if (File.Exists(_statePath))
        {
            try
            {
                var json = File.ReadAllText(_statePath);
                // A missing, unreadable or corrupt state file gives an empty LocalState, and so
                // does JSON that deserializes to null. No error is reported in these cases.
                return JsonConvert.DeserializeObject<LocalState>(json) ?? new LocalState();
            }
            catch { }
        }
        return new LocalState();
    }

    private void SaveLocalState()
    {
        try
        {
            var dir = Path.GetDirectoryName(_statePath);
            Directory.CreateDirectory(dir!);
            var json = JsonConvert.SerializeObject(_localState, Formatting.Indented);
            File.WriteAllText(_statePath, json);
        }
        catch (Exception ex)
        {
            // Save failures are only reported, not thrown. UpdateApplicationAsync still returns
            // true even when the state could not be written.
            ErrorOccurred?.Invoke($"Failed to save state: {ex.Message}");
        }
    }

    /// <summary>
    /// Fetch manifest from update server
    /// </summary>
    public async Task<AppManifest?> GetManifestAsync()
    {
        try
        {
            StatusChanged?.Invoke("Checking for updates...");
            // The tick count makes every request a distinct URL, so a cached copy of an older
            // manifest is less likely to be served.
            var url = $"{_baseUrl}/manifest.json?t={DateTime.UtcNow.Ticks}";
            var json = await _httpClient.GetStringAsync(url);
            return JsonConvert.DeserializeObject<AppManifest>(json);
        }
        catch (Exception ex)
        {
            ErrorOccurred?.Invoke($"Failed to get manifest: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Get list of files that need updating for an application
    /// </summary>
    public List<FileEntry> GetFilesToUpdate(AppManifest manifest, string appId, bool includeShared = true)
    {
        // An unknown appId gives an empty list, the same as an app that is already current.
        var toUpdate = new List<FileEntry>();
        
        // Find the application
        var app = manifest.Applications.FirstOrDefault(a => a.Id == appId);
        if (app == null) return toUpdate;

        // Check shared files
        if (includeShared)
        {
            // Shared files are checked inside the app's own folder, because the download step
            // installs them there rather than into a shared location.
            foreach (var file in manifest.Shared.Files)
            {
                if (NeedsUpdate(file, app.Folder))
                    toUpdate.Add(file);
            }
        }

        // Check app-specific files
        foreach (var file in app.Files)
        {
            if (NeedsUpdate(file, app.Folder))
                toUpdate.Add(file);
        }

        return toUpdate;
    }

    /// <summary>
    /// Get utility files from manifest
    /// </summary>
    public List<FileEntry> GetUtilityFilesToUpdate(AppManifest manifest, string utilityId)
    {
        var toUpdate = new List<FileEntry>();
        // Matches by Id only. A utility that is not in the manifest yields an empty list, so the
        // caller treats it as having nothing to install.
        var utility = manifest.Utilities.FirstOrDefault(u => u.Id == utilityId);
        if (utility == null) return toUpdate;

        foreach (var file in utility.Files)
        {
            if (NeedsUpdate(file, utility.Folder))
                toUpdate.Add(file);
        }
        return toUpdate;
    }

    /// <summary>
    /// Get list of dependencies of an application
    /// </summary>
    public List<string> GetDependencies(AppManifest manifest, string appId)
    {
        var app = manifest.Applications.FirstOrDefault(a => a.Id == appId);
        // Returns dependency ids as the manifest lists them. An unknown app gives an empty list,
        // not null.
        return app?.Dependencies ?? new List<string>();
    }

    /// <summary>
    /// Check if a file needs to be updated
    /// </summary>
    private bool NeedsUpdate(FileEntry remoteFile, string folder)
    {
        string localPath;
        try
        {
            // GetLocalPath throws for a path that escapes the install folder. Returning true here
            // sends the file to the download step, where the same check fails and the error is
            // reported.
            localPath = GetLocalPath(folder, remoteFile.Path);
        }
        catch (InvalidOperationException)
        {
            // Let the download step report the invalid path
            return true;
        }
        
        // File doesn't exist locally
        if (!File.Exists(localPath)) return true;

        // Check local state first
        var key = $"{folder}/{remoteFile.Path}";
        // If the state has an entry for the file, its recorded checksum is used without reading
        // the file. Only files with no state entry are hashed.
        if (_localState.Files.TryGetValue(key, out var localInfo))
        {
            // Compare checksums
            return localInfo.Checksum != remoteFile.Checksum;
        }

        // Compute checksum as last resort
        var localChecksum = ComputeChecksum(localPath);
        // The freshly computed value is lowercase hex, compared with the manifest checksum exactly
        // as written.
        return localChecksum != remoteFile.Checksum;
    }

    /// <summary>
    /// Resolve a manifest path to a local path under the install folder
    /// </summary>
    private string GetLocalPath(string folder, string relativePath)
    {
        // An empty install path resolves against the current directory, so there is always an
        // absolute base to check against.
        var basePath = Path.GetFullPath(string.IsNullOrEmpty(_installPath) ? "." : _installPath);
        var localPath = Path.GetFullPath(Path.Combine(basePath, folder, relativePath));
        // The trailing separator stops a sibling such as /opt/app2 from passing a prefix check for
        // /opt/app.
        var prefix = basePath.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        // Example: base /opt/app, folder tool, path ../../etc/x resolves to /opt/etc/x. That does
        // not start with /opt/app/, so relative becomes "..". The base folder itself also fails
        // this test.
        var relative = localPath.StartsWith(prefix, StringComparison.Ordinal) ? localPath.Substring(prefix.Length) : "..";
        // Rejects anything that climbs out of the base or that leaves a rooted remainder. The
        // result is always strictly below the install folder.
        if (relative == ".." ||
            relative.StartsWith(".." + Path.DirectorySeparatorChar) ||
            relative.StartsWith(".." + Path.AltDirectorySeparatorChar) ||
            Path.IsPathRooted(relative))
        {
            throw new InvalidOperationException($"Path '{folder}/{relativePath}' is outside the install folder");
        }
        return localPath;
    }

    /// <summary>
    /// Compute MD5 checksum of a file
    /// </summary>
    public static string ComputeChecksum(string filePath)
    {
        // MD5 is used only to compare file contents with the checksums listed in the manifest.
        using var md5 = MD5.Create();
        using var stream = File.OpenRead(filePath);
        var hash = md5.ComputeHash(stream);
        // Example: hash bytes 0xAB 0x01 become "AB-01", then "ab01". The result is always 32
        // lowercase hex characters.
        return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
    }

    /// <summary>
    /// Download and update an application (including dependencies)
    /// </summary>
    public async Task<bool> UpdateApplicationAsync(AppManifest manifest, string appId)
    {
        // The previous source is disposed before being replaced, so Cancel always targets the
        // current run.
        _cts?.Dispose();
        _cts = new CancellationTokenSource();
        var token = _cts.Token;

        try
        {
            // Find application
            var app = manifest.Applications.FirstOrDefault(a => a.Id == appId);
            if (app == null)
            {
                ErrorOccurred?.Invoke($"Application '{appId}' not found in manifest");
                return false;
            }

            // Get all files to update (shared + app-specific)
            var filesToUpdate = GetFilesToUpdate(manifest, appId, includeShared: true);

            // Build utility file map and count totals
            var utilityFiles = new Dictionary<string, List<FileEntry>>();
            // Only utilities with at least one stale file are kept, so totals and status messages
            // count real work only.
            foreach (var depId in app.Dependencies)
            {
                var files = GetUtilityFilesToUpdate(manifest, depId);
                if (files.Count > 0) utilityFiles[depId] = files;
            }

            var fileCount = filesToUpdate.Count;
            var utilFileCount = utilityFiles.Values.Sum(f => f.Count);
            var totalFiles = fileCount + utilFileCount;
            // The completion event fires even when nothing was downloaded, so listeners see one
            // end signal either way. The saved state is not touched in this case.
            if (totalFiles == 0)
            {
                StatusChanged?.Invoke("Already up to date!");
                UpdateCompleted?.Invoke();
                return true;
            }

            StatusChanged?.Invoke($"Downloading {totalFiles} files ({fileCount} app + {utilFileCount} utilities)...");
            
            // Example: a compressed file of 1000 bytes sent as 400, plus an uncompressed file of
            // 200, gives a total of 600.
            var totalBytes = filesToUpdate.Sum(f => f.CompressedSize ?? f.Size) +
                             utilityFiles.Values.SelectMany(f => f).Sum(f => f.CompressedSize ?? f.Size);
            var downloadedBytes = 0L;
            var fileIndex = 0;

            // Download app files
            for (int i = 0; i < filesToUpdate.Count; i++)
            {
                if (token.IsCancellationRequested)
                {
                    StatusChanged?.Invoke("Update cancelled");
                    return false;
                }

                var file = filesToUpdate[i];
                // Cancellation is checked only between files here. A file already in progress
                // stops through the token passed to its reads and writes.
                ProgressChanged?.Invoke(++fileIndex, totalFiles, file.Name);

                // The first failed file ends the whole update. Files already written stay on disk
                // and in the in-memory state, but no SaveLocalState happens.
                if (!await DownloadFileAsync(manifest, file, app.Folder, downloadedBytes, totalBytes, token))
                    return false;

                // Progress advances by the same measure used for totalBytes, so the running sum
                // reaches the total after the last file.
                downloadedBytes += file.CompressedSize ?? file.Size;
            }

            // Download utility files
            foreach (var kvp in utilityFiles)
            {
                var utilityId = kvp.Key;
                // Looked up again to get the utility's Name and Folder. The file lists were built
                // from the same manifest, so the lookup succeeds for every key.
                var utility = manifest.Utilities.FirstOrDefault(u => u.Id == utilityId);
                if (utility != null)
                {
                    StatusChanged?.Invoke($"Installing utility: {utility.Name}...");
                    foreach (var file in kvp.Value)
                    {
                        if (token.IsCancellationRequested)
                        {
                            StatusChanged?.Invoke("Update cancelled");
                            return false;
                        }

                        ProgressChanged?.Invoke(++fileIndex, totalFiles, $"[{utility.Name}] {file.Name}");
                        
                        if (!await DownloadUtilityFileAsync(manifest, utility, file, downloadedBytes, totalBytes, token))
                            return false;

                        downloadedBytes += file.CompressedSize ?? file.Size;
                    }
                }
            }

            // Update local state
            _localState.SharedVersion = manifest.Shared.Version;
            // The shared version is recorded together with the app, because shared files were
            // refreshed inside this app's folder.
            if (!_localState.Applications.ContainsKey(appId))
                _localState.Applications[appId] = new InstalledApp();
            _localState.Applications[appId].Version = app.Version;
            _localState.Applications[appId].Installed = DateTime.UtcNow;
            _localState.Applications[appId].Path = Path.Combine(_installPath, app.Folder);
            // This is the only place an update's state reaches disk, and it happens only after
            // every file has downloaded and verified.
            SaveLocalState();

            StatusChanged?.Invoke("Update completed successfully!");
            UpdateCompleted?.Invoke();
            return true;
        }
        catch (Exception ex)
        {
            ErrorOccurred?.Invoke($"Update failed: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Same steps as DownloadFileAsync, but the source and destination are both the utility's own
    /// folder. The state key uses the utility folder too.
    /// </summary>
    private async Task<bool> DownloadUtilityFileAsync(AppManifest manifest, UtilityInfo utility, FileEntry file, 
        long downloadedSoFar, long totalBytes, CancellationToken token)
    {
        try
        {
            // Compressed files are served with a .gz suffix but installed under their plain path.
            var remotePath = file.Compressed ? file.Path + ".gz" : file.Path;
            var url = $"{_baseUrl}/{utility.Folder}/{remotePath}";
            // Resolved before any request, so a path outside the install folder fails without
            // network traffic.
            var localPath = GetLocalPath(utility.Folder, file.Path);

            Directory.CreateDirectory(Path.GetDirectoryName(localPath)!);

            using var response = await _httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, token);
            response.EnsureSuccessStatusCode();

            using var contentStream = await response.Content.ReadAsStreamAsync();
            
            if (file.Compressed)
            {
                // Decompressed data goes to a temporary file first, so an existing file is
                // replaced only after the stream has been read in full.
                var tempPath = localPath + ".tmp";
                using (var fileStream = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None))
                using (var gzStream = new GZipStream(contentStream, CompressionMode.Decompress))
                {
                    var buffer = new byte[81920];
                    int bytesRead;
                    long fileDownloaded = 0;
                    
                    while ((bytesRead = await gzStream.ReadAsync(buffer, 0, buffer.Length, token)) > 0)
                    {
                        await fileStream.WriteAsync(buffer, 0, bytesRead, token);
                        fileDownloaded += bytesRead;
                        // The counter holds decompressed bytes, but progress is capped at the
                        // file's transfer size so it never runs past the share counted for this
                        // file.
                        BytesProgressChanged?.Invoke(downloadedSoFar + Math.Min(fileDownloaded, file.CompressedSize ?? file.Size), totalBytes);
                    }
                }
                
                // File.Move does not overwrite by default, so any existing target is deleted
                // first.
                if (File.Exists(localPath)) File.Delete(localPath);
                File.Move(tempPath, localPath);
            }
            else
            {
                // Uncompressed files are written straight to the target with FileMode.Create. An
                // existing copy is truncated as soon as writing starts.
                using var fileStream = new FileStream(localPath, FileMode.Create, FileAccess.Write, FileShare.None);
                var buffer = new byte[81920];
                int bytesRead;
                long fileDownloaded = 0;
                
                while ((bytesRead = await contentStream.ReadAsync(buffer, 0, buffer.Length, token)) > 0)
                {
                    await fileStream.WriteAsync(buffer, 0, bytesRead, token);
                    fileDownloaded += bytesRead;
                    BytesProgressChanged?.Invoke(downloadedSoFar + fileDownloaded, totalBytes);
                }
            }
            // On a mismatch the file is deleted and an exception is thrown. The catch below turns
            // that into an error report and a false result.
            VerifyChecksum(localPath, file);

            // Update local state
            var key = $"{utility.Folder}/{file.Path}";
            // The manifest values are recorded, so later NeedsUpdate calls match this file by
            // checksum without hashing it again.
            _localState.Files[key] = new LocalFileState
            {
                Checksum = file.Checksum,
                Size = file.Size,
                Modified = file.Modified
            };

            return true;
        }
        catch (Exception ex)
        {
            ErrorOccurred?.Invoke($"Failed to download {file.Name}: {ex.Message}");
            return false;
        }
    }

    private async Task<bool> DownloadFileAsync(AppManifest manifest, FileEntry file, string appFolder, 
        long downloadedSoFar, long totalBytes, CancellationToken token)
    {
        try
        {
            // Shared files come from the shared folder; all files go to the app folder
            var source = manifest.Shared.Files.Contains(file) ? manifest.Shared.Folder : appFolder;
            
            // Construct URL - files may be compressed
            var remotePath = file.Compressed ? file.Path + ".gz" : file.Path;
            // Shared files are fetched from the shared folder on the server. Their key and
            // destination still use the app folder.
            var url = $"{_baseUrl}/{source}/{remotePath}";
            
            // Local destination
            var localPath = GetLocalPath(appFolder, file.Path);
            
            // Ensure directory exists
            var dir = Path.GetDirectoryName(localPath);
            Directory.CreateDirectory(dir!);

            // Download
            using var response = await _httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, token);
            response.EnsureSuccessStatusCode();

            using var contentStream = await response.Content.ReadAsStreamAsync();
            
            if (file.Compressed)
            {
                // Decompress gzip while writing
                var tempPath = localPath + ".tmp";
                using (var fileStream = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None))
                using (var gzStream = new GZipStream(contentStream, CompressionMode.Decompress))
                {
                    var buffer = new byte[81920];
                    int bytesRead;
                    long fileDownloaded = 0;
                    
                    while ((bytesRead = await gzStream.ReadAsync(buffer, 0, buffer.Length, token)) > 0)
                    {
                        await fileStream.WriteAsync(buffer, 0, bytesRead, token);
                        fileDownloaded += bytesRead;
                        // Same capped progress as for utilities: decompressed bytes are limited to
                        // the transfer size counted in totalBytes.
                        BytesProgressChanged?.Invoke(downloadedSoFar + Math.Min(fileDownloaded, file.CompressedSize ?? file.Size), totalBytes);
                    }
                }
                
                // Move temp to final (overwrite if exists)
                if (File.Exists(localPath)) File.Delete(localPath);
                File.Move(tempPath, localPath);
            }
            else
            {
                // The direct write means a failed or cancelled download can leave a partial file
                // at the final path.
                using var fileStream = new FileStream(localPath, FileMode.Create, FileAccess.Write, FileShare.None);
                var buffer = new byte[81920];
                int bytesRead;
                long fileDownloaded = 0;
                
                while ((bytesRead = await contentStream.ReadAsync(buffer, 0, buffer.Length, token)) > 0)
                {
                    await fileStream.WriteAsync(buffer, 0, bytesRead, token);
                    fileDownloaded += bytesRead;
                    BytesProgressChanged?.Invoke(downloadedSoFar + fileDownloaded, totalBytes);
                }
            }
            // Verification runs before the state entry is written, so a file that fails the check
            // is never recorded.
            VerifyChecksum(localPath, file);

            // Update local state
            var key = $"{appFolder}/{file.Path}";
            _localState.Files[key] = new LocalFileState
            {
                Checksum = file.Checksum,
                Size = file.Size,
                Modified = file.Modified
            };

            return true;
        }
        catch (Exception ex)
        {
            ErrorOccurred?.Invoke($"Failed to download {file.Name}: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Remove a downloaded file whose MD5 differs from its manifest checksum, so it is neither installed nor recorded
    /// </summary>
    private static void VerifyChecksum(string localPath, FileEntry file)
    {
        // Case is ignored here, so an uppercase manifest checksum still matches the lowercase
        // computed value.
        if (string.Equals(ComputeChecksum(localPath), file.Checksum, StringComparison.OrdinalIgnoreCase)) return;
        // The bad file is removed so it is not left in the install folder.
        File.Delete(localPath);
        throw new InvalidDataException($"Checksum mismatch for {file.Path}");
    }

    /// <summary>
    /// Cancel current update operation
    /// </summary>
    public void Cancel()
    {
        // Does nothing if no update has been started. Otherwise the running loops see the token
        // and stop.
        _cts?.Cancel();
    }

    /// <summary>
    /// Disposes the HttpClient, so the service cannot make further requests after this call.
    /// </summary>
    public void Dispose()
    {
        _httpClient.Dispose();
        _cts?.Dispose();
    }
}
