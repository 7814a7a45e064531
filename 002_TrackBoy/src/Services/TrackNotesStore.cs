/*
 * Keeps each track's notes as JSON in a sidecar file beside its GPX file. Loading falls back to an
 * empty TrackNotes.
 */
using System.IO;
using System.Text.Json;
using TrackBoy.Models;

namespace TrackBoy.Services;

internal static class TrackNotesStore
{
    public static TrackNotes Load(string gpxFilePath)
    {
        var notesPath = GetNotesFilePath(gpxFilePath);
        if (!File.Exists(notesPath))
            return new TrackNotes();

        // A missing file, a JSON null literal, or any read or parse error all yield empty notes,
        // so a damaged sidecar never blocks loading its track.
        try
        {
            var json = File.ReadAllText(notesPath);
            return JsonSerializer.Deserialize<TrackNotes>(json) ?? new TrackNotes();
        }
        catch (Exception)
        {
            return new TrackNotes();
        }
    }

    public static void Save(string gpxFilePath, TrackNotes notes)
    {
        var notesPath = GetNotesFilePath(gpxFilePath);
        var json = JsonSerializer.Serialize(notes, new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(notesPath, json);
    }

    /// <summary>
    /// For example, ride.gpx maps to ride.gpx.notes.json in the same folder.
    /// </summary>
    private static string GetNotesFilePath(string gpxFilePath) => gpxFilePath + ".notes.json";
}
