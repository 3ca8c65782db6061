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
        _ = Task.Run(async () =>
        {
            while (!stop.IsCancellationRequested)
            {
                try
                {
                    await using var server = new NamedPipeServerStream(_pipeName, PipeDirection.In, 1,
                        PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                    await server.WaitForConnectionAsync(stop);
                    onActivation();
                }
                catch (OperationCanceledException) { return; }
                catch (IOException) { /* a caller that left at once; listen again */ }
            }
        });
    }

    /// <summary>Stops listening and releases the mutex, so a new launch becomes the primary.</summary>
    public void Dispose()
    {
        _stop.Cancel();
        if (IsPrimary) _mutex.ReleaseMutex();
        _mutex.Dispose();
    }
}
