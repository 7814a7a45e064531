/*
 * Connects the main window to MainViewModel and a MapPresenter. It restores window geometry,
 * track-list width and map viewport from the settings on load, and saves them with the selected
 * track's path on closing. The elevation profile is redrawn whenever the selection or the panel
 * size changes. Each redraw refills profileDistances, which the mouse handler uses to map the
 * pointer back to a track point.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Microsoft.Win32;
using TrackBoy.Models;
using TrackBoy.Services;
using TrackBoy.ViewModels;
using TrackBoy.Views;

namespace TrackBoy;

/// <summary>
/// The main window: track list, map, details of the selected track and its elevation profile.
/// </summary>
public partial class MainWindow : Window
{
    private readonly string? startFilePath;
    private readonly MapPresenter mapPresenter;
    /// <summary>
    /// The distance along the selected track, in metres, of each of its points.
    /// </summary>
    private double[] profileDistances = [];

    /// <param name="startFilePath">A GPX file to open instead of restoring the last session.</param>
    public MainWindow(string? startFilePath)
    {
        InitializeComponent();
        this.startFilePath = startFilePath;
        DataContext = ViewModel;
        mapPresenter = new MapPresenter(mapControl, ViewModel);
        // Only a change of SelectedTrack triggers a redraw; other property changes leave the
        // profile as it is.
        ViewModel.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(MainViewModel.SelectedTrack))
                DrawElevationProfile();
        };
    }

    internal MainViewModel ViewModel { get; } = new();

    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        var settings = AppSettingsStore.Load();
        // Position and size are restored only as pairs, and the viewport only when all three
        // values exist, so a partial settings file leaves the defaults in place.
        if (settings.WindowLeft is double left && settings.WindowTop is double top)
        {
            Left = left;
            Top = top;
        }
        if (settings.WindowWidth is double width && settings.WindowHeight is double height)
        {
            Width = width;
            Height = height;
        }
        if (settings.TrackListWidth is double trackListWidth)
            trackListColumn.Width = new GridLength(trackListWidth);
        if (settings.MapCenterX is double centerX && settings.MapCenterY is double centerY && settings.MapResolution is double resolution)
            mapPresenter.RestoreViewport(centerX, centerY, resolution);

        if (startFilePath is not null)
            await ViewModel.OpenTrackFileAsync(startFilePath);
        else
            await ViewModel.InitializeAsync();
        mapPresenter.ResumeAutoZoom();
    }

    private void Window_Closing(object? sender, CancelEventArgs e)
    {
        // The settings are loaded afresh rather than kept from startup, so values the view model
        // saved meanwhile, such as the base map, survive when the window's values are written over
        // them.
        var settings = AppSettingsStore.Load();
        settings.WindowLeft = Left;
        settings.WindowTop = Top;
        settings.WindowWidth = ActualWidth;
        settings.WindowHeight = ActualHeight;
        settings.TrackListWidth = trackListColumn.ActualWidth;
        (settings.MapCenterX, settings.MapCenterY, settings.MapResolution) = mapPresenter.GetViewport();
        settings.SelectedTrackFilePath = ViewModel.SelectedTrack?.Track.FilePath;
        AppSettingsStore.Save(settings);
    }

    private async void OpenFolder_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog { Title = "Open a folder of GPX tracks" };
        if (dialog.ShowDialog(this) == true)
            await ViewModel.LoadTrackFolderAsync(dialog.FolderName);
    }

    private async void OpenFile_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Filter = "GPX files (*.gpx)|*.gpx" };
        if (dialog.ShowDialog(this) == true)
            await ViewModel.OpenTrackFileAsync(dialog.FileName);
    }

    private void Help_Executed(object sender, ExecutedRoutedEventArgs e) =>
        new HelpWindow { Owner = this }.ShowDialog();

    private async void MapSearch_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            // Handled, so the window's Escape does not also undo the selection.
            e.Handled = true;
            ViewModel.CloseMapSearchResults();
        }
        else if (e.Key == Key.Enter)
        {
            e.Handled = true;
            await ViewModel.JumpToBestMapSearchResultAsync();
        }
    }

    private void MapSearchResults_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // The hit element is whatever lies inside a result item; its DataContext carries the
        // result, and clicks on anything else are ignored.
        if ((e.OriginalSource as FrameworkElement)?.DataContext is MapSearchResult result)
            ViewModel.ChooseMapSearchResult(result);
    }

    private void SegmentItem_MouseEnter(object sender, MouseEventArgs e) =>
        ViewModel.HoverSegment((TrackSegmentViewModel)((ListBoxItem)sender).DataContext);

    private void SegmentItem_MouseLeave(object sender, MouseEventArgs e) => ViewModel.HoverSegment(null);

    private void ElevationProfile_SizeChanged(object sender, SizeChangedEventArgs e) => DrawElevationProfile();

    /// <summary>
    /// Marks on the map the point of the selected track nearest to the pointer's distance.
    /// </summary>
    private void ElevationProfile_MouseMove(object sender, MouseEventArgs e)
    {
        // Needs a selection, at least one point and a positive total length, since the pointer is
        // scaled by that length below.
        if (ViewModel.SelectedTrack is not { } track || profileDistances.Length == 0 || profileDistances[^1] <= 0)
            return;

        // Pointer x as a fraction of the panel width, times the total length: x = 150 on a
        // 600-wide panel over a 12,000 m track gives 3,000 m.
        double distance = e.GetPosition(elevationProfile).X / elevationProfile.ActualWidth * profileDistances[^1];
        // A linear scan keeps the first index with the smallest gap; across a break two points
        // share a distance, so the earlier one wins.
        int nearest = Enumerable.Range(0, profileDistances.Length).MinBy(i => Math.Abs(profileDistances[i] - distance));
        ViewModel.HoverElevationProfilePoint(track.Track.WorldCoordinates[nearest]);
    }

    private void ElevationProfile_MouseLeave(object sender, MouseEventArgs e) => ViewModel.HoverElevationProfilePoint(null);

    /// <summary>
    /// Draws elevation over distance along the selected track, one line per piece between breaks;
    /// points without elevation are left out.
    /// </summary>
    private void DrawElevationProfile()
    {
        // Cleared first, so with no selection the mouse handler finds nothing to map.
        elevationProfile.Children.Clear();
        profileDistances = [];
        if (ViewModel.SelectedTrack is not { } track)
            return;

        var points = track.Track.Points;
        profileDistances = DistancesAlongTrack(track.Track);
        var elevations = points.Select(p => p.Elevation).OfType<double>().ToList();
        double totalDistance = profileDistances[^1];
        if (elevations.Count == 0 || totalDistance <= 0)
            return;

        double lowest = elevations.Min();
        // The range is at least 1 m so a flat track does not divide by zero; elevations 400–430
        // give lowest 400 and range 30, and 415 is drawn at half the height.
        double range = Math.Max(elevations.Max() - lowest, 1);
        double width = elevationProfile.ActualWidth;
        double height = elevationProfile.ActualHeight;
        var stroke = new SolidColorBrush(track.Color);
        var indices = Enumerable.Range(0, points.Count).ToList();
        // One polyline per piece stops the line from joining the last point before a break to the
        // first after it, while x still uses the distance along the whole track.
        foreach (var piece in MapGeometry.SplitAtBreaks(indices, track.Track.BreakIndices))
        {
            var line = new Polyline { Stroke = stroke, StrokeThickness = 1.5 };
            foreach (int i in piece)
            {
                // A point without elevation is skipped inside its piece, so the line runs straight
                // across the gap between its neighbours.
                if (points[i].Elevation is double elevation)
                    line.Points.Add(new Point(profileDistances[i] / totalDistance * width, height - (elevation - lowest) / range * height));
            }
            elevationProfile.Children.Add(line);
        }
    }

    /// <summary>
    /// No distance is added across a break, as in the track's statistics.
    /// </summary>
    private static double[] DistancesAlongTrack(Track track)
    {
        // The first point stays at 0, and each later one adds its distance from the previous
        // point, or nothing when its index is in BreakIndices: points 0, 1, 2 with a break at 2
        // get 0, d, d.
        var distances = new double[track.Points.Count];
        for (int i = 1; i < distances.Length; i++)
        {
            var (previous, current) = (track.Points[i - 1], track.Points[i]);
            distances[i] = distances[i - 1] + (track.BreakIndices.Contains(i)
                ? 0
                : GeoMath.DistanceMeters(previous.Latitude, previous.Longitude, current.Latitude, current.Longitude));
        }
        return distances;
    }
}
