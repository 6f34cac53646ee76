using System;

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
