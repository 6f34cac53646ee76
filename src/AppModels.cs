using System;
using System.Collections.Generic;

namespace ISTAUpdater;

/// <summary>A discovered ISTA package zip in the source folder.</summary>
public sealed class PackageInfo
{
    public string Name { get; set; } = "";
    public string Version { get; set; } = "";
    public string FileName { get; set; } = "";
    public string FullPath { get; set; } = "";
    public long FileSize { get; set; }
    /// <summary>
    /// Defaults to "ISTA" when not set.
    /// </summary>
    public string System { get; set; } = "ISTA";
}

/// <summary>Detected versions of existing ISTA components.</summary>
public sealed class DetectedVersions
{
    /// <summary>
    /// Empty string means the version was not detected.
    /// </summary>
    public string IstaVersion { get; set; } = "";
    public string LauncherVersion { get; set; } = "";
    public string IspiAdminVersion { get; set; } = "";
}

/// <summary>A classified .istapackage in the source folder, ready to be extracted.</summary>
public sealed class ExtractablePackage
{
    public string FileName { get; set; } = "";
    public string FilePath { get; set; } = "";
    public long FileSize { get; set; }
    public string TypeCode { get; set; } = "";
    public string TypeDisplay { get; set; } = "";
    public string Version { get; set; } = "";
    public string Language { get; set; } = "";
    public string TargetBase { get; set; } = "";
    /// <summary>
    /// Null means there is no prefix to strip.
    /// </summary>
    public string? StripPrefix { get; set; }
    /// <summary>
    /// -1 means the package could not be read.
    /// </summary>
    public int EntryCount { get; set; }
}

/// <summary>The outcome of extracting one package.</summary>
public sealed class ExtractResult
{
    public string PackageName { get; set; } = "";
    public string PackageTypeCode { get; set; } = "";
    public string PackageVersion { get; set; } = "";
    public string PackageLanguage { get; set; } = "";
    public int FilesExtracted { get; set; }
    public int FilesSkipped { get; set; }
    public int Errors { get; set; }
    public List<string> Messages { get; set; } = [];
}

/// <summary>Export folders that replace the default targets when UseCustomPaths is set.</summary>
public sealed class CustomExportPaths
{
    public bool UseCustomPaths { get; set; }
    public string DataPath { get; set; } = "";
    public string DataSwiPath { get; set; } = "";
    public string SqliteDbsPath { get; set; } = "";
}
