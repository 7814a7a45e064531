// A short example of Sofa.Util: the first run prints what later runs forward to it, a later run
// forwards its arguments and exits, and a few items are sorted by their keys.
using Sofa.Util.AppLifecycle;
using Sofa.Util.Keys;

const string AppName = "SofaUtilExample";

using var instance = new SingleInstance(AppName);
if (!instance.IsFirstInstance)
{
    instance.SendArguments(args);
    Console.WriteLine($"Forwarded {args.Length} argument(s) to the first instance.");
    return;
}

var peaks = new List<Peak> { new("Jungfrau", 4158), new("Eiger", 3967), new("Mönch", 4107), new("Eiger", 3970) };
peaks.Sort();
Console.WriteLine("Sorted by name, then height: " + string.Join(", ", peaks));

var server = new SingleInstanceServer(AppName);
server.Start(forwarded =>
{
    Console.WriteLine("Received: " + string.Join(" | ", forwarded));
    return Task.CompletedTask;
});
Console.WriteLine("First instance. Run again with arguments to forward them; press Enter to stop.");
Console.ReadLine();
server.Stop();

/// <summary>
/// A mountain, ordered by its key: name, then height.
/// </summary>
internal sealed record Peak(string Name, int Height) : IKeyComparable
{
    public Key GetKey() => new(Name, Height);

    public int CompareTo(object? obj) => Key.Compare(GetKey(), (obj as IKeyComparable)?.GetKey());

    public override string ToString() => $"{Name} {Height} m";
}
