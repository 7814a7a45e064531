namespace TrackBoy.Models;

/// <summary>
/// POI（Point of Interest。.gpx の &lt;wpt&gt; に相当）。
/// </summary>
internal sealed class Waypoint
{
    /// <summary>
    /// 緯度。
    /// </summary>
    public required double Lat { get; init; }

    /// <summary>
    /// 経度。
    /// </summary>
    public required double Lon { get; init; }

    /// <summary>
    /// 標高。
    /// </summary>
    public double? Ele { get; init; }

    /// <summary>
    /// 名称。
    /// </summary>
    public string Name { get; init; }

    /// <summary>
    /// ワールド座標 (EPSG:3857)。
    /// </summary>
    public required (double X, double Y) WorldCoordinate { get; init; }
}
