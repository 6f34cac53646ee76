using System.Text.RegularExpressions;

namespace ISTAUpdater;

/// <summary>Reads what a package's file name tells about it.</summary>
public static class PackageScanner
{
    /// <summary>
    /// Digits joined by dots, e.g. "4.60.0" in "BMW_ISPI_ISTA-DATA_de-DE_4.60.0.istapackage".
    /// </summary>
    private static readonly Regex VersionRegex = new(@"\d+(?:\.\d+)+", RegexOptions.Compiled);

    /// <summary>The version in a package's file name; "" when the name has none.</summary>
    public static string ExtractVersion(string fileName) => VersionRegex.Match(fileName).Value;
}
