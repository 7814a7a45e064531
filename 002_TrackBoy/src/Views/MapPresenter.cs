using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Threading;
using Mapsui;
using Mapsui.Extensions;
using Mapsui.Layers;
using Mapsui.Nts;
using Mapsui.Projections;
using Mapsui.Styles;
using Mapsui.UI.Wpf;
using NetTopologySuite.Geometries;
using TrackBoy.Models;
using TrackBoy.Services;
using TrackBoy.ViewModels;
using Color = Mapsui.Styles.Color;
using Point = System.Windows.Point;

namespace TrackBoy.Views;

/// <summary>
/// Owns the Mapsui <see cref="Map"/> wrapped by a <see cref="MapControl"/>. Syncs tracks,
/// segments and waypoints into Mapsui layers as they come and go, and reacts to UI events.
/// </summary>
internal sealed partial class MapPresenter
{
    const double TrackLineWidth = 2.5;
    const double TrackLineHighlightedWidth = 4;
    const double SegmentLineWidth = 5;
    const double SegmentLineHighlightedWidth = 7;
    const double DotMarkerScale = 0.16;
    const double DotMarkerHighlightedScale = 0.24;
    const double DotMarkerHaloScaleFactor = 1.8;

    const double CasingExtraWidth = 2.5;
    static readonly Color CasingColor = new(255, 255, 255, 190);
    static readonly Color SegmentColor = new(230, 178, 46, 255);   // Gold — segment highlight
    static readonly Color MarkerHaloColor = new(255, 255, 255, 170);
    static readonly Color MarkerAccentColor = new(0, 120, 215, 255);

    // Above this resolution the casing is nearly invisible on screen, so it is skipped entirely.
    const double CasingMaxResolution = 40;

    // Hit-testing and marker tolerance are defined in screen pixels, so they feel the same
    // regardless of how zoomed in the map is.
    const double HoverTolerancePixels = 18;

    // Tracking the mouse over the elevation profile paints a small accent cross at the
    // hovered track point. Half the arm length, in screen pixels.
    const double ElevationHoverMarkerHalfSizePixels = 7;
    const double ElevationHoverMarkerLineWidth = 2.5;

    // Screen pixels — simplification tolerance for the drawn track lines
    const double SimplifyToleranceScreenPixels = 1.5;

    // Track lines other than the selected or hovered one fade while a track is selected.
    const double DimmedAlphaFactor = 0.55;

    // The line geometry is simplified to a resolution-dependent tolerance, so a ratio
    // threshold avoids re-simplifying for even the smallest zoom change.
    const double ResolutionRedrawTriggerRatio = 2;

    // Long enough that a quick stop-and-go during a pan or zoom doesn't re-simplify every interval.
    static readonly TimeSpan ResolutionRedrawDebounce = TimeSpan.FromMilliseconds(200);

    // Long enough for the eye to track where the map moved, short enough not to feel sluggish.
    const long CenterOnSelectionDurationMs = 300;

    // The elevation is looked up only once the mouse has rested, rather than one request per MouseMove.
    static readonly TimeSpan ElevationQueryDebounce = TimeSpan.FromMilliseconds(400);

    readonly MapControl mapControl;
    readonly Map map;
    readonly MainViewModel viewModel;

    // Drag preview of the in-progress segment while it's being picked
    readonly MemoryLayer segmentPickPreviewLayer = new() { Name = "Segment pick preview", Style = null };

    // Cross marker at the hovered track point, driven by the elevation profile hover
    readonly MemoryLayer elevationHoverLayer = new() { Name = "Elevation profile hover", Style = null };

    readonly ToolTip waypointToolTip;
    readonly Dictionary<TrackViewModel, TrackLayers> trackLayers = new();
    readonly List<TrackViewModel> hoverTrackCandidates = [];
    readonly List<TrackSegmentViewModel> hoverSegmentCandidates = [];
    readonly List<WaypointViewModel> hoverWaypointCandidates = [];

    // Debounces the redraw after the viewport resolution changed.
    readonly DispatcherTimer resolutionRedrawTimer;
    ILayer baseMapLayer;
    MRect tracksExtent;
    TrackViewModel hoveredTrack;
    TrackSegmentViewModel hoveredSegment;
    WaypointViewModel hoveredWaypoint;
    /// <summary>
    /// The last selection this presenter drew, compared with the view model's new selection to
    /// redraw the old owner.
    /// </summary>
    TrackSegmentViewModel appliedSelectedSegment;
    WaypointViewModel appliedSelectedWaypoint;
    bool isPickingSegment;
    /// <summary>
    /// -1 means no start point is set yet. Otherwise it is an index into the selected track's
    /// WorldCoordinates.
    /// </summary>
    int pendingSegmentStartIndex = -1;
    TrackSegmentViewModel lastCreatedSegment;
    bool suppressAutoZoom;
    /// <summary>
    /// The resolution the track lines were last simplified at, or -1 before the first redraw.
    /// </summary>
    double lastSimplifiedResolution = -1;

    readonly DispatcherTimer elevationQueryTimer;
    double pendingElevationLat, pendingElevationLon;
    System.Threading.CancellationTokenSource elevationCancellation;

    public MapPresenter(MapControl mapControl, MainViewModel viewModel)
    {
        this.mapControl = mapControl;
        this.viewModel = viewModel;
        // Placed at the mouse, the waypoint tooltip appears next to the hovered marker, not at the
        // control's edge.
        waypointToolTip = new ToolTip { Placement = System.Windows.Controls.Primitives.PlacementMode.Mouse };
        waypointToolTip.PlacementTarget = mapControl;
        // A tap may move as far as the hover tolerance and still count as a tap rather than a drag.
        mapControl.MaxTapGestureMovement = HoverTolerancePixels;

        map = new Map();
        baseMapLayer = BaseMaps.CreateOpenStreetMap();
        // Layers added later draw above earlier ones. The base map goes first, and the two preview
        // layers are re-added whenever track layers are added, so they stay on top.
        map.Layers.Add(baseMapLayer, 0);
        map.Layers.Add(segmentPickPreviewLayer, 0);
        map.Layers.Add(elevationHoverLayer, 0);
        mapControl.Map = map;

        mapControl.MapTapped += OnMapTapped;
        mapControl.PreviewMouseLeftButtonDown += OnMouseLeftButtonDown;
        mapControl.PreviewMouseMove += OnMouseMove;
        mapControl.PreviewMouseLeftButtonUp += OnMouseLeftButtonUp;
        mapControl.MouseLeave += OnMouseLeave;

        viewModel.Tracks.CollectionChanged += OnTracksChanged;
        viewModel.PropertyChanged += OnViewModelPropertyChanged;
        viewModel.SegmentPickRequested += BeginSegmentPick;
        viewModel.ZoomToSelectedTrackRequested += ZoomToSelectedTrack;
        // Assigned rather than subscribed, because the handler returns whether Escape was consumed
        // and only one answer can be used.
        viewModel.SegmentPickEscapeRequested = HandleSegmentPickEscape;
        viewModel.SegmentHoverRequested += SetHoveredSegment;
        viewModel.ElevationProfileHoverRequested += SetElevationHoverPosition;
        viewModel.MapSearchResultChosen += CenterOnMapSearchResult;

        resolutionRedrawTimer = new DispatcherTimer { Interval = ResolutionRedrawDebounce };
        resolutionRedrawTimer.Tick += (_, _) =>
        {
            resolutionRedrawTimer.Stop();
            RedrawAllTracksForCurrentResolution();
        };
        map.Navigator.ViewportChanged += OnViewportChanged;

        elevationQueryTimer = new DispatcherTimer { Interval = ElevationQueryDebounce };
        elevationQueryTimer.Tick += (_, _) =>
        {
            elevationQueryTimer.Stop();
            // Started without awaiting. QueryElevationAsync handles staleness itself through its
            // cancellation source.
            _ = QueryElevationAsync(pendingElevationLat, pendingElevationLon);
        };
    }

    void OnViewportChanged(object? sender, ViewportChangedEventArgs e)
    {
        var resolution = e.Viewport.Resolution;
        // lastSimplifiedResolution starts at -1, so until the first redraw every viewport change
        // schedules one.
        if (lastSimplifiedResolution > 0)
        {
            var ratio = resolution / lastSimplifiedResolution;
            // With a trigger ratio of 2, only a change beyond a factor of two counts: from 10
            // m/px, 15 m/px is skipped, while 21 m/px or 4.9 m/px schedules a redraw.
            if (ratio > 1.0 / ResolutionRedrawTriggerRatio && ratio < ResolutionRedrawTriggerRatio)
                return;
        }

        // Restart the timer so the redraw happens only after a quiet period —
        // avoids piling up simplifications while the user is still zooming.
        resolutionRedrawTimer.Stop();
        resolutionRedrawTimer.Start();
    }

    void RedrawAllTracksForCurrentResolution()
    {
        // Recorded before redrawing, because the ratio check in OnViewportChanged compares against
        // the resolution the lines were last simplified for.
        lastSimplifiedResolution = map.Navigator.Viewport.Resolution;
        foreach (var track in trackLayers.Keys)
        {
            RedrawTrackLine(track);
            RedrawSegments(track);
        }
        // One refresh after all tracks are redrawn, instead of one per track.
        mapControl.RefreshGraphics();
    }

    /// <summary>Current viewport as (centerX, centerY in world meters, resolution) — used to persist state across restarts.</summary>
    public (double CenterX, double CenterY, double Resolution) GetViewport()
    {
        var viewport = map.Navigator.Viewport;
        return (viewport.CenterX, viewport.CenterY, viewport.Resolution);
    }

    /// <summary>Jumps to a previously persisted viewport (see <see cref="GetViewport"/>) without animating. Suppresses the auto-zoom track layers would otherwise trigger as they're added.</summary>
    public void RestoreViewport(double centerX, double centerY, double resolution)
    {
        // Stays set until ResumeAutoZoom is called. Until then, tracks added by AddTrack still
        // grow tracksExtent but don't move the view.
        suppressAutoZoom = true;
        map.Navigator.CenterOnAndZoomTo(new MPoint(centerX, centerY), resolution);
    }

    /// <summary>Call after <see cref="RestoreViewport"/> has applied, so subsequently loaded tracks auto-zoom again.</summary>
    public void ResumeAutoZoom() => suppressAutoZoom = false;

    void OnTracksChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        switch (e.Action)
        {
            case NotifyCollectionChangedAction.Add:
                foreach (TrackViewModel track in e.NewItems!)
                    AddTrack(track);
                break;
            case NotifyCollectionChangedAction.Remove:
                foreach (TrackViewModel track in e.OldItems!)
                    RemoveTrack(track);
                break;
            case NotifyCollectionChangedAction.Reset:
                foreach (var track in trackLayers.Keys.ToList())
                    RemoveTrack(track);
                // Cleared so the next loaded track starts a fresh extent, rather than zooming out
                // to include tracks that are gone.
                tracksExtent = null;
                break;
        }
    }

    void AddTrack(TrackViewModel track)
    {
        Color baseColor = ToMapsuiColor(track.Color);

        // line -> segments -> waypoints, bottom to top; each group gets brought to front as it becomes selected
        MemoryLayer line = new() { Name = track.Name, Style = null };
        MemoryLayer segments = new() { Name = track.Name + " (segments)", Style = null };
        MemoryLayer waypoints = new() { Name = track.Name + " (waypoints)", Style = null };
        map.Layers.Add(line, 0);
        map.Layers.Add(segments, 0);
        map.Layers.Add(waypoints, 0);
        trackLayers[track] = new TrackLayers(line, segments, waypoints, baseColor);

        track.PropertyChanged += OnTrackPropertyChanged;
        track.Segments.CollectionChanged += (_, _) => RedrawSegments(track);

        RedrawTrackLine(track);
        RedrawSegments(track);
        RedrawWaypoints(track);
        ApplyTrackVisibility(track);

        // A track with no drawable geometry has no extent. It neither grows the shared extent nor
        // triggers a zoom.
        var extent = line.Extent;
        if (extent is { })
        {
            // Extents accumulate, so each auto-zoom frames all tracks loaded since the last reset,
            // not just the newest one.
            tracksExtent = tracksExtent is null ? extent : tracksExtent.Join(extent);
            if (!suppressAutoZoom)
                map.Navigator.ZoomToBox(tracksExtent);
        }

        // Keep drag/elevation-hover previews above newly added tracks
        map.Layers.Remove(segmentPickPreviewLayer);
        // Removed and re-added so the preview layers again sit above the three layers just added
        // for this track.
        map.Layers.Add(segmentPickPreviewLayer, 0);
        map.Layers.Remove(elevationHoverLayer);
        map.Layers.Add(elevationHoverLayer, 0);
    }

    void RemoveTrack(TrackViewModel track)
    {
        if (!trackLayers.TryGetValue(track, out var layers))
            return;

        map.Layers.Remove(layers.Line);
        map.Layers.Remove(layers.Segments);
        map.Layers.Remove(layers.Waypoints);
        trackLayers.Remove(track);

        // Cleared so a later hover change doesn't treat the removed track as the previous one.
        if (hoveredTrack == track)
            hoveredTrack = null;
    }

    void OnTrackPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(TrackViewModel.IsVisible))
            return;

        ApplyTrackVisibility((TrackViewModel)sender!);
        mapControl.RefreshGraphics();
    }

    void ApplyTrackVisibility(TrackViewModel track)
    {
        if (!trackLayers.TryGetValue(track, out var layers))
            return;

        // In focus mode only the selected track stays shown, and only if it is visible itself.
        bool isVisible = track.IsVisible
            && (!viewModel.IsFocusModeActive || track == viewModel.SelectedTrack);

        layers.Line.Enabled = isVisible;
        layers.Segments.Enabled = isVisible;
        layers.Waypoints.Enabled = isVisible;
    }

    void ApplyFocusMode()
    {
        foreach (var track in trackLayers.Keys)
            ApplyTrackVisibility(track);
        mapControl.RefreshGraphics();
    }

    void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(MainViewModel.SelectedTrack):
                ApplySelectedTrack();
                break;
            case nameof(MainViewModel.SelectedSegment):
                ApplySelectedSegment();
                break;
            case nameof(MainViewModel.SelectedWaypoint):
                ApplySelectedWaypoint();
                break;
            case nameof(MainViewModel.IsOpenStreetMapSelected) when viewModel.IsOpenStreetMapSelected:
                SwapBaseMap(BaseMaps.CreateOpenStreetMap());
                break;
            case nameof(MainViewModel.IsSwisstopoSelected) when viewModel.IsSwisstopoSelected:
                SwapBaseMap(BaseMaps.CreateSwisstopo());
                break;
            case nameof(MainViewModel.IsFocusModeActive):
                ApplyFocusMode();
                break;
            case nameof(MainViewModel.TrackTransparency):
                RedrawAllTrackLines();
                RedrawAllSegments();
                RedrawAllWaypoints();
                mapControl.RefreshGraphics();
                break;
        }
    }

    void SwapBaseMap(ILayer newBaseMapLayer)
    {
        // The new base map is inserted at index 0, below every track and preview layer, before the
        // old one is removed.
        map.Layers.Insert(0, newBaseMapLayer);
        map.Layers.Remove(baseMapLayer);
        baseMapLayer = newBaseMapLayer;
    }

    void ApplySelectedTrack()
    {
        // The old track needs a redraw to drop its highlight, not just the new one
        RedrawAllTrackLines();

        var track = viewModel.SelectedTrack;
        if (track is not null)
        {
            BringTrackToFront(track);
            CenterOnTrackIfOutOfView(track);
        }

        if (viewModel.IsFocusModeActive)
            ApplyFocusMode();

        mapControl.RefreshGraphics();
    }

    void RedrawAllTrackLines()
    {
        foreach (var track in trackLayers.Keys)
            RedrawTrackLine(track);
    }

    void RedrawAllSegments()
    {
        foreach (var track in trackLayers.Keys)
            RedrawSegments(track);
    }

    void RedrawAllWaypoints()
    {
        foreach (var track in trackLayers.Keys)
            RedrawWaypoints(track);
    }

    /// <summary>
    /// Re-centers the viewport onto the track's extent, at the current zoom level, only when the
    /// track isn't already visible — zooming into an already-framed track would be unexpected.
    /// </summary>
    void CenterOnTrackIfOutOfView(TrackViewModel track)
    {
        if (!trackLayers.TryGetValue(track, out var layers) || layers.Line.Extent is not { } extent)
            return;
        // Selecting a track pans only when it is entirely off screen, keeping the current zoom.
        if (map.Navigator.Viewport.ToExtent()!.Intersects(extent))
            return;

        map.Navigator.CenterOn(extent.Centroid, CenterOnSelectionDurationMs);
    }

    void ZoomToSelectedTrack()
    {
        if (viewModel.SelectedTrack is not { } track
            || !trackLayers.TryGetValue(track, out var layers)
            || layers.Line.Extent is not { } extent)
            return;

        map.Navigator.ZoomToBox(extent, duration: CenterOnSelectionDurationMs);
    }

    /// <summary>Centers on a <see cref="MapSearchService"/> result: fits its bounding box when one was provided, otherwise pans to the point at the current zoom level.</summary>
    void CenterOnMapSearchResult(MapSearchResult result)
    {
        if (result.BoundingBox is { } box)
        {
            // FromLonLat takes longitude first. The box corners become Spherical Mercator meters.
            var (west, south) = SphericalMercator.FromLonLat(box.West, box.South);
            var (east, north) = SphericalMercator.FromLonLat(box.East, box.North);
            map.Navigator.ZoomToBox(new MRect(west, south, east, north));
        }
        else
        {
            var (x, y) = SphericalMercator.FromLonLat(result.Lon, result.Lat);
            map.Navigator.CenterOn(x, y);
        }
    }

    void BringTrackToFront(TrackViewModel track)
    {
        if (!trackLayers.TryGetValue(track, out var layers))
            return;

        // Each layer is removed before being re-added, so it ends up once, at the top. Line,
        // segments, waypoints keep their bottom-to-top order.
        map.Layers.Remove(layers.Line);
        map.Layers.Remove(layers.Segments);
        map.Layers.Remove(layers.Waypoints);
        map.Layers.Add(layers.Line, 0);
        map.Layers.Add(layers.Segments, 0);
        map.Layers.Add(layers.Waypoints, 0);

        // Keep drag preview and elevation-hover above the tracks
        map.Layers.Remove(segmentPickPreviewLayer);
        map.Layers.Add(segmentPickPreviewLayer, 0);
        map.Layers.Remove(elevationHoverLayer);
        map.Layers.Add(elevationHoverLayer, 0);
    }

    /// <summary>
    /// Only the segment-layer features can change here: the line and waypoint layers
    /// are independent of the selected segment, so they aren't redrawn.
    /// </summary>
    void ApplySelectedSegment()
    {
        // Redraw both the previously and newly selected segments' tracks, to highlight the newly
        // selected segment and remove the old highlight
        var previouslyApplied = appliedSelectedSegment;
        // The previously applied value is remembered here, because by the time the change event
        // fires the view model already holds only the new one.
        appliedSelectedSegment = viewModel.SelectedSegment;

        // The old and new segments may belong to different tracks. Each owner's segment layer is
        // redrawn, and the same track may be redrawn twice.
        if (previouslyApplied?.Owner is { } previousTrack)
            RedrawSegments(previousTrack);
        if (appliedSelectedSegment?.Owner is { } newTrack)
            RedrawSegments(newTrack);

        mapControl.RefreshGraphics();
    }

    /// <summary>
    /// Only the waypoint-layer features can change here: the line and segment layers
    /// are independent of the selected waypoint, so they aren't redrawn.
    /// </summary>
    void ApplySelectedWaypoint()
    {
        // Same reasoning as ApplySelectedSegment: both old and new owner need a redraw
        var previouslyApplied = appliedSelectedWaypoint;
        appliedSelectedWaypoint = viewModel.SelectedWaypoint;

        if (previouslyApplied?.Owner is { } previousTrack)
            RedrawWaypoints(previousTrack);
        if (appliedSelectedWaypoint?.Owner is { } newTrack)
            RedrawWaypoints(newTrack);

        mapControl.RefreshGraphics();
    }

    void RedrawTrackLine(TrackViewModel track)
    {
        if (!trackLayers.TryGetValue(track, out var layers))
            return;

        bool isHighlighted = track == hoveredTrack || track == viewModel.SelectedTrack;
        double width = isHighlighted ? TrackLineHighlightedWidth : TrackLineWidth;
        // A track that is neither hovered nor selected fades only while some track is selected.
        // With transparency 0.8 it gets 0.55 × 0.8 = 0.44, and a highlighted one gets 0.8.
        double alphaFactor = (viewModel.SelectedTrack is null || isHighlighted ? 1.0 : DimmedAlphaFactor)
            * viewModel.TrackTransparency;
        var styles = CreateLineStyles(layers.BaseColor, width, alphaFactor);

        // Simplify once, shared across all (possibly break-split) runs, and only for the
        // current resolution. Track.WorldCoordinates keeps the original
        // points for distance calculations and coordinate snapping.
        var tolerance = map.Navigator.Viewport.Resolution * SimplifyToleranceScreenPixels;

        // The track is split at its break indices, so the stretches across a break are never drawn.
        var runs = MapGeometry.SplitAtBreaks(track.Track.WorldCoordinates, track.Track.BreakIndices);
        // One feature per run, so no line joins the two sides of a break.
        layers.Line.Features = runs
            .Select(run => new GeometryFeature(new LineString(
                MapGeometry.Simplify(run, tolerance).Select(c => new Coordinate(c.X, c.Y)).ToArray()))
            {
                Styles = styles,
            })
            .ToArray();
    }

    void RedrawSegments(TrackViewModel track)
    {
        if (!trackLayers.TryGetValue(track, out var layers))
            return;

        double alphaFactor = viewModel.TrackTransparency;
        var features = track.Segments.Select(segment =>
        {
            bool isHighlighted = segment == hoveredSegment || segment == viewModel.SelectedSegment;
            if (segment.IsPoint)
            {
                // A single-point segment is drawn as a dot marker in the segment color.
                double scale = isHighlighted ? DotMarkerHighlightedScale : DotMarkerScale;
                // A point segment is placed at its StartIndex vertex.
                return CreateDotMarkerFeature(track.Track.WorldCoordinates[segment.StartIndex], SegmentColor, scale, alphaFactor);
            }

            // The segment spans StartIndex to EndIndex inclusive: 5..9 gives five coordinates.
            var coordinates = track.Track.WorldCoordinates.Skip(segment.StartIndex)
                .Take(segment.EndIndex - segment.StartIndex + 1)
                .Select(c => new Coordinate(c.X, c.Y)).ToArray();
            double width = isHighlighted ? SegmentLineHighlightedWidth : SegmentLineWidth;
            return new GeometryFeature(new LineString(coordinates))
            {
                Styles = CreateLineStyles(SegmentColor, width, alphaFactor),
            };
        });
        layers.Segments.Features = features.ToArray();
    }

    void RedrawWaypoints(TrackViewModel track)
    {
        if (!trackLayers.TryGetValue(track, out var layers))
            return;

        double alphaFactor = viewModel.TrackTransparency;
        layers.Waypoints.Features = track.Waypoints.Select(waypoint =>
        {
            bool isHighlighted = waypoint == hoveredWaypoint || waypoint == viewModel.SelectedWaypoint;
            double scale = isHighlighted ? DotMarkerHighlightedScale : DotMarkerScale;
            // The per-track color keeps waypoints visually associated with their own track.
            return CreateDotMarkerFeature(waypoint.Waypoint.WorldCoordinate, layers.BaseColor, scale, alphaFactor);
        }).ToArray();
    }

    void SetHoveredTrack(TrackViewModel? track)
    {
        if (track == hoveredTrack)
            return;

        var previous = hoveredTrack;
        // Updated before redrawing, because RedrawTrackLine reads hoveredTrack to pick the width.
        hoveredTrack = track;

        if (previous is not null)
            RedrawTrackLine(previous);
        if (track is not null)
            RedrawTrackLine(track);

        mapControl.RefreshGraphics();
    }

    void SetHoveredSegment(TrackSegmentViewModel? segment)
    {
        if (segment == hoveredSegment)
            return;

        var previous = hoveredSegment;
        hoveredSegment = segment;

        // Only the segment-layer features can change here: both the line and waypoint layers
        // are independent of the hovered segment, so they don't need to be redrawn.
        if (previous?.Owner is { } previousTrack)
            RedrawSegments(previousTrack);
        if (segment?.Owner is { } newTrack)
            RedrawSegments(newTrack);

        mapControl.RefreshGraphics();
    }

    void SetHoveredWaypoint(WaypointViewModel? waypoint)
    {
        if (waypoint == hoveredWaypoint)
            return;

        var previous = hoveredWaypoint;
        hoveredWaypoint = waypoint;

        // Only the waypoint-layer features can change here: both the line and
        // segment layers are independent of the hovered waypoint, so they aren't redrawn.
        if (previous?.Owner is { } previousTrack)
            RedrawWaypoints(previousTrack);
        if (waypoint?.Owner is { } newTrack)
            RedrawWaypoints(newTrack);

        // A null waypoint closes the tooltip.
        waypointToolTip.Content = waypoint?.Header;
        waypointToolTip.IsOpen = waypoint is not null;

        mapControl.RefreshGraphics();
    }

    void OnMouseMove(object? sender, System.Windows.Input.MouseEventArgs e)
    {
        Point screenPosition = e.GetPosition(mapControl);
        var world = map.Navigator.Viewport.ScreenToWorld(screenPosition.X, screenPosition.Y);
        // ToLonLat returns longitude first, while the status is formatted latitude first.
        var (lon, lat) = SphericalMercator.ToLonLat(world.X, world.Y);
        UpdateMouseStatus(lat, lon);

        if (isPickingSegment)
        {
            // Suppress Mapsui's own pan handling while the drag is active, so a
            // segment drag doesn't fight Mapsui's single-button pan gesture.
            if (pendingSegmentStartIndex >= 0)
                e.Handled = true;
            UpdateSegmentPickPreview(world.X, world.Y);
            return;
        }

        UpdateHoverCandidates(world.X, world.Y);
    }

    void OnMouseLeave(object? sender, System.Windows.Input.MouseEventArgs e)
    {
        hoverTrackCandidates.Clear();
        SetHoveredTrack(null);
        hoverSegmentCandidates.Clear();
        SetHoveredSegment(null);
        hoverWaypointCandidates.Clear();
        SetHoveredWaypoint(null);

        elevationQueryTimer.Stop();
        // Cancelled here so an elevation result still in flight cannot refill the status text that
        // is cleared just below.
        elevationCancellation?.Cancel();
        viewModel.MouseStatusText = null;
    }

    void UpdateMouseStatus(double lat, double lon)
    {
        // Coordinates alone come synchronously; elevation fills in once its request completes.
        viewModel.MouseStatusText = FormatMouseStatus(lat, lon, null);

        pendingElevationLat = lat;
        pendingElevationLon = lon;
        elevationQueryTimer.Stop();
        // A request still in flight is for the old position; cancelled so it cannot overwrite this.
        elevationCancellation?.Cancel();
        // Restarting on every move delays the lookup until the mouse has rested for the whole
        // debounce interval.
        elevationQueryTimer.Start();
    }

    async System.Threading.Tasks.Task QueryElevationAsync(double lat, double lon)
    {
        // Cancelling the previous source marks its request as stale. If that request completes
        // later, its own check returns instead of overwriting newer text.
        elevationCancellation?.Cancel();
        var cancellation = new System.Threading.CancellationTokenSource();
        elevationCancellation = cancellation;

        double? elevation = await ElevationService.GetElevationAsync(lat, lon, cancellation.Token);
        // Ignore a stale result if the cursor has already moved on to a new position.
        if (cancellation.IsCancellationRequested)
            return;

        viewModel.MouseStatusText = FormatMouseStatus(lat, lon, elevation);
    }

    static string FormatMouseStatus(double lat, double lon, double? elevation)
    {
        var coordinates = $"{lat:F5}°, {lon:F5}°";
        // F0 rounds elevation to whole meters. Without a value, only the coordinates are shown.
        return elevation is { } value ? $"{coordinates} · {value:F0} m ü. M." : coordinates;
    }

    void UpdateHoverCandidates(double x, double y)
    {
        // Screen tolerance becomes world distance: 18 px at 10 m/px is 180 m.
        double toleranceWorld = HoverTolerancePixels * map.Navigator.Viewport.Resolution;

        hoverTrackCandidates.Clear();
        // Candidates are sorted nearest first, so index 0 is the hovered item. The full list is
        // kept for the tap handler's disambiguation menus. Only tracks whose layers are drawn count,
        // so hidden tracks and, in focus mode, all but the selected one are skipped.
        hoverTrackCandidates.AddRange(trackLayers.Keys
            .Where(t => trackLayers[t].Line.Enabled)
            .Select(t => (Track: t, Distance: MapGeometry.DistanceToPolyline(t.Track.WorldCoordinates, t.Track.BreakIndices, x, y)))
            .Where(m => m.Distance <= toleranceWorld)
            .OrderBy(m => m.Distance)
            .Select(m => m.Track));
        SetHoveredTrack(hoverTrackCandidates.Count > 0 ? hoverTrackCandidates[0] : null);

        hoverSegmentCandidates.Clear();
        hoverSegmentCandidates.AddRange(trackLayers.Keys
            .Where(t => trackLayers[t].Line.Enabled)
            .SelectMany(t => t.Segments)
            .Select(s => (Segment: s, Distance: MapGeometry.DistanceToTrackSegment(s.Segment, x, y)))
            .Where(m => m.Distance <= toleranceWorld)
            .OrderBy(m => m.Distance)
            .Select(m => m.Segment));
        SetHoveredSegment(hoverSegmentCandidates.Count > 0 ? hoverSegmentCandidates[0] : null);

        hoverWaypointCandidates.Clear();
        hoverWaypointCandidates.AddRange(trackLayers.Keys
            .Where(t => trackLayers[t].Line.Enabled)
            .SelectMany(t => t.Waypoints)
            .Select(w => (Waypoint: w, Distance: MapGeometry.DistanceToPoint(w.Waypoint.WorldCoordinate, x, y)))
            .Where(m => m.Distance <= toleranceWorld)
            .OrderBy(m => m.Distance)
            .Select(m => m.Waypoint));
        SetHoveredWaypoint(hoverWaypointCandidates.Count > 0 ? hoverWaypointCandidates[0] : null);
    }

    void OnMapTapped(object? sender, MapEventArgs e)
    {
        // Segment picking uses the LeftMouseDown/LeftMouseUp drag instead,
        // while isPickingSegment.
        if (isPickingSegment || e.WorldPosition is not { } world)
            return;

        // Waypoints take priority over tracks. A tap near nothing clears the track selection.
        // Several tracks within tolerance open a menu instead of guessing.
        if (hoverWaypointCandidates.Count == 1)
        {
            SelectTrackThenWaypoint(hoverWaypointCandidates[0]);
        }
        else if (hoverWaypointCandidates.Count > 1)
        {
            ShowWaypointDisambiguationMenu(hoverWaypointCandidates);
        }
        else if (hoverTrackCandidates.Count == 0)
        {
            viewModel.SelectedTrack = null;
        }
        else if (hoverTrackCandidates.Count == 1)
        {
            SelectTrackThenSegment(hoverTrackCandidates[0], world.X, world.Y);
        }
        else
        {
            ShowTrackDisambiguationMenu(world.X, world.Y);
        }
    }

    void SelectTrackThenWaypoint(WaypointViewModel waypoint)
    {
        // The owning track is set before the waypoint.
        viewModel.SelectedTrack = waypoint.Owner;
        viewModel.SelectedWaypoint = waypoint;
    }

    void ShowWaypointDisambiguationMenu(List<WaypointViewModel> candidates)
    {
        var menu = new ContextMenu();
        foreach (var waypoint in candidates)
        {
            MenuItem item = new() { Header = waypoint.Header };
            item.MouseEnter += (_, _) => SetHoveredWaypoint(waypoint);
            item.Click += (_, _) => SelectTrackThenWaypoint(waypoint);
            menu.Items.Add(item);
        }

        menu.PlacementTarget = mapControl;
        menu.IsOpen = true;
    }

    void SelectTrackThenSegment(TrackViewModel track, double x, double y)
    {
        viewModel.SelectedTrack = track;
        ResolveSegmentSelection(track, x, y);
    }

    void ShowTrackDisambiguationMenu(double x, double y)
    {
        var menu = new ContextMenu();
        foreach (var track in hoverTrackCandidates)
        {
            MenuItem item = new() { Header = track.Name };
            // Hovering a menu entry highlights its track on the map, so the entries can be told
            // apart.
            item.MouseEnter += (_, _) => SetHoveredTrack(track);
            // x and y are captured from the tap, so a later menu click resolves segments at the
            // tapped spot, not where the mouse is then.
            item.Click += (_, _) => SelectTrackThenSegment(track, x, y);
            menu.Items.Add(item);
        }

        menu.PlacementTarget = mapControl;
        menu.IsOpen = true;
    }

    void ResolveSegmentSelection(TrackViewModel track, double x, double y)
    {
        double toleranceWorld = HoverTolerancePixels * map.Navigator.Viewport.Resolution;
        var segmentCandidates = track.Segments
            .Select(s => (Segment: s, Distance: MapGeometry.DistanceToTrackSegment(s.Segment, x, y)))
            .Where(m => m.Distance <= toleranceWorld)
            .OrderBy(m => m.Distance)
            .Select(m => m.Segment)
            .ToList();

        // No segment near the tap clears the segment selection. Several open a menu, as with
        // tracks.
        if (segmentCandidates.Count == 0)
            viewModel.SelectedSegment = null;
        else if (segmentCandidates.Count == 1)
            viewModel.SelectedSegment = segmentCandidates[0];
        else
            ShowSegmentDisambiguationMenu(segmentCandidates);
    }

    void ShowSegmentDisambiguationMenu(List<TrackSegmentViewModel> candidates)
    {
        var menu = new ContextMenu();
        foreach (var segment in candidates)
        {
            MenuItem item = new() { Header = segment.Header };
            item.MouseEnter += (_, _) => SetHoveredSegment(segment);
            item.Click += (_, _) => viewModel.SelectedSegment = segment;
            menu.Items.Add(item);
        }

        menu.PlacementTarget = mapControl;
        menu.IsOpen = true;
    }

    /// <summary>
    /// Starts drag segment picking on the selected track, if there is one.
    /// </summary>
    void BeginSegmentPick()
    {
        // Any lastCreatedSegment is kept, so Escape can still undo it (see HandleSegmentPickEscape)
        if (viewModel.SelectedTrack is null)
            return;
        isPickingSegment = true;
        pendingSegmentStartIndex = -1;
        viewModel.SegmentPickButtonText = "Click and drag along the track...";
    }

    void CancelSegmentPicking()
    {
        isPickingSegment = false;
        pendingSegmentStartIndex = -1;
        viewModel.SegmentPickButtonText = "_Mark Segment on Map...";
        segmentPickPreviewLayer.Features = [];
        mapControl.ReleaseMouseCapture();
        mapControl.RefreshGraphics();
    }

    void OnMouseLeftButtonDown(object? sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Only while picking, before a start point is set, and with a track selected.
        if (!isPickingSegment || pendingSegmentStartIndex >= 0 || viewModel.SelectedTrack is not { } track)
            return;

        Point screenPosition = e.GetPosition(mapControl);
        var world = map.Navigator.Viewport.ScreenToWorld(screenPosition.X, screenPosition.Y);

        // Ignore drags that don't start on the selected track at all
        var worldCoordinates = track.Track.WorldCoordinates;
        double toleranceWorld = HoverTolerancePixels * map.Navigator.Viewport.Resolution;
        // Too far from the selected track, the press falls through to Mapsui and pans instead of
        // starting a segment.
        if (MapGeometry.DistanceToPolyline(worldCoordinates, track.Track.BreakIndices, world.X, world.Y) > toleranceWorld)
            return;

        // The start snaps to the nearest track vertex, not to the pressed position.
        pendingSegmentStartIndex = MapGeometry.FindNearestPointIndex(worldCoordinates, world.X, world.Y);
        viewModel.SegmentPickButtonText = "Drag to the end point...";
        UpdateSegmentPickPreview(world.X, world.Y);

        // Captured so the button-up arrives here even if released outside the control.
        // CancelSegmentPicking releases the capture.
        mapControl.CaptureMouse();
        e.Handled = true;
    }

    void OnMouseLeftButtonUp(object? sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (pendingSegmentStartIndex < 0)
            return;

        e.Handled = true;

        var track = viewModel.SelectedTrack;
        // Saved before CancelSegmentPicking resets pendingSegmentStartIndex to -1.
        var startIndex = pendingSegmentStartIndex;

        Point screenPosition = e.GetPosition(mapControl);
        var world = map.Navigator.Viewport.ScreenToWorld(screenPosition.X, screenPosition.Y);

        CancelSegmentPicking();

        if (track is null)
            return;

        int endIndex = MapGeometry.FindNearestPointIndex(track.Track.WorldCoordinates, world.X, world.Y);
        // Dragging backwards is allowed: a start at 40 and end at 12 creates the segment 12..40.
        int start = Math.Min(startIndex, endIndex);
        int end = Math.Max(startIndex, endIndex);
        // Kept so an immediate Escape can undo this segment while it is still selected.
        lastCreatedSegment = track.AddSegment(start, end);
        viewModel.SelectedSegment = lastCreatedSegment;
    }

    /// <summary>
    /// Escape cancels an in-progress segment pick; otherwise undoes a segment that was just
    /// created by picking, while it's still the selected one. Returns false when there's
    /// nothing for Escape to cancel, letting the keystroke through.
    /// </summary>
    bool HandleSegmentPickEscape()
    {
        if (isPickingSegment)
        {
            CancelSegmentPicking();
            return true;
        }

        // The undo applies only while the created segment is still selected. Selecting anything
        // else turns Escape into a normal keystroke.
        if (lastCreatedSegment is { } created && viewModel.SelectedSegment == created)
        {
            // Cleared first, so a second Escape doesn't try to remove the same segment again.
            lastCreatedSegment = null;
            created.Owner.RemoveSegment(created);
            return true;
        }

        return false;
    }

    /// <summary>Draws the in-progress segment pick: the snapped point marker always, plus
    /// the snapped segment from the start point once one has been committed.</summary>
    void UpdateSegmentPickPreview(double x, double y)
    {
        if (viewModel.SelectedTrack is not { } track)
            return;

        var worldCoordinates = track.Track.WorldCoordinates;

        if (pendingSegmentStartIndex < 0)
        {
            // Hovering, before the first mouse-down: just show where it would snap to,
            // only while actually near the track.
            double toleranceWorld = HoverTolerancePixels * map.Navigator.Viewport.Resolution;
            if (MapGeometry.DistanceToPolyline(worldCoordinates, track.Track.BreakIndices, x, y) > toleranceWorld)
            {
                // Refreshes only if a preview was showing, so moving the mouse away from the track
                // doesn't redraw on every event.
                if (segmentPickPreviewLayer.Features.Any())
                {
                    segmentPickPreviewLayer.Features = [];
                    mapControl.RefreshGraphics();
                }
                return;
            }

            var hoveredIndex = MapGeometry.FindNearestPointIndex(worldCoordinates, x, y);
            segmentPickPreviewLayer.Features = [CreatePointMarkerFeature(worldCoordinates[hoveredIndex])];
            mapControl.RefreshGraphics();
            return;
        }

        // Being dragged out from pendingSegmentStartIndex
        var currentEndIndex = MapGeometry.FindNearestPointIndex(worldCoordinates, x, y);
        var begin = Math.Min(pendingSegmentStartIndex, currentEndIndex);
        var end = Math.Max(pendingSegmentStartIndex, currentEndIndex);

        var features = new List<IFeature>();

        // Always the start point marker, distinct from the snapped segment line
        // drawn once the drag moves to a different point
        features.Add(CreatePointMarkerFeature(worldCoordinates[pendingSegmentStartIndex]));

        // Only once the drag has moved to a different snapped point.
        if (end > begin)
        {
            // Inclusive of both ends: begin 5 and end 9 take five points.
            var coordinates = worldCoordinates.Skip(begin).Take(end - begin + 1)
                .Select(c => new Coordinate(c.X, c.Y)).ToArray();
            features.Add(new GeometryFeature(new LineString(coordinates))
            {
                Styles = CreateLineStyles(SegmentColor, SegmentLineHighlightedWidth),
            });
        }

        segmentPickPreviewLayer.Features = features;
        mapControl.RefreshGraphics();
    }

    /// <summary>Segment pick marker: a blue dot over a soft white halo.</summary>
    static GeometryFeature CreatePointMarkerFeature((double X, double Y) coordinate)
    {
        return new GeometryFeature(new NetTopologySuite.Geometries.Point(coordinate.X, coordinate.Y))
        {
            Styles =
            [
                new SymbolStyle
                {
                    SymbolType = SymbolType.Ellipse,
                    Fill = new Brush(MarkerHaloColor),
                    SymbolScale = 0.22,
                },
                new SymbolStyle
                {
                    SymbolType = SymbolType.Ellipse,
                    Fill = new Brush(MarkerAccentColor),
                    Outline = new Pen(Color.White, 1.5),
                    SymbolScale = 0.12,
                },
            ],
        };
    }

    /// <summary>
    /// Updates the elevation profile hover cross marker, or clears it when hovering ended.
    /// Kept separate from <see cref="segmentPickPreviewLayer"/> so the two interactions can't
    /// interfere with each other.
    /// </summary>
    void SetElevationHoverPosition((double X, double Y)? position)
    {
        // A null position clears the marker.
        elevationHoverLayer.Features = position is { } coordinate
            ? CreateCrossMarkerFeatures(coordinate)
            : [];
        mapControl.RefreshGraphics();
    }

    IEnumerable<IFeature> CreateCrossMarkerFeatures((double X, double Y) coordinate)
    {
        // Same arm length on screen at every resolution.
        double arm = ElevationHoverMarkerHalfSizePixels * map.Navigator.Viewport.Resolution;

        var styles = CreateLineStyles(MarkerAccentColor, ElevationHoverMarkerLineWidth);
        return
        [
            new GeometryFeature(new LineString(
                [new Coordinate(coordinate.X - arm, coordinate.Y - arm), new Coordinate(coordinate.X + arm, coordinate.Y + arm)]))
            {
                Styles = styles,
            },
            new GeometryFeature(new LineString(
                [new Coordinate(coordinate.X - arm, coordinate.Y + arm), new Coordinate(coordinate.X + arm, coordinate.Y - arm)]))
            {
                Styles = styles,
            },
        ];
    }

    /// <summary>
    /// A light casing under a full-color line restores the road-style boundary that a plain
    /// single-color line loses against OpenStreetMap's similarly-hued neutral streets.
    /// </summary>
    IStyle[] CreateLineStyles(Color color, double width, double alphaFactor = 1)
    {
        var top = new VectorStyle { Line = CreatePen(color, width), Opacity = (float)alphaFactor };

        // Any alpha below 1 drops the casing, so the light casing cannot show through a faded
        // line. Coarse resolutions drop it too.
        if (alphaFactor < 1 || map.Navigator.Viewport.Resolution >= CasingMaxResolution)
            return [top];

        // The casing is wider by CasingExtraWidth and comes first in the array, so it is drawn
        // beneath the colored line. A 2.5 px line gets a 5 px casing.
        var casing = new VectorStyle { Line = CreatePen(CasingColor, width + CasingExtraWidth) };
        return [casing, top];
    }

    /// <summary>Pen with round caps and joins.</summary>
    static Pen CreatePen(Color color, double width) => new(color, width)
    {
        PenStrokeCap = PenStrokeCap.Round,
        StrokeJoin = StrokeJoin.Round,
    };

    /// <summary>
    /// Copies the WPF channels one to one, alpha included.
    /// </summary>
    static Color ToMapsuiColor(System.Windows.Media.Color color) => new(color.R, color.G, color.B, color.A);

    /// <summary>
    /// The base color is stored once per track so redraws don't convert it again.
    /// </summary>
    private sealed record TrackLayers(MemoryLayer Line, MemoryLayer Segments, MemoryLayer Waypoints, Color BaseColor);
}
