/*
 * Immutable pair of a loaded Track and an optional unreadable file name.
 */
using TrackBoy.Models;

namespace TrackBoy.Services;

internal readonly record struct TrackLoadResult(
	Track Track,
	string? UnreadableFileName
);
