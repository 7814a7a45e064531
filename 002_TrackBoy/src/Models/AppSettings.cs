namespace TrackBoy.Models;

/// <summary>
/// アプリケーションの設定。
/// </summary>
internal sealed class AppSettings
{
    /// <summary>
    /// 最後に軌跡を読み込んだフォルダ。
    /// </summary>
    public string LastTrackFolder { get; set; }

    /// <summary>
    /// メインウィンドウの左端座標（復元用）。
    /// </summary>
    public double? WindowLeft { get; set; }

    /// <summary>
    /// メインウィンドウの上端座標（復元用）。
    /// </summary>
    public double? WindowTop { get; set; }

    /// <summary>
    /// メインウィンドウの幅。
    /// </summary>
    public double? WindowWidth { get; set; }

    /// <summary>
    /// メインウィンドウの高さ。
    /// </summary>
    public double? WindowHeight { get; set; }

    /// <summary>
    /// 地図の中心ワールド座標 X（復元用）。
    /// </summary>
    public double? MapCenterX { get; set; }

    /// <summary>
    /// 地図の中心ワールド座標 Y（復元用）。
    /// </summary>
    public double? MapCenterY { get; set; }

    /// <summary>
    /// 地図の解像度（ビューポート）（復元用）。
    /// </summary>
    public double? MapResolution { get; set; }

    /// <summary>
    /// 最後に読み込んだ軌跡ファイルのパス（復元用）。
    /// </summary>
    public string SelectedTrackFilePath { get; set; }

    /// <summary>
    /// 左側の軌跡一覧パネルの幅（復元用）。
    /// </summary>
    public double? TrackListWidth { get; set; }

    /// <summary>
    /// .gpx 拡張子を TrackBoy に関連付ける。
    /// 既定で True。
    /// </summary>
    public bool AssociateGpxExtension { get; set; } = true;

    /// <summary>
    /// 最後に使用した地図の種別（復元用）。
    /// </summary>
    public string SelectedBaseMap { get; set; }
}
