/*
 * Uses a named mutex to tell whether this process is the first holder of appName, and lets later
 * processes pass their command-line arguments to it over a named pipe. SendArguments only writes
 * to the pipe, so reading it happens elsewhere.
 */
using System;
using System.IO.Pipes;
using System.Threading;
using System.IO;

namespace Sofa.Util.AppLifecycle;
public class SingleInstance : IDisposable
{
    private readonly string appName;
    private readonly Mutex mutex;
    public bool IsFirstInstance { get; }

    private bool disposed = false;
    public SingleInstance(string appName)
    {
        this.appName = appName;
        // Initial ownership is granted only when the mutex is newly created, so isFirstInstance
        // also says whether this thread owns it.
        mutex = new Mutex(true, appName, out bool isFirstInstance);
        IsFirstInstance = isFirstInstance;
    }
    public void SendArguments(string[] args)
    {
        try
        {
            using var pipeClient = new NamedPipeClientStream(".", appName + "Pipe", PipeDirection.Out);
            // Waits at most 50 ms; if no listener appears, the exception is swallowed below and
            // the arguments are dropped.
            pipeClient.Connect(50);
            using var sw = new StreamWriter(pipeClient) { AutoFlush = true };
            foreach (var arg in args)
            {
                sw.WriteLine(arg);
            }
        }
        catch
        {
        }
    }
    ~SingleInstance() => Dispose(false);
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }
    protected virtual void Dispose(bool disposing)
    {
        if (disposed) return;

        disposed = true;

        if (disposing)
        {
            if (IsFirstInstance)
            {
                // Only the owning thread may release a mutex, so the release is skipped when
                // another process created it.
                mutex.ReleaseMutex();
            }
            mutex.Dispose();
        }
    }
}
