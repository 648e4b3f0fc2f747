/*
 * Builds a zip payload in a per-instance temp folder, runs the built setup unattended under Mono
 * inside xvfb-run, and checks the exit code, the log, the installed files and the .lnk targets.
 * Shortcuts go under the temp shortcut root rather than the real desktop, and Dispose removes the
 * whole temp folder.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Text;

namespace EltaTroSetup.Tests;

/// <summary>Runs the built EltaTroSetup.exe with --auto under Mono and Xvfb, on payloads made here.</summary>
public sealed class SetupRunTests : IDisposable
{
    private readonly string _tmp = Directory.CreateTempSubdirectory("eltatro-setup-").FullName;
    private string Root => Path.Combine(_tmp, "root");

    public void Dispose() => Directory.Delete(_tmp, true);

    private string Payload(string version, string option)
    {
        var zip = Path.Combine(_tmp, "EltaTro.zip");
        // ZipFile.Open in Create mode will not open an existing file, so a second Payload call in
        // one test must delete the zip first.
        File.Delete(zip);
        using var z = ZipFile.Open(zip, ZipArchiveMode.Create);
        foreach (var (name, text) in new[] { ("EltaTroLauncher.exe", "launcher"), ("servers.json", "[]"),
                     ("EltaTroNew/version.txt", version), ("EltaTroNew/option.xml", option) })
            using (var w = new StreamWriter(z.CreateEntry(name).Open())) w.Write(text);
        return zip;
    }

    /// <summary>The exit code and the --log text of one unattended run.</summary>
    private (int code, string log) Run(string payload, string dir, params string[] more)
    {
        // bin/<Configuration>/net10.0 of this project → the Setup's bin/<Configuration>/net48.
        var cfg = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;
        // From bin/<cfg>/net10.0/, five ".." steps climb through cfg, bin, the test project and
        // tests to the solution folder, whose bin/<cfg>/net48 holds the exe.
        var exe = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../bin", cfg, "net48/EltaTroSetup.exe"));
        var log = Path.Combine(_tmp, "setup.log");
        // This stops a log left by an earlier run from being read; if the setup writes none, the
        // result is an empty string.
        File.Delete(log);
        var psi = new ProcessStartInfo("xvfb-run");
        // -a makes xvfb-run pick a free display number, and any extra options go after the fixed
        // ones.
        foreach (var a in new[] { "-a", "mono", exe, "--auto", "--lang", "en", "--payload", payload, "--dir", dir,
                     "--shortcut-root", Root, "--log", log }.Concat(more))
            psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        // The two-minute limit makes a hung setup fail the test instead of blocking it.
        Assert.True(p.WaitForExit(120_000), "Setup did not end");
        return (p.ExitCode, File.Exists(log) ? File.ReadAllText(log) : "");
    }

    /// <summary>The target a .lnk's LinkInfo names, read as both its ANSI and its Unicode LocalBasePath.</summary>
    private static string Target(string lnk)
    {
        var b = File.ReadAllBytes(lnk);
        // A shell link starts with its header size, 0x4C (76 bytes).
        Assert.Equal(0x4C, BitConverter.ToInt32(b, 0));
        // Bit 0 of LinkFlags at offset 20 means an IDList follows the header, with a 2-byte size;
        // for example, a size of 100 puts LinkInfo at 76+2+100=178.
        var info = 76 + ((BitConverter.ToInt32(b, 20) & 1) != 0 ? 2 + BitConverter.ToUInt16(b, 76) : 0);
        // The LocalBasePath offset at LinkInfo+16 is relative to LinkInfo, and the string ends at
        // the next zero byte.
        var at = info + BitConverter.ToInt32(b, info + 16);
        var ansi = Encoding.UTF8.GetString(b, at, Array.IndexOf(b, (byte)0, at) - at);
        // The Unicode path offset sits at LinkInfo+28, and as many UTF-16 units are read as the
        // ANSI path has characters.
        var uni = Encoding.Unicode.GetString(b, info + BitConverter.ToInt32(b, info + 28), ansi.Length * 2);
        Assert.Equal(ansi, uni);
        return ansi;
    }

    [Fact]
    public void StarterInstall_PutsTheFilesInTheFolderAndBothShortcutsOnTheLauncher()
    {
        var dir = Path.Combine(_tmp, "Games", "EltaTro");
        var (code, log) = Run(Payload("1.0.3", "<option/>"), dir);
        Assert.True(code == 0, log);
        Assert.Equal("launcher", File.ReadAllText(Path.Combine(dir, "EltaTroLauncher.exe")));
        Assert.Equal("1.0.3", File.ReadAllText(Path.Combine(dir, "EltaTroNew", "version.txt")));
        foreach (var lnk in new[] { "Desktop/EltaTro.lnk", "Start Menu/Programs/EltaTro.lnk" })
            Assert.Equal(Path.Combine(dir, "EltaTroLauncher.exe"), Target(Path.Combine(Root, lnk)));
    }

    [Fact]
    public void SecondRun_KeepsTheOptionXmlAndNoDesktopLeavesThatShortcutOut()
    {
        var dir = Path.Combine(_tmp, "EltaTro");
        Assert.Equal(0, Run(Payload("1.0.3", "<option/>"), dir, "--no-desktop").code);
        Assert.False(File.Exists(Path.Combine(Root, "Desktop", "EltaTro.lnk")));
        Assert.True(File.Exists(Path.Combine(Root, "Start Menu", "Programs", "EltaTro.lnk")));

        var option = Path.Combine(dir, "EltaTroNew", "option.xml");
        // This simulates a user edit; the next payload ships a new version with a default
        // option.xml, which must not overwrite it.
        File.WriteAllText(option, "<option><width>1920</width></option>");
        var (code, log) = Run(Payload("1.0.4", "<option/>"), dir);
        Assert.True(code == 0, log);
        Assert.Equal("<option><width>1920</width></option>", File.ReadAllText(option));
        Assert.Equal("1.0.4", File.ReadAllText(Path.Combine(dir, "EltaTroNew", "version.txt")));
    }

    [Theory]
    [InlineData("", "Please choose a folder.")]
    [InlineData("/", "The game can't go straight onto a drive.")]
    public void RefusedFolder_Exits2AndWritesNothing(string dir, string why)
    {
        var (code, log) = Run(Payload("1.0.3", "<option/>"), dir);
        Assert.Equal(2, code);
        Assert.Contains("folder refused: " + why, log);
        // A refused folder must leave nothing at the drive root and create no shortcut folders at
        // all.
        Assert.False(File.Exists("/EltaTroLauncher.exe"));
        Assert.False(Directory.Exists(Root));
    }

    [Fact]
    public void FileInTheWay_RetriesThreeTimesThenStopsAsCancelled()
    {
        var dir = Path.Combine(_tmp, "EltaTro");
        // A directory named servers.json makes that file impossible to copy.
        Directory.CreateDirectory(Path.Combine(dir, "servers.json"));
        var (code, log) = Run(Payload("1.0.3", "<option/>"), dir, "--on-error", "retry");
        Assert.True(code == 1, log);
        // Split yields one more piece than there are matches, so 4 means the first attempt plus
        // three retries.
        Assert.Equal(4, log.Split("A file could not be copied").Length - 1);
        Assert.Contains("Installation cancelled", log);
        Assert.False(Directory.Exists(Root));
    }
}
