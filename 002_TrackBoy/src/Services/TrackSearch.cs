using System.Text.RegularExpressions;
using System.Linq;

namespace TrackBoy.Services;

internal static partial class TrackSearch
{
    // Every filter word must be a substring of some word derived from any of the given fields.
    // Punctuation, case, and whitespace differences do not affect matching.
    public static bool Matches(string searchText, params string[] fields)
    {
        // Words are runs of letters and decimal digits, so "Mont-Blanc" becomes "Mont" and
        // "Blanc".
        var filterWords = WordPattern().Matches(searchText)
            .Select(m => m.Value)
            .ToArray();

        // Empty or punctuation-only search text matches every track.
        if (filterWords.Length == 0)
            return true;

        var corpusWords = fields
            .Where(field => field != null)
            .SelectMany(field => WordPattern().Matches(field).Select(m => m.Value))
            .ToArray();

        // Substring, not whole-word: "lake" matches "Lakeside". A field that is null is ignored
        // rather than failing.
        return filterWords.All(filterWord =>
            corpusWords.Any(corpusWord => corpusWord.Contains(filterWord, StringComparison.OrdinalIgnoreCase)));
    }

    [GeneratedRegex(@"[\p{L}\p{Nd}]+")]
    private static partial Regex WordPattern();
}
