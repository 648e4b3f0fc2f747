/*
 * Persists launcher preferences as indented JSON in launcher.json under LauncherCore.HomeDir, and
 * supplies GameLink. For the password, only PasswordDpapi is written: the Password property
 * encrypts on set and decrypts on get with Windows DPAPI for the current user. GameLink creates a
 * hidden zero-size window with a fixed GUID title, whose hook answers WM_COPYDATA with its own
 * handle until it is disposed.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows.Interop;

namespace EltaTro.GameLauncher;

/// <summary>อ่าน/เขียน launcher.json (DPAPI สำหรับรหัสผ่าน)</summary>
public sealed class Settings
{
    public bool Remember { get; set; }
    public string User { get; set; } = "";
    public string PasswordDpapi { get; set; } = "";
    /// <summary>ชื่อ shard ที่เลือก</summary>
    public string Server { get; set; } = "";
    public bool WindowLarge { get; set; }
    public int OnGameStart { get; set; }
    public bool FastGpu { get; set; } = true;
    public bool FitScreen { get; set; } = true;
    public int SpeedLimitMb { get; set; }
    public string Theme { get; set; } = "slate";
    public bool Animated { get; set; } = true;
    public string Language { get; set; } = "th";
    public bool Notify { get; set; } = true;
    public bool AutoUpdate { get; set; } = true;
    public bool VerifyBeforePlay { get; set; } = true;
    public string GameDir { get; set; } = "";

    /// <summary>DPAPI user-scope</summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("EltaTro.GameLauncher/1");

    /// <summary>
    /// JsonIgnore keeps the plain password out of launcher.json; only the protected Base64 form is
    /// saved.
    /// </summary>
    [JsonIgnore]
    public string Password
    {
        get
        {
            if (string.IsNullOrEmpty(PasswordDpapi)) return "";
            try
            {
                // Any failure here goes to the catch below, such as bad Base64, or data protected
                // by another Windows user or with different entropy.
                return Encoding.UTF8.GetString(ProtectedData.Unprotect(
                    Convert.FromBase64String(PasswordDpapi), Entropy, DataProtectionScope.CurrentUser));
            }
            catch { return ""; }   // ไฟล์เสีย/อยู่คนละ user ตอบช่องว่าง
        }
        // Null or empty clears the stored value instead of encrypting nothing, which matches the
        // getter's empty check.
        set => PasswordDpapi = string.IsNullOrEmpty(value)
            ? ""
            : Convert.ToBase64String(ProtectedData.Protect(
                Encoding.UTF8.GetBytes(value), Entropy, DataProtectionScope.CurrentUser));
    }

    private static string File => Path.Combine(LauncherCore.HomeDir, "launcher.json");

    public static Settings Load()
    {
        // A file holding the JSON literal null deserializes to null and also gives defaults.
        // Properties absent from the file keep their initializer values.
        try { return JsonSerializer.Deserialize<Settings>(System.IO.File.ReadAllText(File)) ?? new Settings(); }
        catch { return new Settings(); }   // ไฟล์ไม่มี/เสีย = ค่าเริ่มต้น
    }

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(File)!);
        System.IO.File.WriteAllText(File,
            JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }
}

/// <summary>
/// หน้าต่างซ่อนของ launcher ที่ตั้งชื่อเป็น GUID และตอบ WM_COPYDATA ให้เกมรู้ว่า launcher ยังเปิดอยู่
/// </summary>
public sealed class GameLink : IDisposable
{
    public const string Title = "D7CD782E-A5B6-471d-9564-72F87BA18BDF";
    private const int WM_COPYDATA = 0x4A;
    private readonly HwndSource _src;

    public GameLink()
    {
        var p = new HwndSourceParameters(Title) { Width = 0, Height = 0, WindowStyle = unchecked((int)0x80000000) };
        _src = new HwndSource(p);
        _src.AddHook(Hook);
    }

    private nint Hook(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        if (msg != WM_COPYDATA) return nint.Zero;
        handled = true;
        // The handle becomes the return value of the sender's SendMessage. Other messages return
        // zero unhandled, so default processing runs.
        return hwnd;   // ตอบ HWND ของตัวเอง = launcher ยังเปิด
    }

    public void Dispose() => _src.Dispose();
}
