using System.Text.Json.Serialization;

namespace TrackBoy.Models;

/// <summary>
/// 軌跡。.gpx ファイルの 1 つ分に相当する。
/// </summary>
internal sealed class Track
{
    /// <summary>
    /// 軌跡の名前。
    /// </summary>
    public required string Name { get; init; }

    /// <summary>
    /// 軌跡の説明。
    /// </summary>
    public string Description { get; init; }

    /// <summary>
    /// 軌跡の測定日時。無い場合は null。
    /// </summary>
    public DateTimeOffset? RecordedAt { get; init; }

    /// <summary>
    /// .gpx ファイルのパス。
    /// </summary>
    public required string FilePath { get; init; }

    /// <summary>
    /// 軌跡の座標列（緯度、経度、高度、時刻）。
    /// </summary>
    public required IReadOnlyList<(double Latitude, double Longitude, double? Elevation, DateTimeOffset? Time)> Points { get; init; }

    /// <summary>
    /// 軌跡のワールド座標列 (EPSG:3857)。
    /// </summary>
    public required IReadOnlyList<(double X, double Y)> WorldCoordinates { get; init; }

    /// <summary>
    /// <see cref="Points"/> 上で、トラック区切りにあたる点索引列（昇順）。
    /// 区切りを跨ぐ点同士は接続しない。
    /// </summary>
    public required IReadOnlyList<int> BreakIndices { get; init; }

    /// <summary>
    /// この軌跡に属する POI（ウェイポイント）の一覧。
    /// </summary>
    public required IReadOnlyList<Waypoint> Waypoints { get; init; }

    /// <summary>
    /// トラック表示色。指定なしの場合は null。
    /// </summary>
    public (byte R, byte G, byte B)? Color { get; init; }

    /// <summary>
    /// この軌跡に対するユーザーのメモ。
    /// </summary>
    public TrackNotes Notes { get; set; } = new TrackNotes();
}

/// <summary>
/// 軌跡の一部区間に対するユーザーのメモ。
/// トラックポイントの索引で開始位置・終了位置を表現する。
/// </summary>
internal sealed class TrackSegmentNote
{
    /// <summary>
    /// 該当区間の開始ポイント索引（<see cref="Track.Points"/> での索引）。
    /// </summary>
    public int StartIndex { get; set; }

    /// <summary>
    /// 該当区間の終了ポイント索引（<see cref="Track.Points"/> での索引）。
    /// </summary>
    public int EndIndex { get; set; }

    /// <summary>
    /// メモの本文。
    /// </summary>
    public string Text { get; set; } = "";

    /// <summary>
    /// 所属の軌跡。JSON への書き出し時は無視する。
    /// </summary>
    [JsonIgnore]
    public Track OwnerTrack { get; set; }
}

/// <summary>
/// 軌跡に属する POI（ウェイポイント）に対するユーザーのメモ。
/// ウェイポイントの索引で対象 POI を表現する。
/// </summary>
internal sealed class WaypointNote
{
    /// <summary>
    /// 対象ウェイポイントの索引（<see cref="Track.Waypoints"/> での索引）。
    /// </summary>
    public int WaypointIndex { get; set; }

    /// <summary>
    /// メモの本文。
    /// </summary>
    public string Text { get; set; } = "";

    /// <summary>
    /// 所属の軌跡。JSON への書き出し時は無視する。
    /// </summary>
    [JsonIgnore]
    public Track OwnerTrack { get; set; }
}

/// <summary>
/// 軌跡に対するユーザーのメモの本体。
/// </summary>
internal sealed class TrackNotes
{
    /// <summary>
    /// 軌跡全体に対するメモ。
    /// </summary>
    public string Text { get; set; } = "";

    /// <summary>
    /// 一部区間に対するメモの一覧。
    /// </summary>
    public List<TrackSegmentNote> Segments { get; set; } = new List<TrackSegmentNote>();

    /// <summary>
    /// POI（ウェイポイント）に対するメモの一覧。
    /// </summary>
    public List<WaypointNote> Waypoints { get; set; } = new List<WaypointNote>();
}
