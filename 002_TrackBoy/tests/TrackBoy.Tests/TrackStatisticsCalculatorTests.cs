using Mapsui.Projections;
using TrackBoy.Services;

namespace TrackBoy.Tests;

public class TrackStatisticsCalculatorTests
{
    private static readonly DateTimeOffset Start = new(2024, 5, 1, 8, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Projects each point with spherical Mercator to give the calculator its world coordinates.
    /// </summary>
    private static TrackStatistics Calculate(
        IReadOnlyList<(double Latitude, double Longitude, double? Elevation, DateTimeOffset? Time)> points,
        params int[] breaks) =>
        TrackStatisticsCalculator.Calculate(
            points,
            points.Select(p => SphericalMercator.FromLonLat(p.Longitude, p.Latitude)).ToList(),
            breaks);

    [Fact]
    public void DistanceDoesNotCrossABreak()
    {
        // Two pieces of about 111 m each, 11 km apart.
        var points = new List<(double, double, double?, DateTimeOffset?)>
        {
            (47.000, 8, null, null), (47.001, 8, null, null),
            (47.100, 8, null, null), (47.101, 8, null, null),
        };

        // With the break at 2 the two pieces make about 0.222 km. Without it, the step of 0.099
        // degrees adds about 11 km.
        Assert.Equal(0.222, Calculate(points, 2).DistanceKm, 2);
        Assert.Equal(11.23, Calculate(points).DistanceKm, 2);
    }

    [Fact]
    public void AscentCountsAClimbButNotWobblesBelowTheDeadband()
    {
        // Twenty points wobbling by 0.6 m, then a steady climb of 50 m in ten steps.
        var elevations = Enumerable.Range(0, 20).Select(i => i % 2 == 0 ? 100.0 : 100.6)
            .Concat(Enumerable.Range(1, 10).Select(i => 100.0 + 5 * i)).ToList();
        var points = elevations
            .Select((e, i) => (47 + i * 0.0005, 8.0, (double?)e, (DateTimeOffset?)null)).ToList();

        var statistics = Calculate(points);

        // The 0.6 m wobbles count as nothing, so only the climb adds ascent, and no wobble adds
        // descent.
        Assert.InRange(statistics.AscentM, 45, 50.6);
        Assert.Equal(0, statistics.DescentM);
        Assert.Equal((100, 150), (statistics.MinElevationM, statistics.MaxElevationM));
    }

    [Fact]
    public void TimeSplitsIntoMovingAndStopped()
    {
        // Every 10 s: three moves of about 55 m, two stops in place, a 10-minute gap, one move.
        double[] latitudes = [47, 47.0005, 47.001, 47.0015, 47.0015, 47.0015, 47.0015, 47.002];
        double[] seconds = [0, 10, 20, 30, 40, 50, 650, 660];
        var points = latitudes
            .Select((lat, i) => (lat, 8.0, (double?)null, (DateTimeOffset?)Start.AddSeconds(seconds[i]))).ToList();

        var statistics = Calculate(points);

        // The three moves (30 s) and the last move (10 s) are moving time. The two 10 s stops and
        // the 600 s gap make 620 s of pause.
        Assert.Equal(TimeSpan.FromSeconds(40), statistics.MovingTime);
        Assert.Equal(TimeSpan.FromSeconds(620), statistics.PauseTime);
        Assert.Equal(Start, statistics.StartTime);
        Assert.Equal(Start.AddSeconds(660), statistics.StopTime);
    }
}
