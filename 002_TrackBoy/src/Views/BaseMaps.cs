using BruTile;
using BruTile.Predefined;
using BruTile.Web;
using Mapsui.Layers;
using Mapsui.Tiling;
using Mapsui.Tiling.Layers;

namespace TrackBoy.Views;

/// <summary>
/// Creates the base map layers that the map can show under the tracks.
/// </summary>
internal static class BaseMaps
{
    const string SwisstopoUrl =
        "https://wmts.geo.admin.ch/1.0.0/ch.swisstopo.pixelkarte-farbe/default/current/3857/{z}/{x}/{y}.jpeg";

    public static ILayer CreateOpenStreetMap() => OpenStreetMap.CreateTileLayer();

    /// <summary>
    /// swisstopo's colour map as Web Mercator XYZ tiles.
    /// </summary>
    public static ILayer CreateSwisstopo() => new TileLayer(
        new HttpTileSource(new GlobalSphericalMercator(), SwisstopoUrl, name: "swisstopo",
            attribution: new Attribution("© swisstopo")))
    {
        Name = "swisstopo",
    };
}
