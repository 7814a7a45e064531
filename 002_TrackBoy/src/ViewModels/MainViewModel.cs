/*
 * Holds the state behind the main window: the loaded tracks and their search-filtered view, the
 * current track, segment and waypoint selection, base map choice, track transparency and a place
 * search on the map. LoadTrackFolderAsync streams tracks from TrackFolderLoader into both track
 * collections, and it selects the track whose file path is pending. Each new load or map search
 * cancels the previous one through its own CancellationTokenSource, so only the newest one changes
 * the collections. The view is reached only through events and the SegmentPickEscapeRequested
 * delegate. The change handlers keep the selection consistent: a new track clears the segment and
 * waypoint, and the segment and waypoint exclude each other.
 */
using System.Collections.ObjectModel;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TrackBoy.Models;
using TrackBoy.Services;

namespace TrackBoy.ViewModels;

internal sealed partial class MainViewModel : ObservableObject
{
    private readonly TrackFolderLoader trackFolderLoader = new();
    /// <summary>
    /// Source of the latest folder load; a new load cancels it so an older stream stops adding
    /// tracks.
    /// </summary>
    private CancellationTokenSource? loadCancellation;
    /// <summary>
    /// Source of the latest map search; typing, jumping and closing the results each cancel it.
    /// </summary>
    private CancellationTokenSource? mapSearchCancellation;
    /// <summary>
    /// Path of the track to select once it arrives during a load; cleared when it is matched.
    /// </summary>
    private string? pendingSelectedTrackFilePath;
    /// <summary>
    /// Set only while ChooseMapSearchResult writes MapSearchText, so that write does not start a
    /// new search.
    /// </summary>
    private bool isApplyingMapSearchSelection;

    /// <summary>
    /// All loaded tracks, in the order the loader returns them.
    /// </summary>
    public ObservableCollection<TrackViewModel> Tracks { get; } = new();
    /// <summary>
    /// The tracks matching SearchText, kept in the same relative order as Tracks.
    /// </summary>
    public ObservableCollection<TrackViewModel> VisibleTracks { get; } = new();

    /// <summary>
    /// The four commands listed below can run only with a track selected, so each change
    /// re-evaluates them.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(BeginSegmentPickCommand))]
    [NotifyCanExecuteChangedFor(nameof(ToggleSelectedTrackVisibilityCommand))]
    [NotifyCanExecuteChangedFor(nameof(ToggleFocusModeCommand))]
    [NotifyCanExecuteChangedFor(nameof(ZoomToSelectedTrackCommand))]
    public partial TrackViewModel? SelectedTrack { get; set; }

    [ObservableProperty]
    public partial bool IsFocusModeActive { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsTrackTransparency100))]
    [NotifyPropertyChangedFor(nameof(IsTrackTransparency50))]
    [NotifyPropertyChangedFor(nameof(IsTrackTransparency25))]
    public partial double TrackTransparency { get; set; } = 1.0;

    /// <summary>
    /// The three Set commands assign exactly these literals, so exact equality matches them; any
    /// other value leaves all three flags false.
    /// </summary>
    public bool IsTrackTransparency100 => TrackTransparency == 1.0;
    public bool IsTrackTransparency50 => TrackTransparency == 0.5;
    public bool IsTrackTransparency25 => TrackTransparency == 0.25;

    [ObservableProperty]
    public partial TrackSegmentViewModel? SelectedSegment { get; set; }

    [ObservableProperty]
    public partial WaypointViewModel? SelectedWaypoint { get; set; }

    [ObservableProperty]
    public partial bool IsOpenStreetMapSelected { get; set; } = true;

    [ObservableProperty]
    public partial bool IsSwisstopoSelected { get; set; }

    [ObservableProperty]
    public partial string SearchText { get; set; } = "";

    [ObservableProperty]
    public partial string SegmentPickButtonText { get; set; } = "_Mark Segment on Map...";

    [ObservableProperty]
    public partial string StatusMessage { get; set; } = "";

    [ObservableProperty]
    public partial string? MouseStatusText { get; set; }

    [ObservableProperty]
    public partial string MapSearchText { get; set; } = "";

    [ObservableProperty]
    public partial bool HasMapSearchResults { get; set; }

    public ObservableCollection<MapSearchResult> MapSearchResults { get; } = new();

    /// <summary>
    /// Wait after the last change to MapSearchText before a search request is sent.
    /// </summary>
    private static readonly TimeSpan MapSearchDebounce = TimeSpan.FromMilliseconds(400);

    public event Action? SegmentPickRequested;
    public event Action? ZoomToSelectedTrackRequested;
    /// <summary>
    /// Deselect calls this first; a true result means the view used Escape itself and nothing else
    /// is deselected.
    /// </summary>
    public Func<bool>? SegmentPickEscapeRequested { get; set; }
    public event Action<TrackSegmentViewModel?>? SegmentHoverRequested;
    public event Action<(double X, double Y)?>? ElevationProfileHoverRequested;
    public event Action<MapSearchResult>? MapSearchResultChosen;

    /// <summary>
    /// Updates VisibleTracks in place instead of rebuilding it. For example, with Tracks A,B,C,D,
    /// visible A,C and new matches B,C,D: the first pass removes A, leaving C; the second inserts B
    /// before C, keeps C and appends D, giving B,C,D.
    /// </summary>
    private void RefreshVisibleTracks()
    {
        // A set makes the membership checks cheap and calls Matches only once per track.
        var matchingTracks = new HashSet<TrackViewModel>(
            Tracks.Where(track => track.Matches(SearchText)));

        for (var i = VisibleTracks.Count - 1; i >= 0; i--)
        {
            if (!matchingTracks.Contains(VisibleTracks[i]))
            {
                VisibleTracks.RemoveAt(i);
            }
        }

        var visibleIndex = 0;
        foreach (var track in Tracks)
        {
            if (!matchingTracks.Contains(track))
            {
                continue;
            }

            // After the removal pass the remaining items follow Tracks order, so a mismatch at
            // this index means the track is missing and belongs here.
            if (visibleIndex >= VisibleTracks.Count || !ReferenceEquals(VisibleTracks[visibleIndex], track))
            {
                VisibleTracks.Insert(visibleIndex, track);
            }

            visibleIndex++;
        }
    }

    public void HoverSegment(TrackSegmentViewModel? segment)
    {
        SegmentHoverRequested?.Invoke(segment);
    }

    public void HoverElevationProfilePoint((double X, double Y)? worldPosition)
    {
        ElevationProfileHoverRequested?.Invoke(worldPosition);
    }

    /// <summary>
    /// A cancellation during the debounce delay ends the search quietly; results arriving after
    /// cancellation are dropped, so a superseded query never replaces newer results.
    /// </summary>
    private async Task SearchMapAsync(string query, CancellationTokenSource cancellation)
    {
        try
        {
            await Task.Delay(MapSearchDebounce, cancellation.Token);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        var results = await MapSearchService.SearchAsync(query, cancellation.Token);
        if (cancellation.IsCancellationRequested)
        {
            return;
        }

        SetMapSearchResults(results);
    }

    /// <summary>
    /// Replaces the whole list; HasMapSearchResults follows the count, so an empty list sets it to
    /// false.
    /// </summary>
    private void SetMapSearchResults(IReadOnlyList<MapSearchResult> results)
    {
        MapSearchResults.Clear();
        foreach (var result in results)
        {
            MapSearchResults.Add(result);
        }

        HasMapSearchResults = MapSearchResults.Count > 0;
    }

    /// <summary>
    /// The text is set under the flag, then the map is told about the choice, then the list is
    /// emptied.
    /// </summary>
    public void ChooseMapSearchResult(MapSearchResult result)
    {
        isApplyingMapSearchSelection = true;
        MapSearchText = result.DisplayName;
        isApplyingMapSearchSelection = false;
        MapSearchResultChosen?.Invoke(result);
        SetMapSearchResults(Array.Empty<MapSearchResult>());
    }

    /// <summary>
    /// Picks the first shown result. If none is shown yet, it runs a search at once, without the
    /// debounce delay, and picks that search's first result.
    /// </summary>
    public async Task JumpToBestMapSearchResultAsync()
    {
        if (MapSearchResults.Count > 0)
        {
            ChooseMapSearchResult(MapSearchResults[0]);
            return;
        }

        if (string.IsNullOrWhiteSpace(MapSearchText))
        {
            return;
        }

        // Cancels a pending debounced search so it cannot fill the list after this jump.
        mapSearchCancellation?.Cancel();
        var cancellation = new CancellationTokenSource();
        mapSearchCancellation = cancellation;

        var results = await MapSearchService.SearchAsync(MapSearchText, cancellation.Token);
        // Nothing happens if nothing was found or a newer search replaced this one.
        if (cancellation.IsCancellationRequested || results.Count == 0)
        {
            return;
        }

        ChooseMapSearchResult(results[0]);
    }

    public void CloseMapSearchResults()
    {
        mapSearchCancellation?.Cancel();
        SetMapSearchResults(Array.Empty<MapSearchResult>());
    }

    [RelayCommand]
    private void SelectOpenStreetMap()
    {
        // The two base map flags are always set as a pair so that exactly one is true, and the
        // choice is saved.
        IsOpenStreetMapSelected = true;
        IsSwisstopoSelected = false;
        SaveSelectedBaseMap("OpenStreetMap");
    }

    [RelayCommand]
    private void SelectSwisstopo()
    {
        IsOpenStreetMapSelected = false;
        IsSwisstopoSelected = true;
        SaveSelectedBaseMap("Swisstopo");
    }

    private static void SaveSelectedBaseMap(string name)
    {
        // Loads the settings, changes one value and saves them, so the other stored settings are
        // kept.
        var settings = AppSettingsStore.Load();
        settings.SelectedBaseMap = name;
        AppSettingsStore.Save(settings);
    }

    [RelayCommand(CanExecute = nameof(CanBeginSegmentPick))]
    private void BeginSegmentPick()
    {
        SegmentPickRequested?.Invoke();
    }

    private bool CanBeginSegmentPick() => SelectedTrack is not null;

    [RelayCommand(CanExecute = nameof(CanZoomToSelectedTrack))]
    private void ZoomToSelectedTrack()
    {
        ZoomToSelectedTrackRequested?.Invoke();
    }

    private bool CanZoomToSelectedTrack() => SelectedTrack is not null;

    [RelayCommand]
    private void Deselect()
    {
        // Each call undoes one level: first a running segment pick, then focus mode, then the
        // track selection.
        if (SegmentPickEscapeRequested?.Invoke() ?? false)
        {
            return;
        }

        if (IsFocusModeActive)
        {
            IsFocusModeActive = false;
            return;
        }

        SelectedTrack = null;
    }

    [RelayCommand(CanExecute = nameof(CanToggleFocusMode))]
    private void ToggleFocusMode()
    {
        IsFocusModeActive = !IsFocusModeActive;
    }

    private bool CanToggleFocusMode() => SelectedTrack is not null;

    [RelayCommand]
    private void SetTrackTransparency100()
    {
        TrackTransparency = 1.0;
    }

    [RelayCommand]
    private void SetTrackTransparency50()
    {
        TrackTransparency = 0.5;
    }

    [RelayCommand]
    private void SetTrackTransparency25()
    {
        TrackTransparency = 0.25;
    }

    [RelayCommand(CanExecute = nameof(CanToggleSelectedTrackVisibility))]
    private void ToggleSelectedTrackVisibility()
    {
        // The command's CanExecute guarantees SelectedTrack is not null here.
        SelectedTrack!.IsVisible = !SelectedTrack.IsVisible;
    }

    private bool CanToggleSelectedTrackVisibility() => SelectedTrack is not null;

    public async Task InitializeAsync()
    {
        // The remembered path is stored before the load starts, so the load can select that track
        // when it arrives.
        var settings = AppSettingsStore.Load();
        pendingSelectedTrackFilePath = settings.SelectedTrackFilePath;

        // Any stored value other than "Swisstopo" keeps the OpenStreetMap default.
        if (settings.SelectedBaseMap == "Swisstopo")
        {
            IsOpenStreetMapSelected = false;
            IsSwisstopoSelected = true;
        }

        var folderPath = settings.LastTrackFolder;
        if (folderPath is not null && Directory.Exists(folderPath))
        {
            await LoadTrackFolderAsync(folderPath);
        }

        // Cleared even when the folder was missing, so a later load never selects a stale path, but
        // not when a file opened meanwhile has set its own path.
        if (pendingSelectedTrackFilePath == settings.SelectedTrackFilePath)
            pendingSelectedTrackFilePath = null;
    }

    /// <summary>
    /// Loads the file's whole folder and selects the file's track when it arrives.
    /// </summary>
    public async Task OpenTrackFileAsync(string filePath)
    {
        pendingSelectedTrackFilePath = filePath;
        await LoadTrackFolderAsync(Path.GetDirectoryName(filePath)!);
        // The pending path is cleared only if no later call has replaced it.
        if (pendingSelectedTrackFilePath == filePath)
            pendingSelectedTrackFilePath = null;
    }

    public async Task LoadTrackFolderAsync(string folderPath)
    {
        // The folder is saved before the check, so a folder without GPX files is still remembered.
        var settings = AppSettingsStore.Load();
        settings.LastTrackFolder = folderPath;
        AppSettingsStore.Save(settings);

        if (!Directory.EnumerateFiles(folderPath, "*.gpx").Any())
        {
            // An empty folder leaves the tracks already loaded in place; only the message changes.
            StatusMessage = "The folder contains no GPX files.";
            return;
        }

        // The previous load is cancelled before the collections are cleared, so its loop ends with
        // OperationCanceledException and returns, also where its next result is already queued.
        loadCancellation?.Cancel();
        var cancellation = new CancellationTokenSource();
        loadCancellation = cancellation;

        Tracks.Clear();
        VisibleTracks.Clear();
        SelectedTrack = null;
        StatusMessage = "";
        var unreadableFiles = new List<string>();

        try
        {
            await foreach (var result in trackFolderLoader.LoadAsync(folderPath, cancellation.Token))
            {
                cancellation.Token.ThrowIfCancellationRequested();
                if (result.Track is not null)
                {
                    // Tracks.Count, read before the add, is the track's 0-based position in load
                    // order.
                    var viewModel = new TrackViewModel(result.Track, Tracks.Count);
                    Tracks.Add(viewModel);
                    // New tracks are filtered as they arrive; appending keeps VisibleTracks in
                    // Tracks order.
                    if (viewModel.Matches(SearchText))
                    {
                        VisibleTracks.Add(viewModel);
                    }
                    if (result.Track.FilePath == pendingSelectedTrackFilePath)
                    {
                        SelectedTrack = viewModel;
                        pendingSelectedTrackFilePath = null;
                    }
                }
                else if (result.UnreadableFileName is not null)
                {
                    unreadableFiles.Add(result.UnreadableFileName);
                }
            }
        }
        catch (OperationCanceledException)
        {
            // A cancelled load leaves the status message to the load that replaced it.
            return;
        }

        if (unreadableFiles.Count > 0)
        {
            // For example, two bad files give "Skipped 2 unreadable file(s): a.gpx, b.gpx".
            StatusMessage = $"Skipped {unreadableFiles.Count} unreadable file(s): {string.Join(", ", unreadableFiles)}";
        }
    }

    partial void OnSearchTextChanged(string value)
    {
        RefreshVisibleTracks();
    }

    /// <summary>
    /// A new track resets the segment, the waypoint and the elevation hover; with no track, focus
    /// mode is turned off, so focus mode needs a selected track.
    /// </summary>
    partial void OnSelectedTrackChanged(TrackViewModel? value)
    {
        SelectedSegment = null;
        SelectedWaypoint = null;
        HoverElevationProfilePoint(null);
        if (value is null)
        {
            IsFocusModeActive = false;
        }
    }

    partial void OnSelectedSegmentChanged(TrackSegmentViewModel? value)
    {
        // Only a non-null value clears the waypoint, so clearing a segment does not trigger the
        // waypoint handler again.
        if (value is not null)
        {
            SelectedWaypoint = null;
        }
    }

    partial void OnSelectedWaypointChanged(WaypointViewModel? value)
    {
        // Mirrors the segment handler; setting either one to a value clears the other.
        if (value is not null)
        {
            SelectedSegment = null;
        }
    }

    partial void OnMapSearchTextChanged(string value)
    {
        // Text written by ChooseMapSearchResult is not searched again.
        if (isApplyingMapSearchSelection)
        {
            return;
        }

        mapSearchCancellation?.Cancel();
        // Old results go away as soon as the text changes, before the new search answers.
        SetMapSearchResults(Array.Empty<MapSearchResult>());

        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        var cancellation = new CancellationTokenSource();
        mapSearchCancellation = cancellation;
        // Started without awaiting; the debounce and the cancellation inside SearchMapAsync decide
        // whether its results are shown.
        _ = SearchMapAsync(value, cancellation);
    }
}
