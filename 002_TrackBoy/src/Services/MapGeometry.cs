/*
 * Holds the 2D geometry helpers for a track made of planar (X, Y) points: nearest-point lookup,
 * point-to-polyline distance and Ramer–Douglas–Peucker simplification. Break indices mark where a
 * new part of a track starts, so no line is drawn or measured from the point before a break to the
 * point at it. The break-aware methods cut the list into those parts and hand each part to the
 * plain version. When simplifying per part, the indices are shifted back so they still refer to
 * the full list. Distances come from one clamped projection onto a segment, which the simplifier
 * reuses to measure how far points stray.
 */
namespace TrackBoy.Services;

internal static class MapGeometry
{
    /// <summary>
    /// Compares squared distances, which rank the same as true distances and need no square root. A
    /// tie keeps the earlier index. An empty list returns 0, so callers must check for points
    /// first.
    /// </summary>
    public static int FindNearestPointIndex(
        IReadOnlyList<(double X, double Y)> coordinates,
        double x,
        double y)
    {
        int nearestIndex = 0;
        double nearestDistance = double.MaxValue;

        for (int i = 0; i < coordinates.Count; i++)
        {
            double dx = coordinates[i].X - x;
            double dy = coordinates[i].Y - y;
            double distance = dx * dx + dy * dy;

            if (distance < nearestDistance)
            {
                nearestDistance = distance;
                nearestIndex = i;
            }
        }

        return nearestIndex;
    }

    public static double DistanceToPolyline(
        IReadOnlyList<(double X, double Y)> coordinates,
        double x,
        double y)
    {
        return DistanceToPolyline(coordinates,
            Array.Empty<int>(),
            x, y);
    }

    /// <summary>
    /// An index b in breakIndices skips the segment from b-1 to b, so the parts on each side never
    /// join. With no points the result is double.MaxValue, and with one point it is the plain
    /// distance to that point.
    /// </summary>
    public static double DistanceToPolyline(
        IReadOnlyList<(double X, double Y)> coordinates,
        IReadOnlyList<int> breakIndices,
        double x,
        double y)
    {
        if (coordinates.Count == 0)
            return double.MaxValue;

        if (coordinates.Count == 1)
            return Distance(coordinates[0].X, coordinates[0].Y, x, y);

        double result = double.MaxValue;

        for (int i = 0; i < coordinates.Count - 1; i++)
        {
            if (breakIndices.Contains(i + 1))
                continue;

            double d = DistanceToLineSegment(
                coordinates[i],
                coordinates[i + 1],
                x,
                y);

            if (d < result)
                result = d;
        }

        return result;
    }

    /// <summary>
    /// Expects ascending break indices. For 10 items and breaks [3, 7] the parts are items 0–2, 3–6
    /// and 7–9. A break at 0 or a repeated break adds no empty part.
    /// </summary>
    public static IReadOnlyList<IReadOnlyList<T>> SplitAtBreaks<T>(
        IReadOnlyList<T> items,
        IReadOnlyList<int> breakIndices)
    {
        if (breakIndices.Count == 0)
            return [items];

        List<IReadOnlyList<T>> segments = [];
        int start = 0;

        foreach (int breakIndex in breakIndices)
        {
            if (breakIndex > start)
                segments.Add(items.Skip(start).Take(breakIndex - start).ToList());

            start = breakIndex;
        }

        segments.Add(items.Skip(start).Take(items.Count - start).ToList());
        return segments;
    }

    /// <summary>
    /// A tolerance of zero or less, or fewer than three points, hands back the same list unchanged.
    /// </summary>
    public static IReadOnlyList<(double X, double Y)> Simplify(
        IReadOnlyList<(double X, double Y)> coordinates,
        double tolerance)
    {
        if (tolerance <= 0 || coordinates.Count < 3)
            return coordinates;

        return SimplifyIndices(coordinates, tolerance)
            .Select(i => coordinates[i])
            .ToList();
    }

    public static IReadOnlyList<int> SimplifyIndices(
        IReadOnlyList<(double X, double Y)> coordinates,
        double tolerance)
    {
        if (tolerance <= 0 || coordinates.Count < 3)
            return Enumerable.Range(0, coordinates.Count).ToList();

        // The endpoints are always kept. SimplifySection only ever marks points between them.
        bool[] keep = new bool[coordinates.Count];
        keep[0] = true;
        keep[^1] = true;

        SimplifySection(coordinates, 0, coordinates.Count - 1, tolerance, keep);

        List<int> result = new(coordinates.Count);
        for (int i = 0; i < coordinates.Count; i++)
        {
            if (keep[i])
                result.Add(i);
        }

        return result;
    }

    /// <summary>
    /// Each part between breaks is simplified on its own, so the first and last point of every part
    /// survive. Points at 0–4 and 5–9 with break [5] might give [0, 4] and [5, 9] after shifting.
    /// </summary>
    public static IReadOnlyList<int> SimplifyIndicesWithBreaks(
        IReadOnlyList<(double X, double Y)> coordinates,
        IReadOnlyList<int> breakIndices,
        double tolerance)
    {
        if (breakIndices.Count <= 0)
            return SimplifyIndices(coordinates, tolerance);

        List<int> result = [];
        int start = 0;

        foreach (int end in breakIndices.Append(coordinates.Count))
        {
            if (end > start)
            {
                IReadOnlyList<int> segmentIndices = SimplifyIndices(
                    coordinates
                        .Skip(start)
                        .Take(end - start)
                        .ToList(),
                    tolerance);

                // SimplifyIndices numbers points from 0 within its slice, so adding start maps
                // them back to full-list indices.
                result.AddRange(segmentIndices.Select(i => i + start));
            }

            start = end;
        }

        return result;
    }

    /// <summary>
    /// Finds the point farthest from the segment first–last. If it lies farther than tolerance it
    /// is kept and both halves are handled the same way. For (0,0), (1,0.5), (2,0) the middle point
    /// is 0.5 away, so it is kept at tolerance 0.3 and dropped at tolerance 1.
    /// </summary>
    private static void SimplifySection(
        IReadOnlyList<(double X, double Y)> coordinates,
        int first,
        int last,
        double tolerance,
        bool[] keep)
    {
        if (last <= first + 1)
            return;

        double maxDistance = 0;
        int maxIndex = -1;

        for (int i = first + 1; i < last; i++)
        {
            double distance = DistanceToLineSegment(
                coordinates[first],
                coordinates[last],
                coordinates[i].X,
                coordinates[i].Y);

            if (distance > maxDistance)
            {
                maxDistance = distance;
                maxIndex = i;
            }
        }

        // maxIndex stays -1 only when every distance is 0, and that returns here because tolerance
        // is positive.
        if (maxDistance <= tolerance)
            return;

        keep[maxIndex] = true;
        SimplifySection(coordinates, first, maxIndex, tolerance, keep);
        SimplifySection(coordinates, maxIndex, last, tolerance, keep);
    }

    public static double DistanceToPoint((double X, double Y) point, double x, double y)
    {
        return Distance(point.X, point.Y, x, y);
    }

    /// <summary>
    /// Measures against the track points from StartIndex to EndIndex inclusive. A segment without
    /// an owner track, or an empty slice, gives double.MaxValue.
    /// </summary>
    public static double DistanceToTrackSegment(TrackBoy.Models.TrackSegmentNote segment, double x, double y)
    {
        var track = segment.OwnerTrack;
        if (track is null)
            return double.MaxValue;

        var coords = track.WorldCoordinates
            .Skip(segment.StartIndex)
            .Take(segment.EndIndex - segment.StartIndex + 1)
            .ToList();

        return DistanceToPolyline(coords, x, y);
    }

    private static double DistanceToLineSegment(
        (double X, double Y) a,
        (double X, double Y) b,
        double px,
        double py)
    {
        double dx = b.X - a.X;
        double dy = b.Y - a.Y;
        double lenSq = dx * dx + dy * dy;

        if (lenSq == 0)
            return Distance(a.X, a.Y, px, py);

        // t is where the projection of the point lands along a→b, with 0 at a and 1 at b. Clamping
        // turns the distance to a line into the distance to a segment. For a=(0,0), b=(4,0),
        // p=(6,3): t=24/16=1.5, clamped to 1, so the result is the distance from (4,0), √13≈3.61.
        double t = ((px - a.X) * dx + (py - a.Y) * dy) / lenSq;

        t = Math.Clamp(t, 0, 1);

        double projX = a.X + t * dx;
        double projY = a.Y + t * dy;

        return Distance(projX, projY, px, py);
    }

    private static double Distance(double x1, double y1, double x2, double y2)
    {
        double dx = x2 - x1;
        double dy = y2 - y1;
        return Math.Sqrt(dx * dx + dy * dy);
    }
}
