/*
 * Drives CrashReports against a local CrashReceiver that checks signatures made with a test key.
 * Captures write files into a queue under app data, and SendPendingAsync uploads them and removes
 * what it sent. The queue is shared by every test, so setup and teardown empty it through
 * SetEnabled(false). The upload URL comes from PC2TV_CRASH_URL, which is set per test.
 */
using System.Net;
using System.Net.Sockets;
using PC2TV.Core;
using PC2TV.Stubs;
using Xunit;

namespace PC2TV.Tests;

public sealed class CrashReportsTests : IAsyncLifetime
{
    /// <summary>
    /// The queue folder CrashReports writes to, under this run's redirected app data.
    /// </summary>
    static readonly string Queue = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PC2TV", "crash");
    CrashReceiver receiver = null!;

    /// <summary>
    /// An absent folder counts as an empty queue.
    /// </summary>
    static string[] Queued => Directory.Exists(Queue) ? Directory.GetFiles(Queue) : [];

    public async Task InitializeAsync()
    {
        CrashReports.SetEnabled(false); // what other tests may have queued
        receiver = await CrashReceiver.StartAsync("test-crash-key");
        // Sends uploads to the receiver, which accepts only reports signed with test-crash-key.
        Environment.SetEnvironmentVariable("PC2TV_CRASH_URL", receiver.Url);
    }

    public async Task DisposeAsync()
    {
        // Enabled is set back to always true before clearing, undoing the override in
        // OptingOutEmptiesTheQueue.
        CrashReports.Enabled = () => true;
        CrashReports.SetEnabled(false);
        Environment.SetEnvironmentVariable("PC2TV_CRASH_URL", null);
        await receiver.DisposeAsync();
    }

    static Exception Thrown(Exception e)
    {
        // Throwing gives the exception a stack trace, which the uploaded report's stack must not
        // lack.
        try { throw e; } catch (Exception caught) { return caught; }
    }

    [Fact]
    public async Task ACaptureIsQueuedScrubbedAndUploadedSigned()
    {
        // The message holds a home path and a LAN address, and both must be scrubbed before the
        // file is written.
        CrashReports.Capture(Thrown(new InvalidOperationException("cannot read /home/ann/Films/a.mkv from 192.168.1.20")), "test");
        var queued = File.ReadAllText(Assert.Single(Queued));
        Assert.DoesNotContain("/home/ann", queued);
        Assert.DoesNotContain("192.168.1.20", queued);

        await CrashReports.SendPendingAsync(new AppSettings());
        var report = Assert.Single(receiver.Reports);
        // Rejected stays 0 only if the signature matched the receiver's key.
        Assert.Equal(0, receiver.Rejected);
        Assert.Contains("cannot read", (string?)report["message"]);
        Assert.NotEmpty(report["stack"]!.AsArray());
        Assert.Empty(Queued);
    }

    [Fact]
    public async Task TheDailyCapAndOnePerSignatureHold()
    {
        // The same exception captured twice gives one signature, so seven captures hold six
        // signatures.
        var twice = Thrown(new InvalidOperationException());
        CrashReports.Capture(twice, "test");
        Thread.Sleep(5); // file names sort by the millisecond: keep the queue in this order
        CrashReports.Capture(twice, "test");
        foreach (var e in new Exception[] { new ArgumentException(), new FormatException(), new NotSupportedException(), new TimeoutException(), new KeyNotFoundException() })
        {
            Thread.Sleep(5);
            CrashReports.Capture(Thrown(e), "test");
        }
        var settings = new AppSettings();

        await CrashReports.SendPendingAsync(settings);
        // Five distinct reports from seven files: the duplicate is not sent again, and the daily
        // cap stops at five.
        Assert.Equal(5, receiver.Reports.Select(r => (string?)r["sig"]).Distinct().Count());
        Assert.Equal(5, receiver.Reports.Count);
        Assert.Single(Queued); // the sixth signature waits for tomorrow

        // A second send on the same day adds nothing and keeps the waiting file.
        await CrashReports.SendPendingAsync(settings);
        Assert.Equal(5, receiver.Reports.Count);
        Assert.Single(Queued);
    }

    [Fact]
    public async Task OptingOutEmptiesTheQueue()
    {
        CrashReports.Capture(Thrown(new InvalidOperationException()), "test");
        // Once reporting is off, a send deletes the queue instead of uploading it.
        CrashReports.Enabled = () => false;
        await CrashReports.SendPendingAsync(new AppSettings());
        Assert.Empty(Queued);
        Assert.Empty(receiver.Reports);

        CrashReports.Enabled = () => true;
        CrashReports.Capture(Thrown(new InvalidOperationException()), "test");
        Assert.Single(Queued);
        CrashReports.SetEnabled(false);
        Assert.Empty(Queued);
    }

    [Fact]
    public async Task WithTheReceiverDownTheQueueStays()
    {
        // Binding port 0 takes a free port, and stopping the listener leaves a URL that refuses
        // connections.
        var closed = new TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        Environment.SetEnvironmentVariable("PC2TV_CRASH_URL", $"http://127.0.0.1:{((IPEndPoint)closed.LocalEndpoint).Port}/crash");
        closed.Stop();
        CrashReports.Capture(Thrown(new InvalidOperationException()), "test");

        await CrashReports.SendPendingAsync(new AppSettings());
        // A failed upload keeps the report queued for a later try.
        Assert.Single(Queued);
    }
}
