using Mapsui.Nts;
using Mapsui.Styles;
using Color = Mapsui.Styles.Color;

namespace TrackBoy.Views;

internal sealed partial class MapPresenter
{
    /// <summary>
    /// Segment point and waypoint marker: a dot in the given colour over a white halo
    /// <see cref="DotMarkerHaloScaleFactor"/> times its size, both faded by alphaFactor.
    /// </summary>
    static GeometryFeature CreateDotMarkerFeature((double X, double Y) coordinate, Color color, double scale, double alphaFactor)
    {
        return new GeometryFeature(new NetTopologySuite.Geometries.Point(coordinate.X, coordinate.Y))
        {
            Styles =
            [
                new SymbolStyle
                {
                    SymbolType = SymbolType.Ellipse,
                    Fill = new Brush(MarkerHaloColor),
                    SymbolScale = scale * DotMarkerHaloScaleFactor,
                    Opacity = (float)alphaFactor,
                },
                new SymbolStyle
                {
                    SymbolType = SymbolType.Ellipse,
                    Fill = new Brush(color),
                    SymbolScale = scale,
                    Opacity = (float)alphaFactor,
                },
            ],
        };
    }
}
