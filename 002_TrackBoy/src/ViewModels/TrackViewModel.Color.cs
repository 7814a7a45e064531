using System.Windows.Media;
using TrackBoy.Services;

namespace TrackBoy.ViewModels;

internal sealed partial class TrackViewModel
{
    /// <summary>
    /// The colour from the GPX file, else the palette colour of the track's load position.
    /// </summary>
    public Color Color
    {
        get
        {
            var (r, g, b) = Track.Color ?? TrackPalette.ForIndex(index);
            return Color.FromRgb(r, g, b);
        }
    }
}
