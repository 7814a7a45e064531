using CommunityToolkit.Mvvm.ComponentModel;
using TrackBoy.Models;

namespace TrackBoy.ViewModels;

/// <summary>
/// A waypoint of a track.
/// </summary>
internal sealed partial class WaypointViewModel(TrackViewModel owner, Waypoint waypoint) : ObservableObject
{
    public TrackViewModel Owner { get; } = owner;

    public Waypoint Waypoint { get; } = waypoint;

    /// <summary>
    /// The waypoint's name, or its coordinates when it has none.
    /// </summary>
    public string Header => string.IsNullOrWhiteSpace(Waypoint.Name)
        ? $"{Waypoint.Lat:F5}, {Waypoint.Lon:F5}"
        : Waypoint.Name;
}
