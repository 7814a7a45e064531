namespace TrackBoy.Services;

internal static class TrackPalette
{
    public static readonly (byte R, byte G, byte B)[] Colors = new (byte R, byte G, byte B)[]
    {
        (230, 90, 78),   // muted coral
        (69, 123, 157),  // muted blue
        (42, 157, 143),  // muted teal
        (224, 142, 69),  // muted orange
        (123, 109, 141), // muted purple
        (88, 129, 87)    // muted sage green
    };

    /// <summary>
    /// Colours repeat every six tracks: index 7 gives muted blue. A negative index gives a negative
    /// remainder and throws.
    /// </summary>
    public static (byte R, byte G, byte B) ForIndex(int index) => Colors[index % Colors.Length];
}
