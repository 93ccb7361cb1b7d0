/*
 * Keeps one transcode session per TV box and streams each session's FFmpeg output over HTTP.
 * Register stores a plan under a fresh random id and stops the box's earlier session. Serve looks
 * up the id, kills any earlier process, starts FFmpeg and copies its stdout to the response. Stop
 * records a deliberately killed process id in the session, so Serve's cleanup can tell that kill
 * apart from a real failure. Real failures are written to a log file and raised through Failed.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using Microsoft.AspNetCore.Http;

namespace PC2TV.Core;

public static partial class Transcoding
{
    // Raised with the session id and ffmpeg's errors when a transcode fails.
    public static event Action<string, string>? Failed;

    // ---------- Serving ----------

    // Each box owns one session, and every Cast to it replaces the last.
    static readonly ConcurrentDictionary<string, Session> sessions = new();
    /// <summary>
    /// Box id to its current session id.
    /// </summary>
    static readonly ConcurrentDictionary<string, string> boxSession = new();

    sealed class Session
    {
        /// <summary>
        /// The latest FFmpeg process started by Serve for this session.
        /// </summary>
        public Process? Running;
        /// <summary>
        /// Ids of processes killed by Stop, used by Serve to keep quiet about their exit; guarded
        /// by locking the set itself.
        /// </summary>
        public readonly HashSet<int> Stopped;

        public Session(string file, MediaFormat format, TranscodePlan plan)
        {
            File = file;
            Format = format;
            Plan = plan;
            Stopped = new HashSet<int>();
        }

        public string File { get; }
        public MediaFormat Format { get; }
        public TranscodePlan Plan { get; }
    }

    public static string Register(string boxId, string file, MediaFormat format, TranscodePlan plan)
    {
        // 8 random bytes give a 16-character lowercase hex id.
        var id = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(8)).ToLowerInvariant();
        sessions[id] = new(file, format, plan);
        // The new session is stored before the old one is removed, so the box is never left
        // without a registered session.
        if (boxSession.TryGetValue(boxId, out var previous) && sessions.TryRemove(previous, out var old)) Stop(old);
        boxSession[boxId] = id;
        return id;
    }

    public static void Forget(string boxId)
    {
        if (boxSession.TryRemove(boxId, out var id) && sessions.TryRemove(id, out var session)) Stop(session);
    }

    // A switch or a reconnect: kill the process directly instead of waiting for it to be blocked writing.
    static void Stop(Session session)
    {
        // The id is recorded before the kill, so the finally block in Serve already sees it when
        // the copy breaks off; errors from a process that has already exited are ignored.
        try { var p = session.Running; if (p is { HasExited: false }) { lock (session.Stopped) session.Stopped.Add(p.Id); p.Kill(entireProcessTree: true); } }
        catch { }
    }

    public static async Task<IResult> Serve(string id, HttpContext context)
    {
        var ffmpeg = Ffmpeg.Exe;
        if (ffmpeg is null || !sessions.TryGetValue(id, out var session)) return Results.NotFound();
        // The "t" query value is the start offset in milliseconds; a missing or invalid value
        // starts from 0.
        long.TryParse(context.Request.Query["t"], out var startMs);
        // A new request for the same session, such as a seek, ends the process still serving the
        // earlier one.
        Stop(session);

        var process = new Process { StartInfo = new(ffmpeg, Arguments(session.File, session.Format, session.Plan, startMs)) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true } };
        process.Start();
        session.Running = process;
        var errors = new System.Text.StringBuilder();
        // stderr is collected for failure reports; lines stop being added once about 4000
        // characters are held.
        process.ErrorDataReceived += (_, e) => { if (e.Data != null && errors.Length < 4000) errors.AppendLine(e.Data); };
        process.BeginErrorReadLine();
        context.Response.ContentType = "video/x-matroska";
        context.Response.Headers.CacheControl = "no-store";
        try
        {
            // Copies in 64 KiB blocks until FFmpeg closes stdout or the client disconnects.
            await process.StandardOutput.BaseStream.CopyToAsync(context.Response.Body, 65536, context.RequestAborted);
        }
        catch (OperationCanceledException) { }
        catch (IOException) { }
        finally
        {
            bool stopped;
            lock (session.Stopped) stopped = session.Stopped.Remove(process.Id);
            // An exit is reported only when the client is still connected and Stop didn't cause
            // it.
            var quiet = context.RequestAborted.IsCancellationRequested || stopped;
            try { if (!process.HasExited) process.Kill(entireProcessTree: true); } catch { }
            // WaitForExit without a timeout also waits for the stderr reader to deliver its last
            // lines, so the report is whole and nothing appends while it is read.
            if (!quiet && process.HasExited && process.ExitCode != 0) { process.WaitForExit(); Log(session.File, errors.ToString()); Failed?.Invoke(id, errors.ToString().Trim()); }
            process.Dispose();
        }
        return Results.Empty;
    }

    // ---------- Giving up loudly ----------

    static void Log(string file, string errors) => Note($"{file}\n{errors}");

    // Why things went wrong, even when we already dealt with them — so a user reporting a freeze
    // can always be pointed at something other than "it didn't work".
    public static void Note(string text)
    {
        // Appends one timestamped entry to transcode.log under the local application data folder;
        // any write error is ignored.
        try { File.AppendAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PC2TV", "transcode.log"), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {text}\n"); }
        catch { }
    }
}
