/*
 * Loads a GPX file and flattens it into a GpxTrackData: every track point in document order with
 * the indexes where new segments begin, the first track's name, description and color, the first
 * point time found, and all waypoints. Elements are matched by local name only, so the XML
 * namespace of the file does not matter. A missing or unparseable elevation or time becomes null,
 * while a missing or malformed lat or lon attribute makes the parse throw.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace TrackBoy.Services;

internal static class GpxTrackReader
{
    public static GpxTrackData Read(string filePath)
    {
        var document = XDocument.Load(filePath);
        var points = new List<(double Latitude, double Longitude, double? Elevation, DateTimeOffset? Time)>();
        var segmentStartIndexes = new List<int>();
        // Each point's group is its nearest trkseg ancestor, or its trk when it has none; when a
        // point's group differs by reference from the previous point's, its index in points is
        // recorded as a segment start. The first point is never recorded, so index 0 is implied:
        // two trksegs of 3 and 2 points give segmentStartIndexes [3].
        XElement? previousSegment = null;

        foreach (var point in document.Descendants().Where(e => e.Name.LocalName == "trkpt"))
        {
            var segment = point.Ancestors().FirstOrDefault(a => a.Name.LocalName == "trkseg")
                          ?? point.Ancestors().FirstOrDefault(a => a.Name.LocalName == "trk");
            if (points.Count > 0 && !ReferenceEquals(segment, previousSegment))
                segmentStartIndexes.Add(points.Count);
            previousSegment = segment;

            points.Add((
                double.Parse(point.Attribute("lat")!.Value, CultureInfo.InvariantCulture),
                double.Parse(point.Attribute("lon")!.Value, CultureInfo.InvariantCulture),
                ParseElevation(point),
                ParseTime(point)));
        }

        // Name and description come from the first trk and fall back to metadata when the trk
        // child is missing or blank, since ChildValue turns whitespace-only text into null.
        var track = document.Descendants().FirstOrDefault(e => e.Name.LocalName == "trk");
        var metadata = document.Descendants().FirstOrDefault(e => e.Name.LocalName == "metadata");
        var name = ChildValue(track, "name") ?? ChildValue(metadata, "name");
        var description = ChildValue(track, "desc") ?? ChildValue(metadata, "desc");
        // Start time is the first time that any point has; null only when no point has one.
        var startTime = points.Select(p => p.Time).FirstOrDefault(time => time is not null);
        var trackColor = ReadColor(track);

        var waypoints = document.Descendants().Where(e => e.Name.LocalName == "wpt")
            .Select(wpt => (
                Latitude: double.Parse(wpt.Attribute("lat")!.Value, CultureInfo.InvariantCulture),
                Longitude: double.Parse(wpt.Attribute("lon")!.Value, CultureInfo.InvariantCulture),
                Elevation: ParseElevation(wpt),
                Name: ChildValue(wpt, "name")))
            .ToList();

        return new GpxTrackData(points, segmentStartIndexes, name, description, startTime, trackColor, waypoints);
    }

    /// <summary>
    /// Returns null when there is no ele child or its trimmed text is not a number.
    /// </summary>
    private static double? ParseElevation(XElement trackPoint)
    {
        var value = trackPoint.Elements().FirstOrDefault(e => e.Name.LocalName == "ele")?.Value.Trim();
        return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var elevation) ? elevation : null;
    }

    private static DateTimeOffset? ParseTime(XElement trackPoint)
    {
        var value = trackPoint.Elements().FirstOrDefault(e => e.Name.LocalName == "time")?.Value;
        // Returns null when there is no time child or its text does not parse.
        return DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var time) ? time : null;
    }

    private static string? ChildValue(XElement? parent, string localName)
    {
        var value = parent?.Elements().FirstOrDefault(e => e.Name.LocalName == localName)?.Value.Trim();
        return string.IsNullOrEmpty(value) ? null : value;
    }

    /// <summary>
    /// Searches anywhere under the track, first for a color element holding hex digits, then for a
    /// DisplayColor name; a color element that fails hex parsing falls through to the name lookup.
    /// </summary>
    private static (byte R, byte G, byte B)? ReadColor(XElement? track)
    {
        if (track is null) return null;
        var descendants = track.Descendants().ToList();

        var hex = descendants.FirstOrDefault(e => e.Name.LocalName == "color")?.Value.Trim();
        if (hex is not null && TryParseHexColor(hex, out var color)) return color;

        var name = descendants.FirstOrDefault(e => e.Name.LocalName == "DisplayColor")?.Value.Trim();
        return name is null ? null : GarminDisplayColor(name);
    }

    /// <summary>
    /// Accepts six hex digits, or eight whose first two are dropped as alpha, after any leading
    /// '#'; for example #FF1E90FF becomes 1E90FF and gives (30, 144, 255). Any other length or a
    /// non-hex pair returns false with color set to default.
    /// </summary>
    private static bool TryParseHexColor(string hex, out (byte R, byte G, byte B) color)
    {
        hex = hex.TrimStart('#');
        if (hex.Length == 8) hex = hex[2..]; // ARGB -> RGB
        if (hex.Length == 6 &&
            byte.TryParse(hex[..2], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var r) &&
            byte.TryParse(hex[2..4], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var g) &&
            byte.TryParse(hex[4..], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var b))
        {
            color = (r, g, b);
            return true;
        }
        color = default;
        return false;
    }

    /// <summary>
    /// Matches names case-sensitively against this fixed table; any other name yields null.
    /// </summary>
    private static (byte R, byte G, byte B)? GarminDisplayColor(string name) => name switch
    {
        "Black" => (0, 0, 0),
        "DarkRed" => (139, 0, 0),
        "DarkGreen" => (0, 100, 0),
        "DarkYellow" => (128, 128, 0),
        "DarkBlue" => (0, 0, 139),
        "DarkMagenta" => (139, 0, 139),
        "DarkCyan" => (0, 139, 139),
        "LightGray" => (211, 211, 211),
        "DarkGray" => (169, 169, 169),
        "Red" => (255, 0, 0),
        "Green" => (0, 255, 0),
        "Yellow" => (255, 255, 0),
        "Blue" => (0, 0, 255),
        "Magenta" => (255, 0, 255),
        "Cyan" => (0, 255, 255),
        "White" => (255, 255, 255),
        _ => null,
    };
}
