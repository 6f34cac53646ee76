/*
 * Turns package archives from a source folder into files under an install tree, merging SQLite
 * deltas into existing databases instead of overwriting them. ScanPackages lists the top-level
 * *.istapackage files, classifies each by filename prefix and locale into a type code, target
 * folder and optional prefix to strip, pre-counts its extractable entries, and sorts the list by
 * type order. ExtractPackage then takes one such package, optionally redirects its target through
 * ApplyCustomTargets, and walks the zip entries. For each entry it applies the skip rules, strips
 * the prefix, rewrites SQLite file names and checks the target path, then either overwrites the
 * file or attaches and upserts it into an existing database. Counts and messages accumulate in one
 * ExtractResult per package, and a failing entry is recorded while the loop moves on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace ISTAUpdater;

/// <summary>
/// Extracts .istapackage files into the ISTA directory structure.
/// Handles all package types: Full DB, Delta DB, Language Data, Diagnostic Base, SWI Delta, Global Database.
/// </summary>
public static class PackageExtractor
{
    /// <summary>
    /// Default target root for most package types, built once from the machine's Program Files
    /// folder.
    /// </summary>
    private static readonly string IstaRoot = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "BMW", "ISPI", "TRIC", "ISTA");

    private static readonly string IstaDataRoot = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BMW", "ISPI", "data", "TRIC", "ISTA");

    /// <summary>
    /// Captures the text between underscores in a form like "_de-DE_", giving "de-DE"; with
    /// IgnoreCase the first two letters may also be uppercase. Only the first match in the filename
    /// is used.
    /// </summary>
    private static readonly Regex LocaleRegex = new(@"_([a-z]{2}-[A-Za-z0-9]{2,8})_", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // ── Entries that must NEVER be extracted ──

    private static readonly string[] SkipFiles = [
        "[Content_Types].xml",
    ];

    /// <summary>
    /// Tested against the entry's file name only, so an entry ending in this name is skipped at any
    /// depth.
    /// </summary>
    private static readonly string[] SkipSuffixes = [
        "InstallationDescription.xml",
    ];

    /// <summary>
    /// Tested against the full zip entry name, which uses forward slashes, so "_rels/.rels" is
    /// skipped but "ISTA/_rels/.rels" is not.
    /// </summary>
    private static readonly string[] SkipPrefixes = [
        "_rels/",
        "package/",
    ];

    // ── Package Scanning ──

    /// <summary>Scans a source folder for .istapackage files and classifies them by type.</summary>
    public static List<ExtractablePackage> ScanPackages(string sourcePath, IProgress<string>? progress = null)
    {
        // An absent source folder yields an empty list rather than an exception.
        var packages = new List<ExtractablePackage>();

        if (!Directory.Exists(sourcePath))
            return packages;

        // TopDirectoryOnly: packages in subfolders are not found.
        foreach (var filePath in Directory.EnumerateFiles(sourcePath, "*.istapackage", SearchOption.TopDirectoryOnly))
        {
            var fileName = Path.GetFileName(filePath);
            var info = new FileInfo(filePath);
            // The line is reported only after classification, with the locale appended when one
            // was found.
            var logLine = $"  Found: {fileName} ({FormatSize(info.Length)})";

            var pkg = ClassifyPackage(fileName, filePath, info.Length);

            if (pkg is not null)
            {
                if (!string.IsNullOrEmpty(pkg.Language))
                {
                    logLine += $" [locale: {pkg.Language}]";
                }

                progress?.Report(logLine);

                // Pre-scan entry count
                try
                {
                    using var zip = ZipFile.OpenRead(filePath);
                    // Counts the same entries ExtractPackage considers before prefix stripping:
                    // directory entries (empty Name) and skip-rule matches are left out.
                    pkg.EntryCount = zip.Entries.Count(e => !string.IsNullOrEmpty(e.Name) && !ShouldSkipEntry(e.FullName));
                }
                catch (InvalidDataException ex)
                {
                    // An InvalidDataException means the file is not a readable zip, so the package
                    // is dropped from the list entirely.
                    progress?.Report($"  Skipped invalid package: {fileName} — {ex.Message}");
                    continue;
                }
                catch (Exception ex)
                {
                    // Any other read error keeps the package in the list, marked with EntryCount
                    // -1.
                    progress?.Report($"  Warning: unable to read package {fileName} — {ex.Message}");
                    pkg.EntryCount = -1; // Signal "Unknown (Read Error)"
                }

                packages.Add(pkg);
            }
        }

        // Sort by type order, then by Language and Version
        return packages
            .OrderBy(p => GetTypeOrder(p.TypeCode))
            .ThenBy(p => p.Language)
            .ThenBy(p => p.Version, new VersionComparer())
            .ToList();
    }

    /// <summary>
    /// Lower numbers sort first in ScanPackages, and OTHER or any unknown code gets 9 and comes
    /// last. Within one type, packages go by Language, with an empty locale first, then by Version.
    /// </summary>
    private static int GetTypeOrder(string typeCode) => typeCode switch
    {
        "LANG_FULL" => 0,   // Full language databases
        "GLOBAL" => 1,      // Global Database
        "BLP" => 2,         // Base Data
        "SDP" => 3,         // SWI Delta
        "LANG_DELTA" => 4,  // Lang deltas
        "DATA_DELTA" => 5,  // Other deltas
        _ => 9,
    };

    // ── Package Extraction ──

    /// <summary>Extracts all files from a single .istapackage into the ISTA directory.</summary>
    public static ExtractResult ExtractPackage(ExtractablePackage pkg, CustomExportPaths? customPaths = null, IProgress<string>? progress = null)
    {
        // ApplyCustomTargets writes into pkg itself, so the changed TargetBase stays on the
        // caller's object after this call.
        if (customPaths?.UseCustomPaths == true)
        {
            ApplyCustomTargets(pkg, customPaths);
        }

        var result = new ExtractResult
        {
            PackageName = pkg.FileName,
            PackageTypeCode = pkg.TypeCode,
            PackageVersion = pkg.Version,
            PackageLanguage = pkg.Language
        };

        // A missing file returns early, without the closing "Done" summary that every other path
        // adds.
        if (!File.Exists(pkg.FilePath))
        {
            result.Messages.Add("Package file not found: " + pkg.FilePath);
            result.Errors++;
            return result;
        }

        progress?.Report($"Extracting {pkg.FileName} → {pkg.TargetBase}");

        try
        {
            using var zip = ZipFile.OpenRead(pkg.FilePath);

            foreach (var entry in zip.Entries)
            {
                if (string.IsNullOrEmpty(entry.Name))
                    continue; // Skip directory entries

                // ── Skip rules ──
                if (ShouldSkipEntry(entry.FullName))
                {
                    // Skipped entries are counted; entries left empty by prefix stripping below
                    // are counted nowhere.
                    result.FilesSkipped++;
                    continue;
                }

                // ── Strip prefix (e.g. "ISTA/" for Full DB and Delta DB) ──
                var relativePath = entry.FullName;
                // The prefix is removed only when present, and other entries keep their full path.
                // Example: with StripPrefix "ISTA/", "ISTA/SQLiteDBs/A.sqlite" becomes
                // "SQLiteDBs/A.sqlite".
                if (pkg.StripPrefix is not null && relativePath.StartsWith(pkg.StripPrefix, StringComparison.OrdinalIgnoreCase))
                {
                    relativePath = relativePath[pkg.StripPrefix.Length..];
                }

                if (string.IsNullOrEmpty(relativePath))
                    continue;

                // Normalize path separators for the target filesystem
                relativePath = relativePath.Replace('/', Path.DirectorySeparatorChar);

                // Runs after separator normalization because the rewrite looks for folder markers
                // ending in the platform separator.
                relativePath = RewriteSqliteDeltaRelativePath(relativePath, pkg);

                // ── Build target and guard against path traversal ──
                var fullTargetPath = Path.GetFullPath(Path.Combine(pkg.TargetBase, relativePath));
                // The check compares full paths, the target base with a trailing separator, so an
                // entry such as "../x" or "../<target>2/x" that resolves outside the target base is
                // refused; without it a crafted archive could write anywhere the process can write.
                if (!fullTargetPath.StartsWith(Path.GetFullPath(pkg.TargetBase + Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
                {
                    result.Messages.Add("Skipped (path traversal): " + entry.FullName);
                    result.Errors++;
                    continue;
                }

                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(fullTargetPath)!);

                    // The merge test uses the rewritten target path, so an entry named
                    // A_Delta.sqlite is merged into an existing A.sqlite.
                    if (ShouldMergeSqliteDelta(pkg, fullTargetPath))
                    {
                        // The delta goes to a uniquely named temp file first because ATTACH needs
                        // a file path and the target must not be overwritten.
                        var tempFile = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".sqlite");
                        try
                        {
                            entry.ExtractToFile(tempFile, overwrite: true);
                            MergeSqliteDelta(tempFile, fullTargetPath, result, progress, pkg.Language);
                        }
                        finally
                        {
                            // Delete failures are ignored, so a leftover temp file never turns a
                            // finished merge into an error.
                            try { File.Delete(tempFile); } catch { }
                        }
                    }
                    else
                    {
                        // Overwrites any existing file, including a database that failed the merge
                        // test, such as one from a LANG_FULL package or a file without the SQLite
                        // header.
                        entry.ExtractToFile(fullTargetPath, overwrite: true);
                        result.FilesExtracted++;
                        progress?.Report($"  Extracted: {relativePath}");
                    }
                }
                catch (Exception ex)
                {
                    // A failing entry is recorded and the loop continues with the next one.
                    result.Errors++;
                    result.Messages.Add("Error: " + relativePath + " — " + ex.Message);
                }
            }

            // ── Post-extraction cleanup: remove directories not shipped by ISTA ──
            CleanupUnusedDirectories(pkg, progress, result);
        }
        catch (Exception ex)
        {
            // Reached when the archive cannot be opened or enumerated; directory cleanup does not
            // run in that case.
            result.Errors++;
            result.Messages.Add("Failed to open package: " + ex.Message);
        }

        // Merged databases are included in the extracted count.
        result.Messages.Add($"Done: {result.FilesExtracted} extracted, {result.FilesSkipped} skipped, {result.Errors} errors");
        return result;
    }

    // ── Custom Path Support ──

    /// <summary>Modifies the package's TargetBase based on custom export settings.</summary>
    private static void ApplyCustomTargets(ExtractablePackage pkg, CustomExportPaths customPaths)
    {
        // Route based on Package Type
        if (pkg.TypeCode.Equals("BLP", StringComparison.OrdinalIgnoreCase))
        {
            // An empty custom path leaves the default target from ClassifyPackage in place. OTHER
            // and any unlisted type code are never redirected.
            if (!string.IsNullOrEmpty(customPaths.DataPath))
            {
                pkg.TargetBase = customPaths.DataPath;
            }
        }
        else if (pkg.TypeCode.Equals("SDP", StringComparison.OrdinalIgnoreCase))
        {
            if (!string.IsNullOrEmpty(customPaths.DataSwiPath))
            {
                pkg.TargetBase = customPaths.DataSwiPath;
            }
        }
        else if (pkg.TypeCode is "LANG_DELTA" or "DATA_DELTA" or "LANG_FULL" or "GLOBAL")
        {
            // All four database types share one custom folder; when its last segment is SQLiteDBs,
            // RewriteSqliteDeltaRelativePath avoids nesting a second SQLiteDBs inside it.
            if (!string.IsNullOrEmpty(customPaths.SqliteDbsPath))
            {
                pkg.TargetBase = customPaths.SqliteDbsPath;
            }
        }
    }

    // ── Package Classification ──

    private static ExtractablePackage? ClassifyPackage(string fileName, string filePath, long fileSize)
    {
        // Prefix tests run on an uppercased copy, so filename case does not matter, and their
        // order matters because several prefixes overlap.
        var upper = fileName.ToUpperInvariant();

        // Extract locale from filename (e.g. _de-DE_)
        var localeMatch = LocaleRegex.Match(fileName);
        // Empty when no locale is found; later tests use that emptiness to tell language packages
        // from generic ones.
        var locale = localeMatch.Success ? localeMatch.Groups[1].Value : "";

        // Extract the version from the filename (e.g. 4.60.0)
        var version = PackageScanner.ExtractVersion(fileName);

        // ── 1. Diagnostic Base Data ──
        if (upper.StartsWith("BMW_ISPI_ISTA-BLP_"))
        {
            // Files land directly in a fixed data folder beneath IstaRoot, so archive-root entries
            // are not shifted.
            return new ExtractablePackage
            {
                FileName = fileName, FilePath = filePath, FileSize = fileSize,
                TypeCode = "BLP", TypeDisplay = "PSdZ Base Data", Version = version, Language = locale,
                TargetBase = Path.Combine(IstaRoot, "PSdZ", "data"),
                StripPrefix = null, // No ISTA/ prefix — files go directly
            };
        }

        // ── 2. SWI Delta (SDP) ──
        if (upper.StartsWith("BMW_ISPI_ISTA_DELTA-SDP_"))
        {
            return new ExtractablePackage
            {
                FileName = fileName, FilePath = filePath, FileSize = fileSize,
                TypeCode = "SDP", TypeDisplay = "PSdZ Delta Data", Version = version, Language = locale,
                TargetBase = Path.Combine(IstaRoot, "PSdZ", "data_swi"),
                StripPrefix = null, // No ISTA/ prefix
            };
        }

        // ── 3. Global Database ──
        if (upper.StartsWith("BMW_ISPI_ISTA-DATA_GLOBAL_"))
        {
            // Must come before step 6: this prefix begins with the same data prefix, so a global
            // package carrying a locale would otherwise become LANG_FULL.
            return new ExtractablePackage
            {
                FileName = fileName, FilePath = filePath, FileSize = fileSize,
                TypeCode = "GLOBAL", TypeDisplay = "Global Database", Version = version, Language = locale,
                TargetBase = IstaRoot,
                StripPrefix = "ISTA/",
            };
        }

        // ── 4. Language Delta (has _DELTA_ AND a locale) ──
        if (upper.StartsWith("BMW_ISPI_ISTA-DATA_DELTA_") && !string.IsNullOrEmpty(locale))
        {
            // Tested before step 5 because both share one prefix; the locale alone decides between
            // LANG_DELTA and DATA_DELTA.
            return new ExtractablePackage
            {
                FileName = fileName, FilePath = filePath, FileSize = fileSize,
                TypeCode = "LANG_DELTA", TypeDisplay = $"Language Delta ({locale})", Version = version, Language = locale,
                TargetBase = IstaRoot,
                StripPrefix = "ISTA/",
            };
        }

        // ── 5. Generic Database Delta ──
        if (upper.StartsWith("BMW_ISPI_ISTA-DATA_DELTA_"))
        {
            return new ExtractablePackage
            {
                FileName = fileName, FilePath = filePath, FileSize = fileSize,
                TypeCode = "DATA_DELTA", TypeDisplay = "Database Delta", Version = version, Language = locale,
                TargetBase = IstaRoot,
                StripPrefix = "ISTA/",
            };
        }

        // ── 6. Full Language Database (has locale, no DELTA) ──
        if (upper.StartsWith("BMW_ISPI_ISTA-DATA_") && !string.IsNullOrEmpty(locale))
        {
            // Reached only by data packages that are neither global nor delta; without a locale
            // they fall through to OTHER.
            return new ExtractablePackage
            {
                FileName = fileName, FilePath = filePath, FileSize = fileSize,
                TypeCode = "LANG_FULL", TypeDisplay = $"Language Full ({locale})", Version = version, Language = locale,
                TargetBase = IstaRoot,
                StripPrefix = "ISTA/",
            };
        }

        // Unknown packages
        return new ExtractablePackage
        {
            FileName = fileName, FilePath = filePath, FileSize = fileSize,
            TypeCode = "OTHER", TypeDisplay = "Other", Version = version, Language = locale,
            TargetBase = IstaRoot,
            StripPrefix = null,
        };
    }

    // ── Helpers ──

    /// <summary>Post-extraction cleanup: deletes unused directories shipped inside
    /// .istapackage archives that ISTA never reads from disk.</summary>
    private static void CleanupUnusedDirectories(
        ExtractablePackage pkg, IProgress<string>? progress, ExtractResult result)
    {
        // Only SDP and BLP targets are cleaned; these are the types extracted without a stripped
        // prefix.
        if (pkg.TypeCode is not ("SDP" or "BLP")) return;

        try
        {
            // Each folder that exists under the target base is removed recursively.
            foreach (var dirName in new[] { "package", "_rels" })
            {
                var dirPath = Path.Combine(pkg.TargetBase, dirName);
                if (Directory.Exists(dirPath))
                {
                    Directory.Delete(dirPath, recursive: true);
                    progress?.Report($"  Cleanup: deleted {dirName}");
                }
            }
        }
        catch (Exception cleanupEx)
        {
            // A failure stops the remaining deletions and is only reported as a warning; it does
            // not add to result.Errors.
            progress?.Report($"  Warning: cleanup failed: {cleanupEx.Message}");
        }
    }

    /// <summary>
    /// Maps a .sqlite file under SQLiteDeltaDBs or SQLiteDBs, after prefix stripping, into
    /// SQLiteDBs with "_Delta" removed. Example: with TargetBase IstaRoot,
    /// "SQLiteDeltaDBs\A_Delta.sqlite" becomes "SQLiteDBs\A.sqlite"; with a custom target ending in
    /// SQLiteDBs it becomes just "A.sqlite". Only the file name is kept, so subfolders below the
    /// marker are flattened.
    /// </summary>
    private static string RewriteSqliteDeltaRelativePath(string relativePath, ExtractablePackage pkg)
    {
        var normalized = relativePath.Replace('/', Path.DirectorySeparatorChar);

        foreach (var folder in new[] { "SQLiteDeltaDBs", "SQLiteDBs" })
        {
            var marker = $"{folder}{Path.DirectorySeparatorChar}";
            if (!normalized.StartsWith(marker, StringComparison.OrdinalIgnoreCase))
                continue;

            var fileName = Path.GetFileName(normalized);
            // Non-database files in these folders keep their original path.
            if (!fileName.EndsWith(".sqlite", StringComparison.OrdinalIgnoreCase))
                return normalized;

            var newFileName = pkg.TypeCode is "LANG_DELTA" or "LANG_FULL"
                ? RewriteLanguageSqliteFileName(fileName, pkg.Language)
                : RewriteGenericSqliteFileName(fileName);

            // Trailing separators are trimmed first because GetFileName returns an empty string
            // for a path ending in one.
            var targetBaseName = Path.GetFileName(pkg.TargetBase.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            if (string.Equals(targetBaseName, "SQLiteDBs", StringComparison.OrdinalIgnoreCase))
                return newFileName;

            return Path.Combine("SQLiteDBs", newFileName);
        }

        return normalized;
    }

    /// <summary>
    /// Derive the canonical ISTA SQLiteDBs filename from a language SQLiteDeltaDBs entry.
    /// Pattern: {Family}_{Version}_{Locale}_Delta.sqlite → {Family}_{Version}_{Locale}.sqlite
    /// </summary>
    private static string RewriteLanguageSqliteFileName(string fileName, string language)
    {
        // Removes every "_Delta" occurrence ignoring case and re-adds a lowercase extension:
        // "A_DELTA.SQLITE" becomes "A.sqlite".
        var nameOnly = Path.GetFileNameWithoutExtension(fileName);
        return Regex.Replace(nameOnly, "_Delta", "", RegexOptions.IgnoreCase) + ".sqlite";
    }

    /// <summary>
    /// Non-language deltas: simply drop _Delta so ISTA sees the full DB name.
    /// </summary>
    private static string RewriteGenericSqliteFileName(string fileName)
    {
        var nameOnly = Path.GetFileNameWithoutExtension(fileName);
        // Gives the same result as the language variant: "B_Delta_x.sqlite" becomes "B_x.sqlite".
        return Regex.Replace(nameOnly, "_Delta", "", RegexOptions.IgnoreCase) + ".sqlite";
    }

    /// <summary>
    /// All four conditions must hold for a merge, or the caller overwrites the file. LANG_FULL and
    /// OTHER are not in the type list, so their databases replace the existing file rather than
    /// merge into it.
    /// </summary>
    private static bool ShouldMergeSqliteDelta(ExtractablePackage pkg, string fullTargetPath)
    {
        if (!File.Exists(fullTargetPath)) return false;
        if (!Path.GetExtension(fullTargetPath).Equals(".sqlite", StringComparison.OrdinalIgnoreCase)) return false;

        if (pkg.TypeCode is not ("BLP" or "SDP" or "LANG_DELTA" or "DATA_DELTA" or "GLOBAL")) return false;

        return IsStandardSqlite(fullTargetPath);
    }

    /// <summary>
    /// Checks that the first six bytes spell "SQLite", the start of the standard SQLite file
    /// header; a file shorter than 16 bytes or one that cannot be opened counts as non-SQLite.
    /// </summary>
    private static bool IsStandardSqlite(string filePath)
    {
        try
        {
            // FileShare.ReadWrite lets the check open a file that another process holds open for
            // writing.
            using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            var header = new byte[16];
            if (fs.Read(header, 0, 16) < 16) return false;
            return header[0] == 'S' && header[1] == 'Q' && header[2] == 'L' &&
                   header[3] == 'i' && header[4] == 't' && header[5] == 'e';
        }
        catch { return false; }
    }

    /// <summary>
    /// Copies every user table of the attached delta into the target with INSERT OR REPLACE, so a
    /// row matching an existing primary key or unique constraint replaces the old row and other
    /// rows are added. No explicit transaction is used: if one table fails, tables already merged
    /// stay merged and the whole file counts as one error.
    /// </summary>
    private static void MergeSqliteDelta(string deltaFile, string targetFile, ExtractResult result, IProgress<string>? progress, string packageLanguage = "")
    {
        try
        {
            // Unpooled, so a merge that fails before DETACH leaves no "delta" attached to a
            // reused connection that would make the next merge into this file fail.
            using var conn = new SqliteConnection($"Data Source={targetFile};Mode=ReadWrite;Pooling=False;");
            // Mode=ReadWrite opens an existing database and does not create a new one.
            conn.Open();

            // Attach delta database
            using (var attachCmd = conn.CreateCommand())
            {
                attachCmd.CommandText = "ATTACH DATABASE @DeltaPath AS delta;";
                // Passed as a parameter, so quotes or spaces in the temp path need no escaping.
                attachCmd.Parameters.AddWithValue("@DeltaPath", deltaFile);
                attachCmd.ExecuteNonQuery();
            }

            var attachedTables = new List<(string Name, string Sql)>();
            using (var listCmd = conn.CreateCommand())
            {
                // Leaves out SQLite's internal tables; views, indexes and triggers in the delta
                // are not copied.
                listCmd.CommandText = "SELECT name, sql FROM delta.sqlite_master WHERE type='table' AND name NOT LIKE 'sqlite_%';";
                using var reader = listCmd.ExecuteReader();
                while (reader.Read())
                    attachedTables.Add((reader.GetString(0), reader.IsDBNull(1) ? "" : reader.GetString(1)));
            }

            foreach (var (tableName, tableSql) in attachedTables)
            {
                // Ensure table exists
                if (!string.IsNullOrEmpty(tableSql))
                {
                    using var createCmd = conn.CreateCommand();
                    // Adds IF NOT EXISTS so an existing table is kept as is, and the lookahead
                    // leaves SQL that already has the clause unchanged. Example: "CREATE TABLE T
                    // (a)" becomes "CREATE TABLE IF NOT EXISTS T (a)". With no schema name, the
                    // table is created in the main database.
                    createCmd.CommandText = Regex.Replace(tableSql, @"CREATE\s+TABLE\s+(?!IF\s+NOT\s+EXISTS\s)", "CREATE TABLE IF NOT EXISTS ", RegexOptions.IgnoreCase);
                    createCmd.ExecuteNonQuery();
                }

                // Column-aware merge: SELECT * INTO fails when column order mismatches.
                var deltaCols = new List<string>();
                using (var pragmaDelta = conn.CreateCommand())
                {
                    // Reads the column names (result column 1) from the delta's copy; single
                    // quotes in the table name are doubled for the string literal.
                    pragmaDelta.CommandText = $"PRAGMA delta.table_info('{tableName.Replace("'", "''")}');";
                    using var r = pragmaDelta.ExecuteReader();
                    while (r.Read()) deltaCols.Add(r.GetString(1));
                }
                // A table reporting no columns is skipped.
                if (deltaCols.Count == 0) continue;
                var cols = string.Join(", ", deltaCols.Select(QuoteIdentifier));
                var quotedTable = QuoteIdentifier(tableName);
                using var insertCmd = conn.CreateCommand();
                // Naming the delta's columns on both sides matches values by name rather than by
                // position; a target table lacking one of them makes the statement fail.
                insertCmd.CommandText = $"INSERT OR REPLACE INTO {quotedTable} ({cols}) SELECT {cols} FROM delta.{quotedTable};";
                // Rows affected as reported by SQLite, used only for the progress message.
                var merged = insertCmd.ExecuteNonQuery();
                progress?.Report($"  Merged {merged} rows into {tableName}");
            }

            // Detach
            using var detachCmd = conn.CreateCommand();
            // Reached only after every table merged, so the success count below follows a complete
            // merge.
            detachCmd.CommandText = "DETACH DATABASE delta;";
            detachCmd.ExecuteNonQuery();

            result.FilesExtracted++;
            result.Messages.Add("Merged SQLite delta into " + Path.GetFileName(targetFile));
            progress?.Report("  Merged: " + Path.GetFileName(targetFile));
        }
        catch (Exception ex)
        {
            result.Errors++;
            result.Messages.Add($"SQLite merge failed for {Path.GetFileName(targetFile)}: {ex.Message}");
        }
    }

    /// <summary>
    /// Wraps the name in double quotes and doubles any inner quote: my"t becomes "my""t".
    /// </summary>
    private static string QuoteIdentifier(string name) => "\"" + name.Replace("\"", "\"\"") + "\"";

    /// <summary>Determines if a package entry should be skipped during extraction.</summary>
    private static bool ShouldSkipEntry(string entryFullName)
    {
        var name = Path.GetFileName(entryFullName);

        // Skip well-known metadata files and directories
        if (SkipFiles.Contains(name, StringComparer.OrdinalIgnoreCase))
            return true;
        if (SkipSuffixes.Any(s => name.EndsWith(s, StringComparison.OrdinalIgnoreCase)))
            return true;
        if (SkipPrefixes.Any(p => entryFullName.StartsWith(p, StringComparison.OrdinalIgnoreCase)))
            return true;

        return false;
    }

    /// <summary>
    /// Binary units with exclusive upper bounds: 1536 bytes gives "1.5 KB" and exactly 1024 gives
    /// "1.0 KB". The decimal separator follows the current culture.
    /// </summary>
    private static string FormatSize(long bytes) => bytes switch
    {
        < 1024 => $"{bytes} B",
        < 1024 * 1024 => $"{bytes / 1024.0:F1} KB",
        < 1024 * 1024 * 1024 => $"{bytes / (1024.0 * 1024):F1} MB",
        _ => $"{bytes / (1024.0 * 1024 * 1024):F2} GB"
    };
}
