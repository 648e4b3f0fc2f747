using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using EltaTro.GameLauncher;

public static partial class LauncherCore
{
    /// <summary>
    /// One patch run's work list, shared by its workers, and its counts. A new run gets a new one,
    /// so nothing is reset between runs.
    /// </summary>
    public sealed class PatchRun
    {
        private readonly ConcurrentQueue<PatchFile> _queue;
        /// <summary>version.txt: queued only once every other file is in place.</summary>
        private readonly PatchFile? _last;
        private int _left, _files;
        private long _bytes, _main, _fallback, _shown;
        private readonly Stopwatch _clock = Stopwatch.StartNew();
        private TimeSpan _free;
        private Task<string>? _remote;

        internal PatchRun(List<PatchFile> order, PatchFile? last)
        {
            _queue = new ConcurrentQueue<PatchFile>(order);
            _last = last;
            _left = order.Count;
            Count = order.Count + (last != null ? 1 : 0);
            if (_left == 0 && last != null) _queue.Enqueue(last);
        }

        public int Count { get; }
        public int Files => Volatile.Read(ref _files);
        /// <summary>Bytes of this run's files so far; an attempt that fails takes its bytes back.</summary>
        public long Bytes => Interlocked.Read(ref _bytes);
        public long MainBytes => Interlocked.Read(ref _main);
        public long FallbackBytes => Interlocked.Read(ref _fallback);

        public bool TryTake(out PatchFile file) => _queue.TryDequeue(out file!);

        internal void Received(long n, bool fallback)
        {
            Interlocked.Add(ref _bytes, n);
            if (n > 0) Interlocked.Add(ref fallback ? ref _fallback : ref _main, n);
        }

        internal void Done(PatchFile f)
        {
            Interlocked.Increment(ref _files);
            if (f != _last && Interlocked.Decrement(ref _left) == 0 && _last != null) _queue.Enqueue(_last);
        }

        /// <summary>True at most every quarter second across all workers, for the progress shown.</summary>
        internal bool Due()
        {
            long now = _clock.ElapsedMilliseconds, was = Interlocked.Read(ref _shown);
            return now - was >= 250 && Interlocked.CompareExchange(ref _shown, now, was) == was;
        }

        /// <summary>
        /// Every chunk of every worker books its time at LimitBytesPerSecond after the ones before,
        /// so the run as a whole stays under the limit; idle time is not saved up for a burst.
        /// </summary>
        internal async Task ThrottleAsync(int n, CancellationToken ct)
        {
            long limit = LimitBytesPerSecond;
            if (limit <= 0) return;
            TimeSpan wait;
            lock (_queue)
            {
                var now = _clock.Elapsed;
                if (_free < now) _free = now;
                _free += TimeSpan.FromSeconds((double)n / limit);
                wait = _free - now;
            }
            if (wait > TimeSpan.Zero) await Task.Delay(wait, ct);
        }

        /// <summary>"pc/&lt;version&gt;" of the server's current version, asked once per run.</summary>
        internal Task<string> RemoteAsync(ServerEntry server, CancellationToken ct)
        {
            lock (_queue) return _remote ??= Ask();

            async Task<string> Ask() => await PcVersionAsync(server, ct) is { } v ? "pc/" + v.Version : "pc";
        }
    }

    private static readonly HttpClient PatchHttp = new();
    private static PatchRun? _lastRun;

    public static void BeginVersion(string dir) => File.Delete(Path.Combine(dir, "version.txt"));

    public static string? LocalVersion(string dir)
    {
        var f = Path.Combine(dir, "version.txt");
        return File.Exists(f) ? File.ReadAllText(f).Trim() : null;
    }

    /// <summary>Big and small files alternating so the workers mix both; version.txt comes last.</summary>
    public static PatchRun Interleave(List<PatchFile> need)
    {
        var last = need.FirstOrDefault(f => f.Path == "version.txt");
        var bySize = need.Where(f => f != last).OrderByDescending(f => f.Size).ToList();
        var order = new List<PatchFile>(bySize.Count);
        for (int i = 0, j = bySize.Count - 1; i <= j; i++, j--)
        {
            order.Add(bySize[i]);
            if (i < j) order.Add(bySize[j]);
        }
        return _lastRun = new PatchRun(order, last);
    }

    public static void CdnSummary()
    {
        if (_lastRun is { } r)
            Log($"patch: {r.Files}/{r.Count} files, {r.MainBytes} bytes from the main source, {r.FallbackBytes} from the fallback");
    }

    /// <summary>
    /// The files of the list that are missing or of another size; with full also of another MD5.
    /// version.txt is compared by content, and comes again with any other file since BeginVersion deletes it.
    /// </summary>
    public static List<PatchFile> FilesToPatch(string dir, List<PatchFile> manifest, bool full, CancellationToken ct)
    {
        var need = manifest.Where(f => f.Path != "version.txt" && Differs(dir, f, full, ct)).ToList();
        var version = manifest.FirstOrDefault(f => f.Path == "version.txt");
        if (version != null && (need.Count > 0 || Differs(dir, version, true, ct))) need.Add(version);
        return need;
    }

    /// <summary>The files of the list that are missing or of another size.</summary>
    public static List<PatchFile> FilesStillMissing(string dir, List<PatchFile> manifest, CancellationToken ct) =>
        manifest.Where(f => Differs(dir, f, false, ct)).ToList();

    private static bool Differs(string dir, PatchFile f, bool full, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var fi = new FileInfo(Path.Combine(dir, f.Path));
        return !fi.Exists || fi.Length != f.Size || full && !FileMd5(fi.FullName).Equals(f.Md5, StringComparison.OrdinalIgnoreCase);
    }

    private static string FileMd5(string path)
    {
        using var s = File.OpenRead(path);
        return Convert.ToHexString(MD5.HashData(s));
    }

    /// <summary>
    /// Deletes what the saved manifest.json listed and the new list does not, then saves the new
    /// list. Nothing else is ever deleted.
    /// </summary>
    public static int RemoveOldFiles(string dir, List<PatchFile> manifest)
    {
        var saved = Path.Combine(dir, "manifest.json");
        var keep = manifest.Select(f => f.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
        int removed = 0;
        if (File.Exists(saved))
            foreach (var f in JsonSerializer.Deserialize<List<PatchFile>>(File.ReadAllText(saved), JsonSerializerOptions.Web) ?? [])
            {
                var p = Path.Combine(dir, f.Path);
                if (keep.Contains(f.Path) || !File.Exists(p)) continue;
                File.Delete(p);
                removed++;
            }
        File.WriteAllText(saved, JsonSerializer.Serialize(manifest, JsonSerializerOptions.Web));
        return removed;
    }

    /// <summary>
    /// Puts the files under from that differ from those under to (size, or MD5 with full) in
    /// place; a file in use is renamed to *.old first. True when any was.
    /// </summary>
    public static bool UpdateLauncherFiles(string from, string to, bool full)
    {
        if (!Directory.Exists(from)) return false;
        bool any = false;
        foreach (var src in Directory.EnumerateFiles(from, "*", SearchOption.AllDirectories))
        {
            var dst = new FileInfo(Path.Combine(to, Path.GetRelativePath(from, src)));
            if (dst.Exists && dst.Length == new FileInfo(src).Length && (!full || FileMd5(src) == FileMd5(dst.FullName))) continue;
            Directory.CreateDirectory(dst.DirectoryName!);
            try { File.Copy(src, dst.FullName, true); }
            catch (IOException)
            {
                File.Move(dst.FullName, dst.FullName + ".old", true);
                File.Copy(src, dst.FullName);
            }
            any = true;
        }
        return any;
    }

    /// <summary>
    /// One of a run's workers: waits at the gate before each file, waits out a busy server for as
    /// long as it takes and gives other errors three tries before the patch fails.
    /// </summary>
    public static async Task DownloadWorkerAsync(PatchRun run, ServerEntry server, string dir, PauseGate gate,
        Action progress, Action<Exception, int> retrying, CancellationToken ct)
    {
        var remote = await run.RemoteAsync(server, ct);
        while (run.TryTake(out var f))
        {
            for (int attempt = 1, errors = 0; ; attempt++)
            {
                await gate.WaitAsync(ct);
                try
                {
                    await DownloadFileAsync(run, server, remote, dir, f, ct, progress);
                    break;
                }
                catch (Exception e) when (!ct.IsCancellationRequested && (e is PatchBusyException || ++errors < 3))
                {
                    retrying(e, attempt);
                    await Task.Delay(e is PatchBusyException ? 5000 : 2000, ct);
                }
            }
            progress();
        }
    }

    /// <summary>
    /// Downloads remote/files/&lt;path&gt; into dir from the main source, else from the fallback;
    /// 503 throws PatchBusyException.
    /// </summary>
    public static async Task DownloadFileAsync(PatchRun run, ServerEntry server, string remote, string dir, PatchFile f,
        CancellationToken ct, Action? progress = null)
    {
        var path = $"/{remote}/files/" + string.Join("/", f.Path.Split('/').Select(Uri.EscapeDataString));
        try
        {
            await FetchAsync(run, $"http://{server.Host}:{server.PatchPort}{path}", false, dir, f, ct, progress);
        }
        catch (Exception) when (server.Fallback.Length > 0 && !ct.IsCancellationRequested)
        {
            await FetchAsync(run, server.Fallback.TrimEnd('/') + path, true, dir, f, ct, progress);
        }
    }

    /// <summary>Writes &lt;file&gt;.part, checks its size and MD5, then moves it into place.</summary>
    private static async Task FetchAsync(PatchRun run, string url, bool fallback, string dir, PatchFile f,
        CancellationToken ct, Action? progress)
    {
        var target = Path.Combine(dir, f.Path);
        var part = target + ".part";
        long got = 0;
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        try
        {
            using var res = await PatchHttp.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
            if (res.StatusCode == HttpStatusCode.ServiceUnavailable) throw new PatchBusyException();
            res.EnsureSuccessStatusCode();
            using var md5 = IncrementalHash.CreateHash(HashAlgorithmName.MD5);
            await using (var src = await res.Content.ReadAsStreamAsync(ct))
            await using (var dst = File.Create(part))
            {
                var buf = new byte[81920];
                for (int n; (n = await src.ReadAsync(buf, ct)) > 0;)
                {
                    await run.ThrottleAsync(n, ct);
                    await dst.WriteAsync(buf.AsMemory(0, n), ct);
                    md5.AppendData(buf, 0, n);
                    got += n;
                    run.Received(n, fallback);
                    if (progress != null && run.Due()) progress();
                }
            }
            if (got != f.Size || !Convert.ToHexString(md5.GetHashAndReset()).Equals(f.Md5, StringComparison.OrdinalIgnoreCase))
                throw new IOException($"{f.Path}: size or MD5 differs from the server's list");
            File.Move(part, target, true);
            run.Done(f);
        }
        catch
        {
            run.Received(-got, fallback);
            File.Delete(part);
            throw;
        }
    }

    /// <summary>GET /launcher/manifest.json: the launcher's own files.</summary>
    public static async Task<List<PatchFile>> LauncherManifestAsync(ServerEntry server, CancellationToken ct) =>
        await PatchHttp.GetFromJsonAsync<List<PatchFile>>(
            $"http://{server.Host}:{server.PatchPort}/launcher/manifest.json", JsonSerializerOptions.Web, ct) ?? [];

    /// <summary>
    /// Downloads the launcher's files that differ into stage, then puts them in place in self.
    /// percent gets 0–100 as the bytes come.
    /// </summary>
    public static async Task UpdateSelfAsync(ServerEntry server, List<PatchFile> need, string stage, string self,
        Action<int> percent, CancellationToken ct)
    {
        // A file left from an earlier try must not be put in place over a newer one.
        if (Directory.Exists(stage)) Directory.Delete(stage, true);
        var run = new PatchRun(need, null);
        long total = Math.Max(1, need.Sum(f => f.Size));
        while (run.TryTake(out var f))
            await DownloadFileAsync(run, server, "launcher", stage, f, ct, () => percent((int)(run.Bytes * 100 / total)));
        UpdateLauncherFiles(stage, self, true);
    }

    /// <summary>
    /// Starts the launcher's own exe with --updated &lt;pid&gt; and waits for it to call
    /// ReportStarted; the single-instance lock is let go for it, and taken back when no signal comes.
    /// </summary>
    public static async Task<bool> StartNewSelfAsync(Action release, Func<bool> retake)
    {
        int pid = Environment.ProcessId;
        using var started = new EventWaitHandle(false, EventResetMode.ManualReset, "EltaTroLauncher_Started_" + pid);
        release();
        try
        {
            using var p = Process.Start(new ProcessStartInfo(Environment.ProcessPath!, $"--updated {pid}")
                { WorkingDirectory = AppContext.BaseDirectory });
            if (await Task.Run(() => started.WaitOne(TimeSpan.FromSeconds(30)))) return true;
        }
        catch (Exception e)
        {
            Log("new launcher did not start: " + e.Message);
        }
        retake();
        return false;
    }
}
