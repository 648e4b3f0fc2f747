using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace EltaTro.GameLauncher;

public partial class MainWindow
{
    /// <summary>
    /// Before login: brings the launcher's own files in line with /launcher/manifest.json and
    /// restarts into the new launcher. Every failure is shown on the login page and login stays open.
    /// </summary>
    async Task SelfUpdateBeforeLoginAsync()
    {
        string self = AppContext.BaseDirectory;
        LoginButton.IsEnabled = false;
        LoginSpin.Visibility = Visibility.Visible;
        LoginText.Text = L("กำลังตรวจอัปเดต Launcher...");
        // The text of the step that is running, shown if it fails.
        string failed = "ตรวจอัปเดต Launcher ไม่ได้ (ต่อเซิร์ฟเวอร์อัปเดตไม่ได้) · ล็อกอินได้ตามปกติ หรือเปิด Launcher ใหม่เพื่อลองอีกครั้ง";
        try
        {
            var server = _servers[_server];
            List<LauncherCore.PatchFile> manifest;
            using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10)))
                manifest = await LauncherCore.LauncherManifestAsync(server, cts.Token);
            var need = await Task.Run(() => LauncherCore.FilesToPatch(self, manifest, true, CancellationToken.None));
            if (need.Count > 0)
            {
                failed = "อัปเดต Launcher ไม่สำเร็จ ใช้ตัวเดิมต่อได้";
                await Task.Run(() => LauncherCore.UpdateSelfAsync(server, need, Path.Combine(LauncherCore.HomeDir, "update"), self,
                    p => Dispatcher.InvokeAsync(() => LoginText.Text = string.Format(L("กำลังอัปเดต Launcher {0}%"), p)),
                    CancellationToken.None));
                LoginText.Text = L("กำลังเปิด Launcher ตัวใหม่...");
                failed = "Launcher ตัวใหม่เปิดไม่ขึ้น จึงใช้ตัวเดิมต่อ";
                if (await LauncherCore.StartNewSelfAsync(App.ReleaseOneLauncher, () => App.TakeOneLauncher()))
                {
                    System.Windows.Application.Current.Shutdown();
                    return;
                }
                LoginErrorShow(L(failed));
            }
        }
        catch (Exception)
        {
            LoginErrorShow(L(failed));
        }
        SetLoginBusy(false);
    }

    List<LauncherCore.PatchFile> FilesToPatch(List<LauncherCore.PatchFile> manifest, bool full, CancellationToken ct) =>
        LauncherCore.FilesToPatch(_dir, manifest, full, ct);

    /// <summary>
    /// Runs one worker of the run off the UI thread; the bar shows its progress and retries only
    /// while it is in Updating, so a pause or a failure keeps its own text.
    /// </summary>
    Task DownloadWorkerAsync(int worker, ServerEntry server, LauncherCore.PatchRun order, long total, CancellationToken ct)
    {
        string dir = _dir;
        return Task.Run(() => LauncherCore.DownloadWorkerAsync(order, server, dir, _gate,
            () => Dispatcher.InvokeAsync(() => ShowProgress(order, total)),
            (e, n) => Dispatcher.InvokeAsync(() =>
            {
                if (_bar == BarState.Updating)
                    SetBar(BarState.Updating, BarTitle.Text, BarDetail.Text,
                        L(e.Message) + " · " + L("ลองใหม่ครั้งที่") + " " + n, BarScale.ScaleX);
            }), ct), ct);
    }

    void ShowProgress(LauncherCore.PatchRun run, long total)
    {
        if (_bar != BarState.Updating) return;
        long done = run.Bytes;
        double secs = _patchWatch?.Elapsed.TotalSeconds ?? 0, rate = secs > 0 ? done / secs : 0;
        string left = rate > 0 ? " · " + string.Format(L("เหลือประมาณ {0} วินาที"), (long)((total - done) / rate)) : "";
        SetBar(BarState.Updating, L("กำลังอัปเดต"), $"{run.Files} / {run.Count} {L("ไฟล์")}",
            $"{done / 1048576.0:0} MB / {total / 1048576.0:0} MB · {rate / 1048576:0.0} MB/s{left}", done / Math.Max(1.0, total));
    }

    List<LauncherCore.PatchFile> FilesStillMissing(List<LauncherCore.PatchFile> manifest, CancellationToken ct) =>
        LauncherCore.FilesStillMissing(_dir, manifest, ct);

    int RemoveOldFiles(List<LauncherCore.PatchFile> manifest) => LauncherCore.RemoveOldFiles(_dir, manifest);

    /// <summary>The launcher files that came with the game patch (EltaTroNew/Launcher) go beside the launcher.</summary>
    bool UpdateLauncherFiles(bool full) =>
        LauncherCore.UpdateLauncherFiles(Path.Combine(_dir, "Launcher"), AppContext.BaseDirectory, full);
}
