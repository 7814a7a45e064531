using TrackBoy.Services;

namespace TrackBoy.Tests;

public class MapGeometryTests
{
    [Fact]
    public void DistanceToPolylineSkipsTheStepAcrossABreak()
    {
        (double X, double Y)[] coordinates = [(0, 0), (10, 0), (10, 10), (20, 10)];

        // Without breaks, (10, 5) lies on the step from (10, 0) to (10, 10).
        Assert.Equal(0, MapGeometry.DistanceToPolyline(coordinates, 10, 5), 6);
        // With a break at 2 that step is skipped. The nearest point is then 5 away.
        Assert.Equal(5, MapGeometry.DistanceToPolyline(coordinates, [2], 10, 5), 6);
    }

    [Fact]
    public void SplitAtBreaksStartsANewListAtEachBreak()
    {
        int[] items = Enumerable.Range(0, 10).ToArray();

        // A break at 0 and a repeated 7 add no empty pieces.
        var pieces = MapGeometry.SplitAtBreaks(items, [0, 3, 7, 7]);

        Assert.Equal([[0, 1, 2], [3, 4, 5, 6], [7, 8, 9]], pieces);
    }

    [Fact]
    public void SimplifyDropsPointsWithinToleranceAndKeepsEnds()
    {
        (double X, double Y)[] coordinates = [(0, 0), (5, 0.5), (10, 0), (15, 8), (20, 0)];

        // (5, 0.5) lies 0.5 from the line from (0, 0) to (10, 0), which is within the tolerance of
        // 1.
        Assert.Equal([(0, 0), (10, 0), (15, 8), (20, 0)], MapGeometry.Simplify(coordinates, 1));
        // A tolerance of 0 returns the same array, not a copy.
        Assert.Same(coordinates, MapGeometry.Simplify(coordinates, 0));
    }
}
