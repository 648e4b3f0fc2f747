using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace EltaTro.GameLauncher;

public partial class MainWindow
{
    Task SelfUpdateBeforeLoginAsync() => throw new NotImplementedException();
    List<LauncherCore.PatchFile> FilesToPatch(List<LauncherCore.PatchFile> manifest, bool full, CancellationToken ct) => throw new NotImplementedException();
    Task DownloadWorkerAsync(int worker, ServerEntry server, ConcurrentQueue<LauncherCore.PatchFile> order, long total, CancellationToken ct) => throw new NotImplementedException();
    List<LauncherCore.PatchFile> FilesStillMissing(List<LauncherCore.PatchFile> manifest, CancellationToken ct) => throw new NotImplementedException();
    int RemoveOldFiles(List<LauncherCore.PatchFile> manifest) => throw new NotImplementedException();
    bool UpdateLauncherFiles(bool full) => throw new NotImplementedException();
}
