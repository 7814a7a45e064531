/*
 * Tests the single-instance lock and argument forwarding, each under a fresh GUID-based name so
 * that tests running in parallel, or leftovers of earlier runs, never share a name.
 */
using Sofa.Util.AppLifecycle;

namespace Sofa.Util.Tests;

public class SingleInstanceTests
{
    [Fact]
    public void SecondInstanceOfSameNameIsNotFirst()
    {
        string name = "SofaUtilTest" + Guid.NewGuid().ToString("N");
        using var first = new SingleInstance(name);
        using var second = new SingleInstance(name);

        Assert.True(first.IsFirstInstance);
        Assert.False(second.IsFirstInstance);
    }

    [Fact]
    public async Task SendArgumentsReachesServerCallbackOneArgumentPerLine()
    {
        string name = "SofaUtilTest" + Guid.NewGuid().ToString("N");
        // RunContinuationsAsynchronously keeps the awaiting test from resuming on the server's
        // thread inside TrySetResult.
        var received = new TaskCompletionSource<string[]>(TaskCreationOptions.RunContinuationsAsynchronously);
        var server = new SingleInstanceServer(name);
        server.Start(args =>
        {
            received.TrySetResult(args);
            return Task.CompletedTask;
        });
        using var client = new SingleInstance(name);

        // The server listens on a background task, and a send that finds no listener is dropped,
        // so the send is repeated until the callback has run.
        for (int attempt = 0; attempt < 50 && !received.Task.IsCompleted; attempt++)
        {
            client.SendArguments(["open", "C:\\Tracks\\a b.gpx"]);
            await Task.WhenAny(received.Task, Task.Delay(100));
        }
        server.Stop();

        // The path with a space and backslashes must arrive as one argument; the one-second
        // WaitAsync throws instead of hanging when all fifty attempts went unanswered.
        Assert.Equal(["open", "C:\\Tracks\\a b.gpx"], await received.Task.WaitAsync(TimeSpan.FromSeconds(1)));
    }
}
