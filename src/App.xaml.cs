/*
 * Keeps one running copy of the program: the launch that creates the named mutex shows the window
 * and listens on a named pipe, while every later launch parses its arguments, forwards one or two
 * text lines over that pipe and quits. Each line is a command: a fixed marker for show or exit, a
 * prefixed line carrying a skin, a TV with a file, or a TV with a style, and any other line is a
 * file path. Crash and error handlers are registered before anything else runs.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using PC2TV.Core;

namespace PC2TV;

/// <summary>Точка входа: один экземпляр на пользователя; аргументы повторного запуска передаются
/// работающему экземпляру через именованный канал.</summary>
public partial class App : System.Windows.Application
{
    private const string MutexName = "PC2TV.SingleInstance.v1";
    private const string PipeName = "PC2TV.Open.v1";
    private const string ShowCommand = "::show";
    private const string ExitCommand = "::exit";
    /// <summary>
    /// The prefixed commands carry their values after the prefix, and the TV commands separate the
    /// TV from the second value with a tab.
    /// </summary>
    private const string SkinCommand = "::skin:";
    private const string TvCommand = "::tv:";
    private const string StyleCommand = "::style:";

    private Mutex? mutex;

    protected override async void OnStartup(StartupEventArgs e)
    {
        // Makes code-page encodings available to Encoding.GetEncoding across the process, which
        // .NET does not provide by default.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            if (args.ExceptionObject is Exception ex)
                CrashReports.Capture(ex, "domain");
        };
        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            if (!CrashReports.IsNoise(args.Exception))
                CrashReports.Capture(args.Exception, "task");
        };
        DispatcherUnhandledException += (_, args) =>
        {
            // Errors on the UI thread are captured, logged and shown with the log path, then
            // marked handled so the application keeps running and the main window can send the
            // collected reports.
            CrashReports.Capture(args.Exception, "dispatcher");
            string log = LogError(args.Exception);
            System.Windows.MessageBox.Show(args.Exception.Message + "\n\n" + Loc.T("Error.Details", log), Loc.T("Error.Title"),
                MessageBoxButton.OK, MessageBoxImage.Error);
            args.Handled = true;
            if (Current.MainWindow is MainWindow window)
                window.SendCrashReports();
        };

        bool background = e.Args.Contains("--background");
        bool exit = e.Args.Contains("--exit");
        int skinAt = Array.IndexOf(e.Args, "--skin");
        // A value flag counts only when a value follows it, so "--skin" as the last argument gives
        // null.
        string? skin = skinAt >= 0 && skinAt + 1 < e.Args.Length ? e.Args[skinAt + 1] : null;
        int tvAt = Array.IndexOf(e.Args, "--tv");
        string? tv = tvAt >= 0 && tvAt + 1 < e.Args.Length ? e.Args[tvAt + 1] : null;
        int styleAt = Array.IndexOf(e.Args, "--style");
        string? style = styleAt >= 0 && styleAt + 1 < e.Args.Length ? e.Args[styleAt + 1] : null;
        // The file is the first argument that is neither a flag nor the value of a value flag: for
        // "--tv Bedroom movie.mkv", tvAt is 0, tv is "Bedroom" and file is "movie.mkv".
        string? file = e.Args.Where((a, i) => !a.StartsWith("--")
            && (skinAt < 0 || i != skinAt + 1)
            && (tvAt < 0 || i != tvAt + 1)
            && (styleAt < 0 || i != styleAt + 1)).FirstOrDefault();

        // Uninstall runs before the mutex is created, so it works whether or not another copy is
        // running.
        if (e.Args.Contains("--uninstall"))
        {
            Uninstall();
            Shutdown();
            return;
        }

        // Because ownership is requested at creation, first is true only for the launch that
        // created the mutex, which is held until OnExit disposes it.
        mutex = new Mutex(true, MutexName, out bool first);
        LogStart(e.Args, first);
        if (!first)
        {
            // The running copy resolves a relative path against its own working folder, not this
            // launch's, so the file goes as a full path.
            if (file != null)
                file = Path.GetFullPath(file);
            // A line is sent unless the launch carried only a style. Priority is exit, then
            // skin, then TV with file, then file, so skin plus file forwards only the skin; a bare
            // launch sends show, or nothing with --background.
            if (style == null || file != null || exit || skin != null)
            {
                string? message = exit ? ExitCommand
                    : skin != null ? SkinCommand + skin
                    : file != null && tv != null ? TvCommand + tv + "\t" + file
                    : file ?? (background ? null : ShowCommand);
                ForwardToRunning(message);
            }
            // A style is sent as its own command after that line, so a TV that the file puts in
            // use is there for it; without --tv the TV part is empty, as in "::style:\tX", and
            // Handle turns that back into null.
            if (style != null && !exit)
                ForwardToRunning(StyleCommand + tv + "\t" + style);
            Shutdown();
            return;
        }

        // A first launch with --exit has no running copy to stop and quits at once.
        if (exit)
        {
            Shutdown();
            return;
        }

        base.OnStartup(e);
        var main = new MainWindow();
        MainWindow = main;
        // With --background the window stays hidden unless a file was given.
        if (!background || file != null)
            main.Show();
        // The listener starts before StartAsync is awaited, so lines from later launches are
        // accepted during startup; it is never awaited and loops for the life of the process.
        _ = ListenForFiles(main);
        await main.StartAsync();

        // Command-line actions run only after StartAsync completes, in the order skin, file,
        // style.
        if (skin != null)
            main.ApplySkin(skin);
        if (file != null && tv != null)
            main.OpenFileOn(tv, file);
        else if (file != null)
            main.OpenFile(file);
        if (style != null)
            main.SetTvStyle(tv, style);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        mutex?.Dispose();
        base.OnExit(e);
    }

    /// <summary>Закрывает запущенные копии этой же сборки и снимает автозапуск и интеграцию с оболочкой.</summary>
    private static void Uninstall()
    {
        string exe = Environment.ProcessPath!;
        var running = Process.GetProcessesByName("PC2TV")
            .Where(p => p.Id != Environment.ProcessId && Runs(p, exe))
            .ToList();
        // Running copies get the exit command over the pipe, and each then has five seconds to end
        // before it is killed.
        if (running.Count > 0)
        {
            ForwardToRunning(ExitCommand);
            foreach (var process in running)
            {
                if (!process.WaitForExit(5000))
                    process.Kill();
            }
        }
        // Autostart and shell integration are removed only when they report this executable path,
        // and any error here is ignored.
        try
        {
            if (Autostart.Starts(exe))
                Autostart.Set(false);
            if (ShellIntegration.Opens(exe))
                ShellIntegration.Unregister();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Reading another process's main module can throw, for example without access rights, and such
    /// a process then counts as not running this executable.
    /// </summary>
    private static bool Runs(Process process, string exe)
    {
        try
        {
            return string.Equals(process.MainModule?.FileName, exe, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    private static void LogStart(string[] args, bool first)
    {
        try
        {
            string log = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PC2TV", "start.log");
            Directory.CreateDirectory(Path.GetDirectoryName(log)!);
            // Deleting the file once it exceeds 65536 bytes keeps the start log bounded, and the
            // next line begins a new file; write failures are ignored so logging cannot stop
            // startup.
            if (File.Exists(log) && new FileInfo(log).Length > 65536L)
                File.Delete(log);
            File.AppendAllText(log, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {(first ? "start" : "second instance")} {Environment.ProcessPath} {string.Join(' ', args)}\n");
        }
        catch
        {
        }
    }

    /// <summary>
    /// Returns the log path even when the write failed, because the dispatcher handler shows it to
    /// the user.
    /// </summary>
    private static string LogError(Exception e)
    {
        string log = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PC2TV", "error.log");
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(log)!);
            File.AppendAllText(log, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {e}\n\n");
        }
        catch
        {
        }
        return log;
    }

    private static void ForwardToRunning(string? message)
    {
        // Null means nothing to forward, as for a background launch while a copy is already
        // running.
        if (message == null)
            return;
        try
        {
            using var client = new NamedPipeClientStream(".", PipeName, PipeDirection.Out);
            // Waits up to three seconds for the listener; connection and write failures are
            // swallowed, so a copy that is not listening simply misses the command.
            client.Connect(3000);
            using var writer = new StreamWriter(client, new UTF8Encoding(false));
            writer.WriteLine(message);
        }
        catch
        {
        }
    }

    /// <summary>Принимает по одной строке от повторных запусков и выполняет её в потоке окна.</summary>
    private static async Task ListenForFiles(MainWindow window)
    {
        while (true)
        {
            try
            {
                // Only one server instance exists at a time, and each connection delivers one line
                // before the stream is disposed and a fresh instance waits for the next launch.
                await using var server = new NamedPipeServerStream(PipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                await server.WaitForConnectionAsync();
                using var reader = new StreamReader(server, Encoding.UTF8);
                string? line = await reader.ReadLineAsync();
                // Handle works with the window, so it runs on the window's dispatcher, and the
                // loop waits for it to finish before accepting the next connection.
                await window.Dispatcher.InvokeAsync(() => Handle(window, line));
            }
            catch
            {
                // The pause keeps a repeating pipe failure from spinning the loop.
                await Task.Delay(500);
            }
        }
    }

    private static void Handle(MainWindow window, string? line)
    {
        switch (line)
        {
            case ExitCommand:
                window.ExitApp();
                return;
            case ShowCommand:
            // An empty or missing line, such as from a client that closed without writing, only
            // brings the window forward.
            case "":
            case null:
                window.BringToFront();
                return;
        }

        if (line.StartsWith(SkinCommand))
        {
            window.ApplySkin(line.Substring(SkinCommand.Length));
            return;
        }
        if (line.StartsWith(TvCommand))
        {
            // The first tab splits the line: for "::tv:Bedroom\tC:\a.mkv" the TV is "Bedroom" and
            // the file is "C:\a.mkv".
            int tab = line.IndexOf('\t');
            if (tab > 0)
            {
                window.OpenFileOn(line.Substring(TvCommand.Length, tab - TvCommand.Length), line.Substring(tab + 1));
                return;
            }
        }
        if (line.StartsWith(StyleCommand))
        {
            int tab = line.IndexOf('\t');
            // An empty TV part becomes null, which matches a style forwarded without --tv.
            if (tab >= 0)
            {
                string tv = line.Substring(StyleCommand.Length, tab - StyleCommand.Length);
                window.SetTvStyle(tv.Length > 0 ? tv : null, line.Substring(tab + 1));
                return;
            }
        }
        // Any other line, including a TV or style command without a tab, is treated as a file
        // path.
        window.BringToFront();
        window.OpenFile(line);
    }
}
