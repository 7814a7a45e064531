using System;

namespace TrackBoy.Services;

/// <summary>
/// Represents the calculated statistics of a track.
/// </summary>
/// <remarks>Some fields are only set if elevation data is present in the track</remarks>
internal readonly record struct TrackStatistics(
    double DistanceKm,
    double AscentM,
    double DescentM,
    double? MinElevationM,
    double? MaxElevationM,
    DateTimeOffset? StartTime,
    DateTimeOffset? StopTime,
    TimeSpan? MovingTime,
    TimeSpan? PauseTime,
    double? AverageMovingSpeedKmh
);
