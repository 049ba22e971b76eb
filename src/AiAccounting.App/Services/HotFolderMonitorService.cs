/*
 * Watches a receipt drop folder and manages its layout. Files placed in the root or one level down
 * in client-named subfolders count as pending, and each folder keeps "Processed" and "Error"
 * archive subfolders split by date. StartMonitoring creates the folders and a recursive
 * FileSystemWatcher. Its create and rename events pass the hidden/archive filter and the extension
 * filter before ReceiptFileDetected is raised with the full path. The static helpers list pending
 * files with their client route, count archived files and move a finished file into the archive
 * beside it, and none of them needs a running watcher.
 */
namespace AiAccounting.App.Services;

public sealed class HotFolderMonitorService : IDisposable
{
    /// <summary>
    /// Compared case-insensitively, so "SCAN.PDF" matches ".pdf".
    /// </summary>
    private static readonly HashSet<string> SupportedExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".png", ".jpg", ".jpeg", ".pdf", ".txt"
    };

    private FileSystemWatcher? _watcher;

    public event Action<string>? ReceiptFileDetected;

    public string? MonitoredDirectory { get; private set; }

    /// <summary>
    /// False whenever no watcher exists, as after StopMonitoring or after StartMonitoring was given
    /// a blank path.
    /// </summary>
    public bool IsMonitoring => _watcher?.EnableRaisingEvents ?? false;

    public void StartMonitoring(string folderPath)
    {
        // Any earlier watcher is torn down first, so at most one watcher and one set of handlers
        // is live; a blank path then leaves monitoring stopped.
        StopMonitoring();

        if (string.IsNullOrWhiteSpace(folderPath))
        {
            return;
        }

        // Creating the root and its Processed folder first gives the FileSystemWatcher constructor
        // an existing directory, which it requires.
        Directory.CreateDirectory(folderPath);
        Directory.CreateDirectory(GetProcessedFolderPath(folderPath));
        MonitoredDirectory = folderPath;

        // Subdirectories are included so client folders are watched; this also reports files
        // landing in Processed, Error or hidden folders, which the handlers filter out.
        _watcher = new FileSystemWatcher(folderPath)
        {
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.CreationTime,
            IncludeSubdirectories = true,
            EnableRaisingEvents = true
        };

        _watcher.Created += OnFileCreated;
        _watcher.Renamed += OnFileRenamed;
    }

    public void StopMonitoring()
    {
        if (_watcher is not null)
        {
            // Events are switched off and both handlers detached before Dispose, so the disposed
            // watcher no longer references this instance's handlers.
            _watcher.EnableRaisingEvents = false;
            _watcher.Created -= OnFileCreated;
            _watcher.Renamed -= OnFileRenamed;
            _watcher.Dispose();
            _watcher = null;
        }
    }

    /// <summary>
    /// Blank names map to a fixed fallback name. Otherwise every invalid file-name character, plus
    /// '/', '\' and ':', in the trimmed name is replaced by '_' and the result is trimmed again,
    /// e.g. " A/B: Co " becomes "A_B_ Co".
    /// </summary>
    public static string SanitizeClientFolderName(string clientName)
    {
        if (string.IsNullOrWhiteSpace(clientName))
        {
            return "未名称顧問先";
        }

        var invalidChars = Path.GetInvalidFileNameChars();
        return new string(clientName.Trim().Select(c => invalidChars.Contains(c) || c == '/' || c == '\\' || c == ':' ? '_' : c).ToArray()).Trim();
    }

    /// <summary>
    /// Creates the root and its Processed folder, then one folder with its own Processed folder per
    /// sanitized client name; any I/O error ends the loop silently, so later clients can be left
    /// without folders.
    /// </summary>
    public static void EnsureClientSubfolders(string hotFolderRoot, IEnumerable<string> clientNames)
    {
        if (string.IsNullOrWhiteSpace(hotFolderRoot))
        {
            return;
        }

        try
        {
            Directory.CreateDirectory(hotFolderRoot);
            Directory.CreateDirectory(GetProcessedFolderPath(hotFolderRoot));

            foreach (var clientName in clientNames)
            {
                var sanitized = SanitizeClientFolderName(clientName);
                if (!string.IsNullOrWhiteSpace(sanitized))
                {
                    var clientFolder = Path.Combine(hotFolderRoot, sanitized);
                    Directory.CreateDirectory(clientFolder);
                    Directory.CreateDirectory(GetProcessedFolderPath(clientFolder));
                }
            }
        }
        catch
        {
            // Ignore directory creation failures gracefully
        }
    }

    /// <summary>
    /// Names starting with '.', such as ".receipt.pdf", are rejected before the extension check; a
    /// name with no extension gives "" and is rejected too.
    /// </summary>
    public static bool IsSupportedReceiptFile(string filePath)
    {
        var name = Path.GetFileName(filePath);
        if (string.IsNullOrWhiteSpace(name) || name.StartsWith('.'))
        {
            return false;
        }

        var extension = Path.GetExtension(name);
        return SupportedExtensions.Contains(extension);
    }

    /// <summary>
    /// Only the directory segments between the root and the file are tested, never the file name:
    /// for "ClientA/Processed/x/a.pdf" the segments ClientA, Processed and x are checked, and
    /// Processed makes the result true. A path that cannot be made relative counts as not archived.
    /// </summary>
    private static bool IsInsideArchiveOrHiddenDirectory(string filePath, string hotFolderRoot)
    {
        try
        {
            var relativePath = Path.GetRelativePath(hotFolderRoot, filePath);
            var segments = relativePath.Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < segments.Length - 1; i++)
            {
                var segment = segments[i];
                if (segment.StartsWith('.') || 
                    segment.Equals("Processed", StringComparison.OrdinalIgnoreCase) || 
                    segment.Equals("Error", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }
        catch
        {
            return false;
        }
    }

    public static string GetProcessedFolderPath(string folderPath) => Path.Combine(folderPath, "Processed");

    public static string GetErrorFolderPath(string folderPath) => Path.Combine(folderPath, "Error");

    /// <summary>
    /// Root files come first with a null client, then each top-level subfolder's files tagged with
    /// the folder name; hidden, Processed and Error folders are skipped and deeper files are not
    /// listed. Creation-time order holds within each group only, and an enumeration error returns
    /// whatever was gathered before it.
    /// </summary>
    public static IReadOnlyList<(string FilePath, string? ClientName)> GetPendingFilesWithClientRoute(string folderPath)
    {
        if (string.IsNullOrWhiteSpace(folderPath) || !Directory.Exists(folderPath))
        {
            return Array.Empty<(string, string?)>();
        }

        var list = new List<(string FilePath, string? ClientName)>();
        try
        {
            // Files in the root of hot folder
            var rootFiles = Directory.EnumerateFiles(folderPath, "*", SearchOption.TopDirectoryOnly)
                .Where(IsSupportedReceiptFile)
                .OrderBy(File.GetCreationTimeUtc);

            foreach (var file in rootFiles)
            {
                list.Add((file, null));
            }

            // Subdirectories corresponding to client names
            var subDirs = Directory.EnumerateDirectories(folderPath, "*", SearchOption.TopDirectoryOnly);
            foreach (var dir in subDirs)
            {
                var dirName = Path.GetFileName(dir);
                if (string.IsNullOrWhiteSpace(dirName) || 
                    dirName.StartsWith('.') || 
                    dirName.Equals("Processed", StringComparison.OrdinalIgnoreCase) || 
                    dirName.Equals("Error", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var subFiles = Directory.EnumerateFiles(dir, "*", SearchOption.TopDirectoryOnly)
                    .Where(IsSupportedReceiptFile)
                    .OrderBy(File.GetCreationTimeUtc);

                foreach (var file in subFiles)
                {
                    list.Add((file, dirName));
                }
            }
        }
        catch
        {
            // Ignore directory enumeration errors safely
        }

        return list;
    }

    public static IReadOnlyList<string> GetPendingFiles(string folderPath)
    {
        return GetPendingFilesWithClientRoute(folderPath).Select(x => x.FilePath).ToList();
    }

    /// <summary>
    /// Pending follows GetPendingFilesWithClientRoute, while Processed and Error count supported
    /// files recursively under every folder of that name at any depth, including client folders and
    /// their date partitions; any exception yields all zeros.
    /// </summary>
    public static (int Pending, int Processed, int Error) GetFolderStats(string folderPath)
    {
        if (string.IsNullOrWhiteSpace(folderPath) || !Directory.Exists(folderPath))
        {
            return (0, 0, 0);
        }

        try
        {
            var pending = GetPendingFilesWithClientRoute(folderPath).Count;
            
            int processed = 0;
            int error = 0;
            
            var allDirs = Directory.EnumerateDirectories(folderPath, "*", SearchOption.AllDirectories);
            foreach (var dir in allDirs)
            {
                var dirName = Path.GetFileName(dir);
                if (dirName.Equals("Processed", StringComparison.OrdinalIgnoreCase))
                {
                    processed += Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories).Count(IsSupportedReceiptFile);
                }
                else if (dirName.Equals("Error", StringComparison.OrdinalIgnoreCase))
                {
                    error += Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories).Count(IsSupportedReceiptFile);
                }
            }

            return (pending, processed, error);
        }
        catch
        {
            return (0, 0, 0);
        }
    }

    public static string ArchiveProcessedFile(string sourceFilePath, string hotFolderRoot)
    {
        // The archive sits beside the file, so a client-folder file goes to that client's
        // Processed folder and a root file to the root's; hotFolderRoot is used only when the path
        // has no directory part.
        var clientFolder = Path.GetDirectoryName(sourceFilePath) ?? hotFolderRoot;
        var processedFolder = GetProcessedFolderPath(clientFolder);
        return MoveToSubfolder(sourceFilePath, processedFolder);
    }

    public static string ArchiveErrorFile(string sourceFilePath, string hotFolderRoot)
    {
        var clientFolder = Path.GetDirectoryName(sourceFilePath) ?? hotFolderRoot;
        var errorFolder = GetErrorFolderPath(clientFolder);
        return MoveToSubfolder(sourceFilePath, errorFolder);
    }

    /// <summary>
    /// A source that no longer exists is left alone and its own path returned, so repeating an
    /// archive call does nothing.
    /// </summary>
    private static string MoveToSubfolder(string sourceFilePath, string targetBaseDir)
    {
        if (!File.Exists(sourceFilePath))
        {
            return sourceFilePath;
        }

        // Archived files are grouped in a subfolder named by the local date in yyyy-MM-dd form.
        var datePartition = Path.Combine(targetBaseDir, DateTime.Now.ToString("yyyy-MM-dd"));
        Directory.CreateDirectory(datePartition);

        var fileName = Path.GetFileName(sourceFilePath);
        var targetPath = Path.Combine(datePartition, fileName);

        // On a name clash a local time stamp with milliseconds is appended, so "a.pdf" moved at
        // 14:23:05.123 becomes "a_142305123.pdf".
        if (File.Exists(targetPath))
        {
            var baseName = Path.GetFileNameWithoutExtension(fileName);
            var extension = Path.GetExtension(fileName);
            targetPath = Path.Combine(datePartition, $"{baseName}_{DateTime.Now:HHmmssfff}{extension}");
        }

        File.Move(sourceFilePath, targetPath);
        return targetPath;
    }

    /// <summary>
    /// Runs on the watcher's event thread, so ReceiptFileDetected subscribers are called off the UI
    /// thread.
    /// </summary>
    private void OnFileCreated(object sender, FileSystemEventArgs e)
    {
        if (MonitoredDirectory != null && 
            !IsInsideArchiveOrHiddenDirectory(e.FullPath, MonitoredDirectory) && 
            IsSupportedReceiptFile(e.FullPath))
        {
            ReceiptFileDetected?.Invoke(e.FullPath);
        }
    }

    /// <summary>
    /// A rename is treated like a new file, and the filters are applied to the new path, so
    /// renaming into a supported extension reports the file.
    /// </summary>
    private void OnFileRenamed(object sender, RenamedEventArgs e)
    {
        if (MonitoredDirectory != null && 
            !IsInsideArchiveOrHiddenDirectory(e.FullPath, MonitoredDirectory) && 
            IsSupportedReceiptFile(e.FullPath))
        {
            ReceiptFileDetected?.Invoke(e.FullPath);
        }
    }

    public void Dispose()
    {
        StopMonitoring();
    }
}
