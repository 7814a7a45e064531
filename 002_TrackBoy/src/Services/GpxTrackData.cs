/*
 * Bundles one GPX track's points, break indices, name, description, recording time, optional RGB
 * color and waypoints into one immutable value.
 */
namespace TrackBoy.Services;

/// <summary>
/// Record equality compares the lists by reference, not by their contents.
/// </summary>
internal readonly record struct GpxTrackData(
    IReadOnlyList<(double Latitude, double Longitude, double? Elevation, DateTimeOffset? Time)> Points,
    IReadOnlyList<int> BreakIndices,
    string Name,
    string Description,
    DateTimeOffset? RecordedAt,
    (byte R, byte G, byte B)? Color,
    IReadOnlyList<(double Latitude, double Longitude, double? Elevation, string Name)> Waypoints);
