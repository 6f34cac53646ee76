using System;
using System.Collections.Generic;

namespace ISTAUpdater;

/// <summary>
/// Orders versions part by part as numbers, so "4.9.0" comes before "4.10.0"; versions that do
/// not parse, such as "", are compared as text.
/// </summary>
public sealed class VersionComparer : IComparer<string>
{
    public int Compare(string? x, string? y) =>
        Version.TryParse(x, out var a) && Version.TryParse(y, out var b)
            ? a.CompareTo(b)
            : string.Compare(x, y, StringComparison.Ordinal);
}
