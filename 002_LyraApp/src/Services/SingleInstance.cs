/*
 * Keeps one running copy per user (per settings folder). The first start takes a named mutex and listens on a named
 * pipe; a second start finds the mutex taken, knocks on the pipe and ends, and the first copy
 * raises ActivationRequested (on the pipe's thread).
 */
using System.IO.Pipes;

namespace Lyra.App.Services;

public static class SingleInstance
{
    private static readonly string Name = "Lyra.SingleInstance." +
        Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(Lyra.Core.LyraPaths.SettingsFile)))[..16];

    public static event EventHandler? ActivationRequested;

    /// <summary>The guard of this run, or null when another copy already runs.</summary>
    public static IDisposable? TryAcquire()
    {
        var mutex = new Mutex(true, Name, out var created);
        if (!created)
        {
            mutex.Dispose();
            return null;
        }
        var listening = new CancellationTokenSource();
        _ = Task.Run(() => Listen(listening.Token));
        return new Guard(mutex, listening);
    }

    /// <summary>Asks the running copy to come to the front; does nothing when none answers.</summary>
    public static void ActivateRunning()
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", Name, PipeDirection.Out);
            pipe.Connect(2000);
            pipe.WriteByte(1);
        }
        catch (Exception e) when (e is TimeoutException or IOException) { }
    }

    private static async Task Listen(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try
            {
                await using var pipe = new NamedPipeServerStream(Name, PipeDirection.In, 1);
                await pipe.WaitForConnectionAsync(token);
                ActivationRequested?.Invoke(null, EventArgs.Empty);
            }
            catch (OperationCanceledException) { return; }
            catch (IOException) { await Task.Delay(200, CancellationToken.None); }
        }
    }

    private sealed class Guard(Mutex mutex, CancellationTokenSource listening) : IDisposable
    {
        public void Dispose()
        {
            listening.Cancel();
            mutex.ReleaseMutex();
            mutex.Dispose();
        }
    }
}
