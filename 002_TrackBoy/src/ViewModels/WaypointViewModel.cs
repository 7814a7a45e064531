using CommunityToolkit.Mvvm.ComponentModel;
using TrackBoy.Models;

namespace TrackBoy.ViewModels;

/// <summary>
/// A waypoint of a track, at index in its Waypoints.
/// </summary>
internal sealed partial class WaypointViewModel(TrackViewModel owner, Waypoint waypoint, int index) : ObservableObject
{
    public TrackViewModel Owner { get; } = owner;

    public Waypoint Waypoint { get; } = waypoint;

    /// <summary>
    /// The waypoint's name, or its coordinates when it has none.
    /// </summary>
    public string Header => string.IsNullOrWhiteSpace(Waypoint.Name)
        ? $"{Waypoint.Lat:F5}, {Waypoint.Lon:F5}"
        : Waypoint.Name;

    /// <summary>
    /// The note on the waypoint, found by its index; the note is made on the first edit, and every
    /// edit is saved.
    /// </summary>
    public string NoteText
    {
        get => FindNote()?.Text ?? "";
        set
        {
            var note = FindNote();
            if (note is null)
            {
                note = new WaypointNote { WaypointIndex = index, OwnerTrack = Owner.Track };
                Owner.Track.Notes.Waypoints.Add(note);
            }
            note.Text = value;
            Owner.SaveNotes();
            OnPropertyChanged();
        }
    }

    private WaypointNote? FindNote() => Owner.Track.Notes.Waypoints.FirstOrDefault(note => note.WaypointIndex == index);
}
