/*
 * What the Caster tests share: the test run's own app data folders and settings, a loop that runs
 * Caster's posts on one thread as the window's dispatcher does, and a Caster started against
 * stand-in TVs.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using PC2TV.Core;
using PC2TV.Stubs;
using Xunit;

namespace PC2TV.Tests;

static class TestEnv
{
    /// <summary>
    /// Before anything reads them: app data in a folder of this run, discovery probing this
    /// machine only, and Debian's FFmpeg.
    /// </summary>
    [ModuleInitializer]
    internal static void Init()
    {
        var root = Root = Directory.CreateTempSubdirectory("pc2tv-tests").FullName;
        // GetFolderPath gives "" for a folder that does not exist, so both are made.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(root, "config")).FullName);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(root, "data")).FullName);
        Environment.SetEnvironmentVariable("PC2TV_DISCOVERY", "127.0.0.1");
        if (Environment.GetEnvironmentVariable("PC2TV_FFMPEG") == null && File.Exists("/usr/bin/ffmpeg"))
            Environment.SetEnvironmentVariable("PC2TV_FFMPEG", "/usr/bin/ffmpeg");
        System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Directory.Delete(root, true);
    }

    /// <summary>This run's folder, removed when the run ends.</summary>
    public static string Root { get; private set; } = "";

    /// <summary>Removes the saved settings, so a test starts as a first run.</summary>
    public static void FreshSettings()
    {
        var dir = Path.Combine(Environment.GetEnvironmentVariable("XDG_CONFIG_HOME")!, "PC2TV");
        if (Directory.Exists(dir)) Directory.Delete(dir, true);
    }

    public static async Task Until(Func<bool> condition, string what, int timeoutMs = 10000)
    {
        for (var waited = 0; !condition(); waited += 50)
        {
            if (waited > timeoutMs) throw new TimeoutException(what);
            await Task.Delay(50);
        }
    }
}

/// <summary>Runs posted actions one at a time on its own thread, as a dispatcher does.</summary>
sealed class Loop : IDisposable
{
    private readonly BlockingCollection<Action> queue = new();

    /// <summary>What a posted action threw: the window's dispatcher would show it as an error.</summary>
    public ConcurrentQueue<Exception> Errors { get; } = new();

    public Loop() => new Thread(() =>
    {
        foreach (var action in queue.GetConsumingEnumerable())
            try { action(); } catch (Exception e) { Errors.Enqueue(e); }
    }) { IsBackground = true }.Start();

    public void Post(Action action)
    {
        try { queue.Add(action); } catch (InvalidOperationException) { }
    }

    public Task<T> Get<T>(Func<T> read)
    {
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        Post(() => { try { done.SetResult(read()); } catch (Exception e) { done.SetException(e); } });
        return done.Task;
    }

    public Task Run(Action action) => Get(() => { action(); return 0; });

    public void Dispose() => queue.CompleteAdding();
}

/// <summary>A Caster on its loop, with stand-in TVs in use.</summary>
sealed class Rig : IAsyncDisposable
{
    public Loop Loop { get; } = new();
    public Caster Caster { get; private set; } = null!;
    public Receiver Tvs { get; private set; } = null!;

    public static async Task<Rig> StartAsync(params TvOptions[] tvs)
    {
        TestEnv.FreshSettings();
        var rig = new Rig { Tvs = await Receiver.StartAsync(0, tvs) };
        await rig.Restart();
        foreach (var tv in rig.Tvs.Tvs) await rig.Use(tv);
        return rig;
    }

    /// <summary>A new Caster on the saved settings, as a new start of the program.</summary>
    public async Task Restart()
    {
        if (Caster != null) await Caster.DisposeAsync();
        Caster = new Caster(Loop.Post);
        await Caster.StartAsync();
    }

    public async Task Use(StandInTv tv)
    {
        await Loop.Run(() => Caster.SetInUse(new TvDevice(tv.Id, tv.Name, "127.0.0.1", tv.Port), true));
        await tv.WaitUntil(t => t.Hellos > 0);
        await TestEnv.Until(() => Loop.Get(() => Caster.Boxes.Any(b => b.Device.Id == tv.Id && b.Caps != null)).Result, "welcome from " + tv.Name + string.Join("\n", Loop.Errors));
    }

    public Task Do(Action<Caster> action) => Loop.Run(() => action(Caster));

    public Task<T> Get<T>(Func<Caster, T> read) => Loop.Get(() => read(Caster));

    /// <summary>Opens on the loop, as the window does, and waits for the load to go out.</summary>
    public Task Open(Func<Caster, Task> open) => Loop.Get(() => open(Caster)).Unwrap();

    public async ValueTask DisposeAsync()
    {
        await Caster.DisposeAsync();
        await Tvs.DisposeAsync();
        Loop.Dispose();
        Assert.Empty(Loop.Errors);
    }
}
