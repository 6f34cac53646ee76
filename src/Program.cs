using System;
using System.Linq;

namespace ISTAUpdater;

/// <summary>
/// The command line start: scans a folder of packages and extracts every one in the scanned
/// order, to custom export paths when any path follows the source folder.
/// </summary>
public static class Program
{
    public static int Main(string[] args)
    {
        if (args.Length == 0)
        {
            Console.Error.WriteLine("Usage: ISTAUpdater <sourceFolder> [<sqliteDbsPath> [<dataPath> [<dataSwiPath>]]]");
            return 1;
        }

        var progress = new ConsoleProgress();
        var packages = PackageExtractor.ScanPackages(args[0], progress);
        if (packages.Count == 0)
        {
            Console.Error.WriteLine("No packages found in " + args[0]);
            return 1;
        }

        // A path not given stays "", which leaves that package type at its default target.
        var customPaths = args.Length > 1 ? new CustomExportPaths
        {
            UseCustomPaths = true,
            SqliteDbsPath = args[1],
            DataPath = args.ElementAtOrDefault(2) ?? "",
            DataSwiPath = args.ElementAtOrDefault(3) ?? "",
        } : null;

        var failed = false;
        foreach (var pkg in packages)
        {
            var result = PackageExtractor.ExtractPackage(pkg, customPaths, progress);
            result.Messages.ForEach(Console.WriteLine);
            failed |= result.Errors > 0;
        }
        return failed ? 1 : 0;
    }

    // ── Progress ──

    /// <summary>Writes each line at once; Progress&lt;T&gt; posts to the thread pool, so lines could come out late or out of order.</summary>
    private sealed class ConsoleProgress : IProgress<string>
    {
        public void Report(string value) => Console.WriteLine(value);
    }
}
