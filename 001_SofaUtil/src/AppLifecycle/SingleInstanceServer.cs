/*
 * Receives argument lists from other processes over a named pipe built from the app name and
 * passes each list to a callback. Start runs the accept loop on a background task under a token
 * linked to the caller's token and to the one Stop cancels. Each pass serves one client, then
 * opens a new pipe. Cancellation ends the loop, and any other failure is ignored so the loop goes
 * on.
 */
using System.IO.Pipes;

namespace Sofa.Util.AppLifecycle;

public class SingleInstanceServer
{
    private           string appName;
    private readonly  CancellationTokenSource cts;

    public SingleInstanceServer(string appName)
    {
        this.appName=appName;
        cts = new CancellationTokenSource();
    }

    public void Start(Func<string[], Task> onArgumentsAsync, CancellationToken token = default)
    {
        CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(cts.Token, token);
        _ = Task.Run(async () =>
        {
            // Disposed when the loop ends, so its registration on the caller's token goes too.
            using (linked) await RunServerAsync(onArgumentsAsync, linked.Token);
        },CancellationToken.None);
    }

    public void Stop() => cts.Cancel();

    private async Task RunServerAsync(Func<string[], Task> onArgumentsAsync, CancellationToken token)
    {
        while(!token.IsCancellationRequested)
        {
            try
            {
                using NamedPipeServerStream server = new (appName+"Pipe", PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                await server.WaitForConnectionAsync(token);
                using StreamReader reader = new(server);
                var args = new List<string>();
                string? line=null;
                // Reads until the client closes its end, and each line becomes one argument.
                while(!reader.EndOfStream && (line=await reader.ReadLineAsync(token)) is not null)
                    args.Add(line);
                // The callback is awaited before the next connection is accepted, so its calls
                // never overlap.
                await onArgumentsAsync(args.ToArray());
            }
            catch (OperationCanceledException) { break; }
            catch { /* ignore */ }
        }
    }
}
