namespace Sofa.Util.Keys;

/// <summary>
/// A comparison key built from an ordered list of values, compared part by part.
/// </summary>
public sealed class Key(params IComparable?[] parts)
{
    private readonly IComparable?[] parts = parts;

    /// <summary>
    /// Orders a null key first, then compares part by part with each part's CompareTo (a null part
    /// before any value); on an equal prefix the shorter key comes first.
    /// </summary>
    public static int Compare(Key? x, Key? y)
    {
        if (ReferenceEquals(x, y)) return 0;
        if (x is null) return -1;
        if (y is null) return 1;

        int count = Math.Min(x.parts.Length, y.parts.Length);
        for (int i = 0; i < count; i++)
        {
            IComparable? a = x.parts[i];
            IComparable? b = y.parts[i];
            int result = a is null ? (b is null ? 0 : -1) : (b is null ? 1 : a.CompareTo(b));
            if (result != 0) return result;
        }
        return x.parts.Length.CompareTo(y.parts.Length);
    }
}
