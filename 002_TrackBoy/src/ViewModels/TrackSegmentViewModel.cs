using CommunityToolkit.Mvvm.ComponentModel;
using TrackBoy.Models;

namespace TrackBoy.ViewModels;

/// <summary>
/// A noted stretch of a track, from StartIndex to EndIndex inclusive.
/// </summary>
internal sealed partial class TrackSegmentViewModel(TrackViewModel owner, TrackSegmentNote segment) : ObservableObject
{
    public TrackViewModel Owner { get; } = owner;

    public TrackSegmentNote Segment { get; } = segment;

    public int StartIndex => Segment.StartIndex;

    public int EndIndex => Segment.EndIndex;

    public bool IsPoint => StartIndex == EndIndex;

    /// <summary>
    /// The note on the segment; every edit is saved.
    /// </summary>
    public string NoteText
    {
        get => Segment.Text;
        set
        {
            Segment.Text = value;
            Owner.SaveNotes();
            OnPropertyChanged();
            OnPropertyChanged(nameof(Header));
        }
    }

    /// <summary>
    /// The menu text: the note's text, or the point range when the note has none.
    /// </summary>
    public string Header => string.IsNullOrWhiteSpace(Segment.Text)
        ? $"Points {StartIndex}–{EndIndex}"
        : Segment.Text;
}
