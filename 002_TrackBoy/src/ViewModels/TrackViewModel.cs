using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using TrackBoy.Models;
using TrackBoy.Services;

namespace TrackBoy.ViewModels;

/// <summary>
/// One loaded track in the list and on the map, with its segments and waypoints.
/// </summary>
internal sealed partial class TrackViewModel : ObservableObject
{
    /// <summary>
    /// The zero-based load position, which picks the palette colour when the GPX names none.
    /// </summary>
    private readonly int index;

    private TrackStatistics? statistics;

    public TrackViewModel(Track track, int index)
    {
        Track = track;
        this.index = index;
        Segments = new ObservableCollection<TrackSegmentViewModel>(
            track.Notes.Segments.Select(segment => new TrackSegmentViewModel(this, segment)));
        Waypoints = track.Waypoints.Select((waypoint, i) => new WaypointViewModel(this, waypoint, i)).ToList();
    }

    public Track Track { get; }

    public string Name => Track.Name;

    [ObservableProperty]
    public partial bool IsVisible { get; set; } = true;

    public ObservableCollection<TrackSegmentViewModel> Segments { get; }

    public IReadOnlyList<WaypointViewModel> Waypoints { get; }

    /// <summary>
    /// The statistics of the track, calculated on first use.
    /// </summary>
    public TrackStatistics Statistics =>
        statistics ??= TrackStatisticsCalculator.Calculate(Track.Points, Track.WorldCoordinates, Track.BreakIndices);

    /// <summary>
    /// The note on the whole track; every edit is saved.
    /// </summary>
    public string NotesText
    {
        get => Track.Notes.Text;
        set
        {
            Track.Notes.Text = value;
            SaveNotes();
            OnPropertyChanged();
        }
    }

    public bool Matches(string searchText) =>
        TrackSearch.Matches(searchText, Track.Name, Track.Description, Track.Notes.Text);

    /// <summary>
    /// Adds a segment note from start to end (point indices, inclusive) and saves the notes.
    /// </summary>
    public TrackSegmentViewModel AddSegment(int start, int end)
    {
        var note = new TrackSegmentNote { StartIndex = start, EndIndex = end, OwnerTrack = Track };
        Track.Notes.Segments.Add(note);
        var segment = new TrackSegmentViewModel(this, note);
        Segments.Add(segment);
        SaveNotes();
        return segment;
    }

    public void RemoveSegment(TrackSegmentViewModel segment)
    {
        Track.Notes.Segments.Remove(segment.Segment);
        Segments.Remove(segment);
        SaveNotes();
    }

    /// <summary>
    /// Writes the notes of the track, its segments and its waypoints beside its file.
    /// </summary>
    public void SaveNotes() => TrackNotesStore.Save(Track.FilePath, Track.Notes);
}
