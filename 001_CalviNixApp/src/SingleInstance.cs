/*
 * Lets only one process act as the primary instance, using a named mutex and a named pipe. The
 * first process creates and owns the mutex and keeps the startup deep link in PendingUrl. It also
 * starts a background pipe server, which reads one line per connection and posts it to OnUrl on
 * the UI thread. A later process that finds the mutex already created sends its deep-link argument
 * over the pipe and reports that it is not primary.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading;
using Avalonia.Threading;

namespace CalviNix.App;

internal static class SingleInstance
{
    private const string MutexName = "CalviNix.SingleInstance.Mutex.v1";
    private const string PipeName = "CalviNix.SingleInstance.Pipe.v1";

    private static Mutex? _mutex;

    /// <summary>Fires (on UI thread) with the url for a deep link arriving via the pipe.</summary>
    public static Action<string>? OnUrl;

    /// <summary>Deep link received at process startup.</summary>
    public static string? PendingUrl { get; private set; }

    /// <summary>Returns true if this process is the primary instance. Secondary instances forward
    /// any calvinix:// URL to the primary and return false.</summary>
    public static bool TryBecomePrimary(string[] args)
    {
        // createdNew is true only for the process that created the mutex, and only that process
        // gets initial ownership.
        _mutex = new Mutex(initiallyOwned: true, MutexName, out bool createdNew);
        string? url = args.FirstOrDefault(a => a.StartsWith("calvinix://", StringComparison.OrdinalIgnoreCase));

        if (createdNew)
        {
            // PendingUrl keeps the startup link because OnUrl may not be set yet.
            StartPipeServer();
            PendingUrl = url;
            return true;
        }

        // A secondary instance without a link returns false without connecting.
        if (!string.IsNullOrEmpty(url)) SendToPrimary(url);
        return false;
    }

    private static void SendToPrimary(string url)
    {
        try
        {
            using var client = new NamedPipeClientStream(".", PipeName, PipeDirection.Out);
            // Waits up to 2000 ms; a timeout is logged rather than thrown.
            client.Connect(2000);
            using var sw = new StreamWriter(client) { AutoFlush = true };
            sw.WriteLine(url);
        }
        catch (Exception ex) { CrashLog.Write("SingleInstance.Send", ex); }
    }

    private static void StartPipeServer()
    {
        // A background thread, so it does not keep the process alive on exit.
        var t = new Thread(() =>
        {
            while (true)
            {
                try
                {
                    // One server instance at a time, recreated each loop, so clients are served
                    // one after another.
                    using var server = new NamedPipeServerStream(PipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.None);
                    server.WaitForConnection();
                    using var sr = new StreamReader(server);
                    // Only the first line is read; anything after it is discarded.
                    var msg = sr.ReadLine();
                    if (!string.IsNullOrEmpty(msg))
                    {
                        var url = msg;
                        Dispatcher.UIThread.Post(() => OnUrl?.Invoke(url));
                    }
                }
                catch (Exception ex)
                {
                    CrashLog.Write("SingleInstance.Pipe", ex);
                    // Pauses before retrying so repeated failures do not spin the loop.
                    Thread.Sleep(500);
                }
            }
        }) { IsBackground = true, Name = "CalviNix-SingleInstance" };
        t.Start();
    }
}
