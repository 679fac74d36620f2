/*
 * Resolves one root folder for the running application and derives every data path from it: the
 * session file, journal database, logs and reports all sit under a "log" subfolder. The migration
 * helpers move data from two older layouts into that tree: files and folders placed directly
 * beside the executable, and a session file in the roaming AppData profile. MigrateLegacyData runs
 * the local move before the AppData import, so a session recovered from beside the executable wins
 * and the profile copy only fills a slot that is still empty. A session file counts as present
 * only when its JSON carries a non-blank "sqlServer" string, and that decides whether a copy may
 * overwrite it.
 */
using System.Text.Json;

namespace CashMigrator.Application.Configuration;

public static class CashMigratorPaths
{
    /// <summary>
    /// Static initializers run in textual order, so this property must stay above every property
    /// that combines paths from it.
    /// </summary>
    public static string RootDirectory { get; } = ResolveRootDirectory();

    /// <summary>
    /// Carpeta junto al ejecutable con origen/destino y subcarpetas de datos del asistente.
    /// </summary>
    public static string DataDirectory { get; } = Path.Combine(RootDirectory, "log");

    public static string JournalDirectory { get; } = Path.Combine(DataDirectory, "journal");

    public static string JournalDatabasePath { get; } = Path.Combine(JournalDirectory, "migration.db");

    public static string LogsDirectory { get; } = Path.Combine(DataDirectory, "logs");

    public static string ReportsDirectory { get; } = Path.Combine(DataDirectory, "reports");

    public static string LastSessionFilePath { get; } = Path.Combine(DataDirectory, "last-session.json");

    public static string LegacyRootDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "CashMigrator");

    public static string LegacyLastSessionFilePath { get; } = Path.Combine(LegacyRootDirectory, "last-session.json");

    public static string PreviousLastSessionFilePath { get; } = Path.Combine(RootDirectory, "last-session.json");

    /// <summary>
    /// Directory.CreateDirectory does nothing for folders that already exist, so every migration
    /// step can call this first.
    /// </summary>
    public static void EnsureDirectories()
    {
        Directory.CreateDirectory(RootDirectory);
        Directory.CreateDirectory(DataDirectory);
        Directory.CreateDirectory(JournalDirectory);
        Directory.CreateDirectory(LogsDirectory);
        Directory.CreateDirectory(ReportsDirectory);
    }

    public static void MigrateLegacyData()
    {
        EnsureDirectories();
        TryMigrateLocalLayout();
        TryMigrateLegacyLastSession();
    }

    /// <summary>
    /// Importa al asistente un last-session.json del perfil anterior (%AppData%\CashMigrator).
    /// </summary>
    public static bool TryMigrateLegacyLastSession()
    {
        // Any I/O or parse failure returns false instead of throwing. The legacy file is copied
        // and is never removed.
        try
        {
            EnsureDirectories();

            if (!File.Exists(LegacyLastSessionFilePath))
            {
                return false;
            }

            // A usable session already in the data folder wins; the legacy file is only imported
            // into an empty or blank slot.
            if (!IsBlankOrMissingSessionFile(LastSessionFilePath))
            {
                return false;
            }

            if (IsBlankOrMissingSessionFile(LegacyLastSessionFilePath))
            {
                return false;
            }

            File.Copy(LegacyLastSessionFilePath, LastSessionFilePath, overwrite: true);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Mueve last-session.json antiguo (junto al exe) a <c>log\last-session.json</c> y archivos huérfanos a log\logs|journal|reports.
    /// </summary>
    public static bool TryMigrateLocalLayout()
    {
        // Set when the session file or at least one file from the three old folders is moved. If
        // an exception stops the method part way, it still returns whatever the earlier steps
        // reported.
        var migrated = false;

        try
        {
            EnsureDirectories();

            if (IsBlankOrMissingSessionFile(LastSessionFilePath) && !IsBlankOrMissingSessionFile(PreviousLastSessionFilePath))
            {
                // The file is copied and then deleted, so the session survives if the delete
                // fails. A leftover old file is not copied again on a later run, because the new
                // file is then no longer blank.
                File.Copy(PreviousLastSessionFilePath, LastSessionFilePath, overwrite: true);
                try
                {
                    File.Delete(PreviousLastSessionFilePath);
                }
                catch
                {
                    // ignorar
                }

                migrated = true;
            }

            // Each old folder beside the executable is merged into its counterpart under the data
            // folder; |= lets every call run even after one has returned true.
            migrated |= TryMoveDirectoryContents(Path.Combine(RootDirectory, "logs"), LogsDirectory);
            migrated |= TryMoveDirectoryContents(Path.Combine(RootDirectory, "journal"), JournalDirectory);
            migrated |= TryMoveDirectoryContents(Path.Combine(RootDirectory, "reports"), ReportsDirectory);
        }
        catch
        {
            // ignorar
        }

        return migrated;
    }

    /// <summary>
    /// Returns true for a missing file, whitespace text, invalid JSON, a root without "sqlServer",
    /// or a blank or non-string value. For example, {"sqlServer":"  "} counts as blank, while any
    /// non-blank string value makes the file count as present.
    /// </summary>
    public static bool IsBlankOrMissingSessionFile(string path)
    {
        try
        {
            if (!File.Exists(path))
            {
                return true;
            }

            var json = File.ReadAllText(path);
            if (string.IsNullOrWhiteSpace(json))
            {
                return true;
            }

            using var document = JsonDocument.Parse(json);
            if (!document.RootElement.TryGetProperty("sqlServer", out var sqlElement))
            {
                return true;
            }

            // GetString throws for numbers, objects and similar kinds; the catch below turns that
            // into blank.
            return string.IsNullOrWhiteSpace(sqlElement.GetString());
        }
        catch
        {
            return true;
        }
    }

    /// <summary>
    /// Mueve ficheros de una carpeta externa (colocada junto al exe) a la ruta fija bajo <see cref="DataDirectory"/>.
    /// </summary>
    private static bool TryMoveDirectoryContents(string sourceDir, string targetDir)
    {
        if (!Directory.Exists(sourceDir))
        {
            return false;
        }

        // Compares full paths, without trailing separators and ignoring case, so an old folder
        // that resolves to the target itself is left alone instead of being copied onto itself.
        if (string.Equals(
                Path.GetFullPath(sourceDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                Path.GetFullPath(targetDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        Directory.CreateDirectory(targetDir);
        var moved = false;

        // Walks every subfolder and recreates the same relative path under the target; for
        // example, logs\a\x.log becomes log\logs\a\x.log.
        foreach (var file in Directory.GetFiles(sourceDir, "*", SearchOption.AllDirectories))
        {
            var relative = Path.GetRelativePath(sourceDir, file);
            var destination = Path.Combine(targetDir, relative);
            var destDir = Path.GetDirectoryName(destination);
            if (!string.IsNullOrEmpty(destDir))
            {
                Directory.CreateDirectory(destDir);
            }

            // A file that already exists at the destination is kept, not overwritten, and the
            // source is still deleted below. The method returns true only when at least one file
            // was actually copied. A copy failure is not caught here and propagates to the caller.
            if (!File.Exists(destination))
            {
                File.Copy(file, destination, overwrite: false);
                moved = true;
            }

            try
            {
                File.Delete(file);
            }
            catch
            {
                // El fichero puede estar en uso; ya queda copiado en log\.
            }
        }

        try
        {
            // A folder is removed only when it has no entries left, neither files nor subfolders,
            // since the non-recursive delete would fail otherwise.
            if (!Directory.EnumerateFileSystemEntries(sourceDir).Any())
            {
                Directory.Delete(sourceDir, recursive: false);
            }
        }
        catch
        {
            // carpeta con ficheros bloqueados o ajenos
        }

        return moved;
    }

    private static string ResolveRootDirectory()
    {
        try
        {
            // When the app is started through the dotnet host or mono, ProcessPath names the
            // runtime, not the app, so those cases fall through to the application base directory.
            var processPath = Environment.ProcessPath;
            if (!string.IsNullOrWhiteSpace(processPath))
            {
                var fullPath = Path.GetFullPath(processPath);
                var exeName = Path.GetFileName(fullPath);

                // `dotnet CashMigrator.App.dll` (o `mono CashMigrator.WinForms.exe`) debe usar bin/Debug,
                // no la carpeta del runtime.
                if (!exeName.Equals("dotnet.exe", StringComparison.OrdinalIgnoreCase)
                    && !exeName.Equals("dotnet", StringComparison.OrdinalIgnoreCase)
                    && !exeName.StartsWith("mono", StringComparison.OrdinalIgnoreCase))
                {
                    var localDir = Path.GetDirectoryName(fullPath);
                    if (!string.IsNullOrWhiteSpace(localDir))
                    {
                        // For a process path such as C:\App\CashMigrator.exe this returns C:\App.
                        return localDir;
                    }
                }
            }
        }
        catch
        {
            // fallback a baseDir
        }

        var baseDir = AppContext.BaseDirectory;
        if (string.IsNullOrWhiteSpace(baseDir))
        {
            baseDir = AppDomain.CurrentDomain.BaseDirectory;
        }

        // Trailing separators are trimmed so the result matches the separator-free form that
        // GetDirectoryName returns above.
        return Path.GetFullPath(baseDir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
    }
}
