/*
 * Turns a folder of GPX files into tracks. Each file is read on the thread pool, and its points
 * and waypoints are projected to spherical Mercator map coordinates. Its sidecar notes are then
 * attached. The tasks are awaited in sorted order, so the output order never depends on which read
 * finishes first.
 */
using Sofa.Util;
using TrackBoy.Models;

namespace TrackBoy.Services;

internal sealed class TrackFolderLoader
{
    // Parse GPX files in parallel; yield results in file-name order.
    // A file that cannot be read yields a result carrying only its file name; a file without points is skipped.
    public async IAsyncEnumerable<TrackLoadResult> LoadAsync(string folderPath, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // Sorting by full path with the default string comparison fixes the yield order. ToList
        // materialises the list before any task starts.
        var candidates = System.IO.Directory.EnumerateFiles(folderPath, "*.gpx")
            .OrderBy(f => f)
            .ToList();

        // All tasks start here, before the first await, so the reads overlap. The token can only
        // cancel tasks that have not begun; a LoadTrack that is already running is not
        // interrupted.
        var tasks = candidates
            .Select(file => Task.Run(() => LoadTrack(file), cancellationToken))
            .ToArray();

        foreach (var task in tasks)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A null result (a file with no points) is dropped. Because tasks are awaited in array
            // order, a slow early file holds back later files that have already finished.
            if (await task is { } result)
                yield return result;
        }
    }

    private static TrackLoadResult? LoadTrack(string file)
    {
        GpxTrackData gpxData;
        try
        {
            gpxData = GpxTrackReader.Read(file);
        }
        catch (Exception)
        {
            return new TrackLoadResult(null, System.IO.Path.GetFileName(file));
        }

        if (gpxData.Points.Count == 0)
            return null;

        var worldCoordinates = gpxData.Points
            .Select(p => Mapsui.Projections.SphericalMercator.FromLonLat(p.Longitude, p.Latitude))
            .ToArray();

        var waypoints = gpxData.Waypoints.Select(w => new Waypoint
        {
            Lat = w.Latitude,
            Lon = w.Longitude,
            Ele = w.Elevation,
            Name = w.Name,
            WorldCoordinate = Mapsui.Projections.SphericalMercator.FromLonLat(w.Longitude, w.Latitude)
        }).ToArray();

        var notes = TrackNotesStore.Load(file);

        var track = new Track
        {
            Name = gpxData.Name ?? System.IO.Path.GetFileNameWithoutExtension(file),
            Description = gpxData.Description,
            RecordedAt = gpxData.RecordedAt,
            FilePath = file,
            Points = gpxData.Points,
            WorldCoordinates = worldCoordinates,
            BreakIndices = gpxData.BreakIndices,
            Notes = notes,
            Color = gpxData.Color,
            Waypoints = waypoints
        };

        // Owner back-references are set only now because the notes had to be loaded before the
        // Track existed. This lets each segment and waypoint note reach its track.
        foreach (var segment in notes.Segments)
            segment.OwnerTrack = track;
        foreach (var waypointNote in notes.Waypoints)
            waypointNote.OwnerTrack = track;

        return new TrackLoadResult(track, null);
    }
}
