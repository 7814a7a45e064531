/*
 * Drives MainViewModel against GPX files written to fresh temporary folders: loading a folder,
 * opening one file, restoring the last session, searching, deselecting, notes saved beside the
 * files, statistics and the view commands. AppSettingsStore writes the user's own settings file,
 * so that file's state is shared between tests and with the application.
 * QueuedSynchronizationContext lets a test hold continuations back and run them in a chosen order.
 */
using TrackBoy.Services;
using TrackBoy.ViewModels;

namespace TrackBoy.Tests;

public class MainViewModelTests
{
    [Fact]
    public async Task LoadTrackFolderListsTracksInFileNameOrderAndNamesUnreadableFiles()
    {
        string folder = TestFiles.NewFolder();
        TestFiles.WriteGpx(folder, "b.gpx", TestFiles.SimpleTrack("Second", 47.1));
        TestFiles.WriteGpx(folder, "a.gpx", TestFiles.SimpleTrack("First", 47.0));
        TestFiles.WriteGpx(folder, "c.gpx", "<trk><name>Empty</name></trk>");
        File.WriteAllText(Path.Combine(folder, "d.gpx"), "not xml");
        var viewModel = new MainViewModel();

        await viewModel.LoadTrackFolderAsync(folder);

        // b.gpx is written first, yet "First" from a.gpx comes first, so the list follows file
        // names. c.gpx, with no points, is dropped without mention, while d.gpx, not XML, is named
        // in the status.
        Assert.Equal(["First", "Second"], viewModel.Tracks.Select(t => t.Name));
        Assert.Equal(["First", "Second"], viewModel.VisibleTracks.Select(t => t.Name));
        Assert.Equal("Skipped 1 unreadable file(s): d.gpx", viewModel.StatusMessage);
        // A load that succeeds records its folder as LastTrackFolder for the next start.
        Assert.Equal(folder, AppSettingsStore.Load().LastTrackFolder);
    }

    [Fact]
    public async Task LoadTrackFolderWithoutGpxFilesSaysSo()
    {
        var viewModel = new MainViewModel();

        await viewModel.LoadTrackFolderAsync(TestFiles.NewFolder());

        Assert.Equal("The folder contains no GPX files.", viewModel.StatusMessage);
        Assert.Empty(viewModel.Tracks);
    }

    [Fact]
    public void NewFolderLoadDropsTheTrackASupersededLoadHasQueued()
    {
        string oldFolder = TestFiles.NewFolder();
        string newFolder = TestFiles.NewFolder();
        // Enough points that the old file is still parsing when the old load awaits it.
        string points = string.Concat(Enumerable.Repeat("""<trkpt lat="47" lon="8"/>""", 50_000));
        TestFiles.WriteGpx(oldFolder, "a.gpx", $"<trk><name>Old</name><trkseg>{points}</trkseg></trk>");
        TestFiles.WriteGpx(newFolder, "a.gpx", TestFiles.SimpleTrack("New", 47.0));
        var viewModel = new MainViewModel();
        var dispatcher = new QueuedSynchronizationContext();
        var previous = SynchronizationContext.Current;
        SynchronizationContext.SetSynchronizationContext(dispatcher);
        try
        {
            // Waits until the old load has posted a continuation to the queue, so its result is
            // still pending when the new load begins.
            var oldLoad = viewModel.LoadTrackFolderAsync(oldFolder);
            Assert.True(SpinWait.SpinUntil(() => dispatcher.Count > 0, TimeSpan.FromSeconds(10)));

            // Running the queue lets both loads finish; the old load's continuation must see that
            // a newer load has started and add nothing.
            var newLoad = viewModel.LoadTrackFolderAsync(newFolder);
            dispatcher.RunUntil(Task.WhenAll(oldLoad, newLoad));
        }
        finally
        {
            // The previous context is restored even when an assertion fails, so later tests on
            // this thread are unaffected.
            SynchronizationContext.SetSynchronizationContext(previous);
        }

        Assert.Equal(["New"], viewModel.Tracks.Select(t => t.Name));
    }

    [Fact]
    public async Task OpenTrackFileSelectsThatFilesTrack()
    {
        string folder = TestFiles.NewFolder();
        TestFiles.WriteGpx(folder, "a.gpx", TestFiles.SimpleTrack("First", 47.0));
        string path = TestFiles.WriteGpx(folder, "b.gpx", TestFiles.SimpleTrack("Second", 47.1));
        var viewModel = new MainViewModel();

        // Opening a file loads its whole folder, here two tracks, and selects the track from that
        // file.
        await viewModel.OpenTrackFileAsync(path);

        Assert.Equal(2, viewModel.Tracks.Count);
        Assert.Equal("Second", viewModel.SelectedTrack?.Name);
    }

    [Fact]
    public async Task InitializeRestoresFolderSelectedTrackAndSwisstopo()
    {
        string folder = TestFiles.NewFolder();
        TestFiles.WriteGpx(folder, "a.gpx", TestFiles.SimpleTrack("First", 47.0));
        string path = TestFiles.WriteGpx(folder, "b.gpx", TestFiles.SimpleTrack("Second", 47.1));
        // The settings are saved before the view model exists, so InitializeAsync reads back the
        // folder, the selected file and the base map.
        var settings = AppSettingsStore.Load();
        settings.LastTrackFolder = folder;
        settings.SelectedTrackFilePath = path;
        settings.SelectedBaseMap = "Swisstopo";
        AppSettingsStore.Save(settings);
        var viewModel = new MainViewModel();

        await viewModel.InitializeAsync();

        Assert.Equal(["First", "Second"], viewModel.Tracks.Select(t => t.Name));
        Assert.Equal("Second", viewModel.SelectedTrack?.Name);
        Assert.True(viewModel.IsSwisstopoSelected);
        Assert.False(viewModel.IsOpenStreetMapSelected);
    }

    [Fact]
    public async Task SearchTextFiltersVisibleTracksInTrackOrder()
    {
        string folder = TestFiles.NewFolder();
        TestFiles.WriteGpx(folder, "a.gpx", TestFiles.SimpleTrack("Lake loop", 47.0));
        TestFiles.WriteGpx(folder, "b.gpx", TestFiles.SimpleTrack("Ridge", 47.1));
        TestFiles.WriteGpx(folder, "c.gpx", TestFiles.SimpleTrack("Summit", 47.2, "by the lakeside"));
        var viewModel = new MainViewModel();
        await viewModel.LoadTrackFolderAsync(folder);

        // Matching ignores case and also searches the description, so "Summit" matches through "by
        // the lakeside"; an empty search shows every track again, in load order.
        viewModel.SearchText = "LAKE";
        Assert.Equal(["Lake loop", "Summit"], viewModel.VisibleTracks.Select(t => t.Name));

        viewModel.SearchText = "";
        Assert.Equal(["Lake loop", "Ridge", "Summit"], viewModel.VisibleTracks.Select(t => t.Name));
    }

    [Fact]
    public async Task DeselectLeavesFocusModeFirstThenClearsSelection()
    {
        string folder = TestFiles.NewFolder();
        TestFiles.WriteGpx(folder, "a.gpx", TestFiles.SimpleTrack("First", 47.0));
        var viewModel = new MainViewModel();
        await viewModel.LoadTrackFolderAsync(folder);
        viewModel.SelectedTrack = viewModel.Tracks[0];
        viewModel.ToggleFocusModeCommand.Execute(null);

        viewModel.DeselectCommand.Execute(null);
        Assert.False(viewModel.IsFocusModeActive);
        Assert.NotNull(viewModel.SelectedTrack);

        viewModel.DeselectCommand.Execute(null);
        Assert.Null(viewModel.SelectedTrack);
    }

    [Fact]
    public async Task AddedSegmentIsSavedBesideTheFileAndRemovedAgain()
    {
        string folder = TestFiles.NewFolder();
        string path = TestFiles.WriteGpx(folder, "a.gpx", TestFiles.SimpleTrack("First", 47.0));
        var viewModel = new MainViewModel();
        await viewModel.LoadTrackFolderAsync(folder);

        var segment = viewModel.Tracks[0].AddSegment(0, 1);
        // Adding a segment writes the notes at once, to a file named after the GPX path with
        // ".notes.json" appended.
        Assert.True(File.Exists(path + ".notes.json"));
        var reloaded = new MainViewModel();
        await reloaded.LoadTrackFolderAsync(folder);
        var reloadedSegment = Assert.Single(reloaded.Tracks[0].Segments);
        Assert.Equal((0, 1), (reloadedSegment.StartIndex, reloadedSegment.EndIndex));
        // After a reload, the segment note must point back to the reloaded track's model and its
        // view model.
        Assert.Same(reloaded.Tracks[0].Track, reloadedSegment.Segment.OwnerTrack);
        Assert.Same(reloaded.Tracks[0], reloadedSegment.Owner);

        viewModel.Tracks[0].RemoveSegment(segment);
        Assert.Empty(viewModel.Tracks[0].Segments);
        // Removing a segment also saves, so a fresh load of the folder finds no segments.
        await reloaded.LoadTrackFolderAsync(folder);
        Assert.Empty(reloaded.Tracks[0].Segments);
    }

    [Fact]
    public async Task NoteEditsAreSavedAndReadBack()
    {
        string folder = TestFiles.NewFolder();
        TestFiles.WriteGpx(folder, "a.gpx",
            """<wpt lat="47" lon="8"><name>Hut</name></wpt><wpt lat="47.1" lon="8"/>""" + TestFiles.SimpleTrack("First", 47.0));
        var viewModel = new MainViewModel();
        await viewModel.LoadTrackFolderAsync(folder);
        var track = viewModel.Tracks[0];

        track.NotesText = "Windy";
        track.AddSegment(0, 1).NoteText = "Steep part";
        // Only the second, unnamed waypoint gets a note, and that note is created by this first
        // edit.
        track.Waypoints[1].NoteText = "Spring";

        var reloaded = new MainViewModel();
        await reloaded.LoadTrackFolderAsync(folder);
        var reloadedTrack = reloaded.Tracks[0];
        Assert.Equal("Windy", reloadedTrack.NotesText);
        Assert.Equal("Steep part", Assert.Single(reloadedTrack.Segments).Header);
        // The first waypoint never had a note, so it reads as empty; the unnamed one is headed by
        // its coordinates with five decimals.
        Assert.Equal(["", "Spring"], reloadedTrack.Waypoints.Select(w => w.NoteText));
        Assert.Equal(["Hut", "47.10000, 8.00000"], reloadedTrack.Waypoints.Select(w => w.Header));
    }

    [Fact]
    public async Task SelectedTrackHasItsStatistics()
    {
        string folder = TestFiles.NewFolder();
        TestFiles.WriteGpx(folder, "a.gpx", """
            <trk><trkseg>
              <trkpt lat="47" lon="8"><ele>400</ele><time>2024-05-01T08:00:00Z</time></trkpt>
              <trkpt lat="47.001" lon="8"><ele>430</ele><time>2024-05-01T08:01:00Z</time></trkpt>
            </trkseg></trk>
            """);
        var viewModel = new MainViewModel();
        await viewModel.LoadTrackFolderAsync(folder);

        viewModel.SelectedTrack = viewModel.Tracks[0];
        var statistics = viewModel.SelectedTrack.Statistics;

        // The two points are 0.001° of latitude apart, about 111 m, which is 0.111 km to three
        // places; the one minute between them counts as moving time.
        Assert.Equal(0.111, statistics.DistanceKm, 3);
        Assert.Equal((400, 430), (statistics.MinElevationM, statistics.MaxElevationM));
        Assert.Equal(TimeSpan.FromMinutes(1), statistics.MovingTime);
    }

    [Fact]
    public async Task TrackCommandsNeedASelectionAndViewChoicesApply()
    {
        string folder = TestFiles.NewFolder();
        TestFiles.WriteGpx(folder, "a.gpx", TestFiles.SimpleTrack("First", 47.0));
        var viewModel = new MainViewModel();
        await viewModel.LoadTrackFolderAsync(folder);
        // With nothing selected, the commands that act on the selection cannot run.
        Assert.False(viewModel.ToggleSelectedTrackVisibilityCommand.CanExecute(null));
        Assert.False(viewModel.ZoomToSelectedTrackCommand.CanExecute(null));

        viewModel.SelectedTrack = viewModel.Tracks[0];
        viewModel.ToggleSelectedTrackVisibilityCommand.Execute(null);
        viewModel.SetTrackTransparency50Command.Execute(null);
        viewModel.SelectSwisstopoCommand.Execute(null);

        Assert.False(viewModel.Tracks[0].IsVisible);
        // Choosing 50 % transparency turns the other two choices off, just as choosing a base map
        // does; the base map is also written to the settings.
        Assert.Equal((false, true, false), (viewModel.IsTrackTransparency100, viewModel.IsTrackTransparency50, viewModel.IsTrackTransparency25));
        Assert.Equal((false, true), (viewModel.IsOpenStreetMapSelected, viewModel.IsSwisstopoSelected));
        Assert.Equal("Swisstopo", AppSettingsStore.Load().SelectedBaseMap);
    }
}

/// <summary>
/// A single-threaded context like the window's dispatcher: posted continuations wait in a queue
/// until the test runs them.
/// </summary>
internal sealed class QueuedSynchronizationContext : SynchronizationContext
{
    /// <summary>
    /// BlockingCollection is a thread-safe FIFO, because Post may be called from thread-pool
    /// threads while the test thread takes items.
    /// </summary>
    private readonly System.Collections.Concurrent.BlockingCollection<(SendOrPostCallback Callback, object? State)> queue = new();

    public int Count => queue.Count;

    /// <summary>
    /// Post only queues, and nothing runs until RunUntil takes it, which is how a test decides when
    /// a continuation runs.
    /// </summary>
    public override void Post(SendOrPostCallback d, object? state) => queue.Add((d, state));

    /// <summary>
    /// Runs queued continuations, in order, until the task has completed.
    /// </summary>
    public void RunUntil(Task task)
    {
        while (!task.IsCompleted)
        {
            // Waits up to ten seconds for the next item and fails the test if none arrives, so a
            // task that never completes cannot hang the run.
            Assert.True(queue.TryTake(out var item, TimeSpan.FromSeconds(10)));
            item.Callback(item.State);
        }
    }
}
