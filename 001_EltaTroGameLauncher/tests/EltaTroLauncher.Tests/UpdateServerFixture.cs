using System.Diagnostics;
using System.Net.Http;
using System.Net.Sockets;
using EltaTro.GameLauncher;

/// <summary>
/// Runs the update server's stand-in (stubs/UpdateServer) on free loopback ports over a fresh
/// folder, Root, that the test fills; it reads that folder on every request.
/// </summary>
public sealed class UpdateServerFixture : IDisposable
{
    public string Root { get; } = Directory.CreateTempSubdirectory("updsrv").FullName;
    public ServerEntry Server { get; } = new() { Name = "test", Host = "127.0.0.1", Port = FreePort(), PatchPort = FreePort() };
    readonly Process _proc;

    public UpdateServerFixture() : this(int.MaxValue) { }

    // Not public: an xunit class fixture may have one public constructor only.
    internal UpdateServerFixture(int maxDownloads)
    {
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in new[] { ServerDll(), "--root", Root, "--max-downloads", maxDownloads.ToString(),
                     "--urls", $"http://127.0.0.1:{Server.Port};http://127.0.0.1:{Server.PatchPort}" })
            psi.ArgumentList.Add(a);
        _proc = Process.Start(psi)!;
        _proc.BeginOutputReadLine();
        _proc.BeginErrorReadLine();
        using var http = new HttpClient();
        for (var until = DateTime.UtcNow.AddSeconds(30); ; Thread.Sleep(100))
        {
            try
            {
                http.GetAsync($"http://127.0.0.1:{Server.Port}/").Wait();
                http.GetAsync($"http://127.0.0.1:{Server.PatchPort}/").Wait();
                return;
            }
            catch (AggregateException) when (!_proc.HasExited && DateTime.UtcNow < until) { }
        }
    }

    /// <summary>Writes a file under Root, making its folders.</summary>
    public void Write(string path, string text)
    {
        var f = Path.Combine(Root, path);
        Directory.CreateDirectory(Path.GetDirectoryName(f)!);
        File.WriteAllText(f, text);
    }

    public static int FreePort()
    {
        var l = new TcpListener(System.Net.IPAddress.Loopback, 0);
        l.Start();
        int port = ((System.Net.IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    // With --artifacts-path the stand-in is built beside the tests (bin/UpdateServer/debug),
    // otherwise into stubs/UpdateServer/bin/<configuration>/net10.0.
    static string ServerDll()
    {
        var here = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd('/', '\\'));
        var dll = Path.Combine(here.Parent!.Parent!.FullName, "UpdateServer", here.Name, "UpdateServer.dll");
        return File.Exists(dll) ? dll
            : Path.Combine(here.FullName, "../../../../../../stubs/UpdateServer/bin", here.Parent.Name, "net10.0/UpdateServer.dll");
    }

    public void Dispose()
    {
        _proc.Kill(true);
        _proc.WaitForExit();
        Directory.Delete(Root, true);
    }
}
