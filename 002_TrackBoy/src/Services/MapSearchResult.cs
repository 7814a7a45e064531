/*
 * Immutable value records describing a map search hit and the area it covers.
 */
namespace TrackBoy.Services;

/// <summary>
/// BoundingBox is nullable, so a hit may carry only a point.
/// </summary>
internal readonly record struct MapSearchResult(
	string DisplayName,
	double Lat,
	double Lon,
	MapSearchBoundingBox? BoundingBox
);

internal readonly record struct MapSearchBoundingBox(
	double South,
	double North,
	double West,
	double East
);
