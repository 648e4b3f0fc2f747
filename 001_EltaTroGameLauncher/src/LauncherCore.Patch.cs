using System.Collections.Concurrent;
using EltaTro.GameLauncher;

public static partial class LauncherCore
{
    public static void BeginVersion(string dir) => throw new NotImplementedException();
    public static string? LocalVersion(string dir) => throw new NotImplementedException();
    public static ConcurrentQueue<PatchFile> Interleave(List<PatchFile> need) => throw new NotImplementedException();
    public static void CdnSummary() => throw new NotImplementedException();
    public static Task<bool> StartNewSelfAsync(Action release, Func<bool> retake) => throw new NotImplementedException();
}
