using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Microsoft.Data.Sqlite;
using Xunit;

namespace ISTAUpdater.Tests;

/// <summary>Each test builds its packages in a temp folder, then scans and extracts them as a caller would.</summary>
public sealed class PackageExtractorTests : IDisposable
{
    /// <summary>
    /// Each test gets its own uniquely named temp folder, and Dispose deletes it with everything
    /// the test wrote.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("istaupdater-").FullName;

    private string Source => Path.Combine(_root, "source");

    public void Dispose() => Directory.Delete(_root, recursive: true);

    // ── Scan ──

    [Fact]
    public void ScanClassifiesSortsAndCountsPackages()
    {
        var file = ("ISTA/a.txt", Text("a"));
        Package("Readme_1.0.istapackage", file);
        Package("BMW_ISPI_ISTA-DATA_DELTA_4.60.0.istapackage", file);
        Package("BMW_ISPI_ISTA-DATA_DELTA_de-DE_4.60.0.istapackage", file);
        Package("BMW_ISPI_ISTA_DELTA-SDP_4.60.0.istapackage", file);
        Package("BMW_ISPI_ISTA-BLP_4.60.0.istapackage", file);
        Package("BMW_ISPI_ISTA-DATA_GLOBAL_4.60.0.istapackage", file);
        Package("BMW_ISPI_ISTA-DATA_de-DE_4.10.0.istapackage", file,
            ("ISTA/", []), ("[Content_Types].xml", Text("x")), ("_rels/.rels", Text("x")), ("ISTA/b.txt", Text("b")));
        Package("BMW_ISPI_ISTA-DATA_de-DE_4.9.0.istapackage", file);
        File.WriteAllText(Path.Combine(Source, "BMW_ISPI_ISTA-DATA_en-GB_4.60.0.istapackage"), "not a zip");

        var packages = PackageExtractor.ScanPackages(Source);

        // Full language packages come first, ordered by numeric version, so 4.9.0 sorts before
        // 4.10.0. The en-GB file is not a zip and does not appear at all.
        Assert.Equal(["LANG_FULL", "LANG_FULL", "GLOBAL", "BLP", "SDP", "LANG_DELTA", "DATA_DELTA", "OTHER"], packages.Select(p => p.TypeCode));
        Assert.Equal(["de-DE", "de-DE", "", "", "", "de-DE", "", ""], packages.Select(p => p.Language));
        Assert.Equal(["4.9.0", "4.10.0", "4.60.0", "4.60.0", "4.60.0", "4.60.0", "4.60.0", "1.0"], packages.Select(p => p.Version));
        // The 4.10.0 package counts 2 because the "ISTA/" folder entry, [Content_Types].xml and
        // _rels/.rels are not counted.
        Assert.Equal([1, 2, 1, 1, 1, 1, 1, 1], packages.Select(p => p.EntryCount));
    }

    // ── Extract ──

    [Fact]
    public void ExtractSkipsMetadataStripsPrefixRenamesDeltaAndRefusesTraversal()
    {
        Package("BMW_ISPI_ISTA-DATA_DELTA_4.60.0.istapackage",
            ("[Content_Types].xml", Text("x")), ("_rels/.rels", Text("x")), ("ISTA/Db_InstallationDescription.xml", Text("x")),
            ("ISTA/bin/a.txt", Text("a")), ("ISTA/SQLiteDeltaDBs/X_Delta.sqlite", Text("delta")), ("../x.txt", Text("evil")));

        var result = PackageExtractor.ExtractPackage(Scan("out").Single());

        // 2 extracted (bin/a.txt and the delta), 3 skipped (the two metadata files and
        // Db_InstallationDescription.xml), 1 error ("../x.txt").
        Assert.Equal((2, 3, 1), (result.FilesExtracted, result.FilesSkipped, result.Errors));
        Assert.Equal("a", File.ReadAllText(Path.Combine(_root, "out", "bin", "a.txt")));
        // With no X.sqlite at the target, the delta is written as it is. It moves to SQLiteDBs,
        // loses the "ISTA/" prefix and drops "_Delta" from its name.
        Assert.Equal("delta", File.ReadAllText(Path.Combine(_root, "out", "SQLiteDBs", "X.sqlite")));
        Assert.False(File.Exists(Path.Combine(_root, "x.txt")));
    }

    [Fact]
    public void ExtractRefusesEntryInSiblingFolderNamedLikeTarget()
    {
        // "../outside.txt" resolves to a path that starts with the text "…/out". A bare
        // string-prefix check would let it through.
        Package("BMW_ISPI_ISTA-DATA_DELTA_4.60.0.istapackage", ("../outside.txt", Text("evil")));

        var result = PackageExtractor.ExtractPackage(Scan("out").Single());

        Assert.Equal(1, result.Errors);
        Assert.False(File.Exists(Path.Combine(_root, "outside.txt")));
    }

    [Fact]
    public void FailedMergeIsOneErrorAndLaterEntriesStillExtract()
    {
        var existing = Path.Combine(_root, "out", "SQLiteDBs", "Other.sqlite");
        Directory.CreateDirectory(Path.GetDirectoryName(existing)!);
        File.WriteAllBytes(existing, Database("CREATE TABLE t (id INTEGER PRIMARY KEY);"));
        // The delta's table has a column the existing table lacks, so this merge fails.
        Package("BMW_ISPI_ISTA-DATA_DELTA_4.60.0.istapackage",
            ("ISTA/SQLiteDeltaDBs/Other_Delta.sqlite", Database("CREATE TABLE t (id INTEGER PRIMARY KEY, extra TEXT); INSERT INTO t VALUES (1, 'x');")),
            ("ISTA/after.txt", Text("after")));
        // Both packages are DATA_DELTA, so the version decides the order: 4.60.0 runs first as
        // results[0].
        Package("BMW_ISPI_ISTA-DATA_DELTA_4.61.0.istapackage",
            ("ISTA/SQLiteDeltaDBs/Other_Delta.sqlite", Database("CREATE TABLE t (id INTEGER PRIMARY KEY); INSERT INTO t VALUES (2);")));

        var results = Scan("out").Select(p => PackageExtractor.ExtractPackage(p)).ToList();

        // The one extracted file is after.txt, which comes after the failed merge.
        Assert.Equal((1, 1), (results[0].FilesExtracted, results[0].Errors));
        Assert.Equal(2, results[0].Messages.Count); // the failed merge and "Done: ..."
        // The failed merge leaves nothing behind that stops the next merge into the same database.
        Assert.Equal(0, results[1].Errors);
        // Row 1 from the failed merge must be absent; only the later merge's row remains.
        Assert.Equal(["2"], Rows(existing, "SELECT id FROM t"));
    }

    [Fact]
    public void PackageFileGoneBeforeExtractGivesOneError()
    {
        Package("BMW_ISPI_ISTA-BLP_4.60.0.istapackage", ("a.txt", Text("a")));
        var pkg = Scan("out").Single();
        // Deleted after the scan, so ExtractPackage is the first to find the file missing.
        File.Delete(pkg.FilePath);

        var result = PackageExtractor.ExtractPackage(pkg);

        Assert.Equal(1, result.Errors);
        // No "Done: ..." message follows the error.
        Assert.Single(result.Messages);
    }

    // ── SQLite merge ──

    [Fact]
    public void LanguageDeltaMergesIntoFullDatabaseExtractedBeforeIt()
    {
        // The delta is written first, yet the scan puts the full package ahead of it, so the
        // database exists when the merge runs. Its columns are in a different order, so the
        // expected rows only match if columns are matched by name.
        Package("BMW_ISPI_ISTA-DATA_DELTA_de-DE_4.60.0.istapackage", ("ISTA/SQLiteDeltaDBs/Lang_de-DE_Delta.sqlite", Database(
            "CREATE TABLE t (val TEXT, id INTEGER PRIMARY KEY, name TEXT); INSERT INTO t VALUES ('new', 1, 'a'), ('c', 3, 'c');" +
            "CREATE TABLE extra (k TEXT); INSERT INTO extra VALUES ('e');")));
        Package("BMW_ISPI_ISTA-DATA_de-DE_4.60.0.istapackage", ("ISTA/SQLiteDBs/Lang_de-DE.sqlite", Database(
            "CREATE TABLE t (id INTEGER PRIMARY KEY, name TEXT, val TEXT); INSERT INTO t VALUES (1, 'a', 'old'), (2, 'b', 'b');")));

        var results = Scan("out").Select(p => PackageExtractor.ExtractPackage(p)).ToList();

        Assert.All(results, r => Assert.Equal(0, r.Errors));
        var db = Path.Combine(_root, "out", "SQLiteDBs", "Lang_de-DE.sqlite");
        // Row 1 is replaced, row 2 kept, row 3 added, and the table missing from the target is
        // copied over.
        Assert.Equal(["1|a|new", "2|b|b", "3|c|c"], Rows(db, "SELECT * FROM t ORDER BY id"));
        Assert.Equal(["e"], Rows(db, "SELECT k FROM extra"));
    }

    // ── Custom export paths ──

    [Fact]
    public void CustomPathsRouteEachTypeToItsFolder()
    {
        Package("BMW_ISPI_ISTA-BLP_4.60.0.istapackage", ("a.txt", Text("a")));
        Package("BMW_ISPI_ISTA_DELTA-SDP_4.60.0.istapackage", ("b.txt", Text("b")));
        Package("BMW_ISPI_ISTA-DATA_GLOBAL_4.60.0.istapackage", ("ISTA/SQLiteDBs/Global.sqlite", Text("g")));
        var paths = new CustomExportPaths
        {
            UseCustomPaths = true,
            DataPath = Path.Combine(_root, "data"),
            DataSwiPath = Path.Combine(_root, "swi"),
            SqliteDbsPath = Path.Combine(_root, "db", "SQLiteDBs"),
        };
        // The assertions below expect extracting the BLP package to remove these folders.
        Directory.CreateDirectory(Path.Combine(paths.DataPath, "package"));
        Directory.CreateDirectory(Path.Combine(paths.DataPath, "_rels"));

        foreach (var pkg in PackageExtractor.ScanPackages(Source))
            Assert.Equal(0, PackageExtractor.ExtractPackage(pkg, paths).Errors);

        Assert.True(File.Exists(Path.Combine(paths.DataPath, "a.txt")));
        Assert.False(Directory.Exists(Path.Combine(paths.DataPath, "package")));
        Assert.False(Directory.Exists(Path.Combine(paths.DataPath, "_rels")));
        Assert.True(File.Exists(Path.Combine(paths.DataSwiPath, "b.txt")));
        Assert.True(File.Exists(Path.Combine(paths.SqliteDbsPath, "Global.sqlite")));
    }

    // ── The start ──

    [Fact]
    public void StartExtractsAndMergesIntoGivenSqliteDbsPath()
    {
        Package("BMW_ISPI_ISTA-DATA_DELTA_de-DE_4.60.0.istapackage", ("ISTA/SQLiteDeltaDBs/Lang_de-DE_Delta.sqlite",
            Database("CREATE TABLE t (id INTEGER PRIMARY KEY, name TEXT); INSERT INTO t VALUES (1, 'new'), (2, 'added');")));
        Package("BMW_ISPI_ISTA-DATA_de-DE_4.60.0.istapackage", ("ISTA/SQLiteDBs/Lang_de-DE.sqlite",
            Database("CREATE TABLE t (id INTEGER PRIMARY KEY, name TEXT); INSERT INTO t VALUES (1, 'old');")));
        var dbs = Path.Combine(_root, "SQLiteDBs");

        Assert.Equal(0, Program.Main([Source, dbs]));
        Assert.Equal(["1|new", "2|added"], Rows(Path.Combine(dbs, "Lang_de-DE.sqlite"), "SELECT * FROM t ORDER BY id"));
    }

    // ── Helpers ──

    private void Package(string fileName, params (string Name, byte[] Data)[] entries)
    {
        Directory.CreateDirectory(Source);
        using var zip = ZipFile.Open(Path.Combine(Source, fileName), ZipArchiveMode.Create);
        foreach (var (name, data) in entries)
        {
            using var stream = zip.CreateEntry(name).Open();
            stream.Write(data);
        }
    }

    private static byte[] Text(string text) => Encoding.UTF8.GetBytes(text);

    private byte[] Database(string sql)
    {
        var path = Path.Combine(_root, Path.GetRandomFileName() + ".sqlite");
        // Pooling is off so the file is released on dispose; the file read and the final delete of
        // the temp folder depend on that.
        using (var conn = new SqliteConnection($"Data Source={path};Pooling=False"))
        {
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = sql;
            cmd.ExecuteNonQuery();
        }
        return File.ReadAllBytes(path);
    }

    private static List<string> Rows(string dbPath, string sql)
    {
        using var conn = new SqliteConnection($"Data Source={dbPath};Mode=ReadOnly;Pooling=False");
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        using var reader = cmd.ExecuteReader();
        var rows = new List<string>();
        while (reader.Read())
            rows.Add(string.Join("|", Enumerable.Range(0, reader.FieldCount).Select(reader.GetValue)));
        return rows;
    }

    /// <summary>Scans the source folder and points every package at a folder under the temp root.</summary>
    private List<ExtractablePackage> Scan(string target)
    {
        var packages = PackageExtractor.ScanPackages(Source);
        // The target is set after scanning, so nothing is written outside the temp root.
        packages.ForEach(p => p.TargetBase = Path.Combine(_root, target));
        return packages;
    }
}
