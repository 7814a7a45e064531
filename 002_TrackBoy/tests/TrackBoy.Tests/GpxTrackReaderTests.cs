/*
 * Writes small GPX files into fresh folders and checks what GpxTrackReader takes from them: name,
 * description, points, breaks, time, waypoints and colour.
 */
using TrackBoy.Services;

namespace TrackBoy.Tests;

public class GpxTrackReaderTests
{
    [Fact]
    public void ReadsSegmentsAsBreaksWaypointsAndFirstKnownTime()
    {
        string path = TestFiles.WriteGpx(TestFiles.NewFolder(), "t.gpx", """
            <metadata><name>Meta</name></metadata>
            <wpt lat="47.5" lon="8.5"><ele>410.5</ele><name>Hut</name></wpt>
            <trk><name>Tour</name><desc>Two days</desc>
              <trkseg><trkpt lat="47" lon="8"/><trkpt lat="47.1" lon="8.1"><ele>500</ele><time>2024-05-01T08:00:00Z</time></trkpt></trkseg>
              <trkseg><trkpt lat="47.2" lon="8.2"><time>2024-05-02T08:00:00Z</time></trkpt></trkseg>
            </trk>
            """);

        var data = GpxTrackReader.Read(path);

        Assert.Equal("Tour", data.Name);
        Assert.Equal("Two days", data.Description);
        Assert.Equal(3, data.Points.Count);
        // Two trkseg elements give three points, and the second segment starts at index 2, which
        // is listed as a break. The track's name is taken over the metadata name, and the recorded
        // time comes from the first point that has one, passing over the untimed first point.
        Assert.Equal([2], data.BreakIndices);
        Assert.Equal(new DateTimeOffset(2024, 5, 1, 8, 0, 0, TimeSpan.Zero), data.RecordedAt);
        Assert.Equal((47.5, 8.5, (double?)410.5, "Hut"), Assert.Single(data.Waypoints));
        Assert.Null(data.Color);
    }

    [Theory]
    [InlineData("<color>#FF8000</color>", 255, 128, 0)]
    [InlineData("<color>8000FF00</color>", 0, 255, 0)]
    [InlineData("<color>nonsense</color><DisplayColor>DarkBlue</DisplayColor>", 0, 0, 139)]
    public void ReadsHexArgbAndGarminColours(string extension, byte r, byte g, byte b)
    {
        string path = TestFiles.WriteGpx(TestFiles.NewFolder(), "t.gpx",
            $"""<trk><extensions>{extension}</extensions><trkseg><trkpt lat="47" lon="8"/></trkseg></trk>""");

        // An ARGB value drops its leading alpha byte, and an unparsable color falls back to the
        // DisplayColor name.
        Assert.Equal((r, g, b), GpxTrackReader.Read(path).Color);
    }
}
