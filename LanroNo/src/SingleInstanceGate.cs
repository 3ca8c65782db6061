using System.IO.Pipes;

namespace LanroNo;

/// <summary>
/// Keeps the app to one instance per user. A named mutex decides which launch is the primary; a
/// later launch signals the primary through a named pipe so it can show its window.
/// </summary>
public sealed class SingleInstanceGate : IDisposable
{
    private readonly Mutex _mutex;
    private readonly string _pipeName;
    private readonly CancellationTokenSource _stop = new();

    public SingleInstanceGate(string name)
    {
        var id = $"{name}-{Environment.UserName}";
        _pipeName = id + "-activate";
        _mutex = new Mutex(true, @"Local\" + id, out var createdNew);
        IsPrimary = createdNew;
    }

    /// <summary>True for the launch that created the mutex, and so owns it.</summary>
    public bool IsPrimary { get; }

    /// <summary>
    /// Connecting is the signal. A primary that is closing or not listening yet is not waited for
    /// longer than two seconds.
    /// </summary>
    public void SignalExistingInstance()
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", _pipeName, PipeDirection.Out);
            pipe.Connect(2000);
        }
        catch (Exception) { /* nothing to show it to */ }
    }

    /// <summary>
    /// Calls onActivation once per signal, on a background thread, until the gate is disposed.
    /// </summary>
    public void ListenForActivation(Action onActivation)
    {
        var stop = _stop.Token;
        // Listening before this returns, so a launch right after this one's start is heard.
        var server = Listen();
        _ = Task.Run(async () =>
        {
            try
            {
                while (true)
                {
                    var signalled = true;
                    try { await server.WaitForConnectionAsync(stop); }
                    catch (IOException) { signalled = false; /* a caller that left at once */ }
                    // The next instance listens before this one closes, so a launch that follows
                    // at once is not lost.
                    var next = Listen();
                    await server.DisposeAsync();
                    server = next;
                    if (signalled) onActivation();
                }
            }
            catch (OperationCanceledException) { }
            finally { await server.DisposeAsync(); }
        });
    }

    private NamedPipeServerStream Listen() => new(_pipeName, PipeDirection.In,
        NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);

    /// <summary>Stops listening and releases the mutex, so a new launch becomes the primary.</summary>
    public void Dispose()
    {
        _stop.Cancel();
        if (IsPrimary) _mutex.ReleaseMutex();
        _mutex.Dispose();
    }
}
