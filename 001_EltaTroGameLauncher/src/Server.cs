/*
 * Holds update-server types: ServerEntry carries one shard's name, host, two ports and two more
 * text fields, none null by default, and PatchBusyException signals a busy server.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace EltaTro.GameLauncher;

/// <summary>หนึ่ง shard ใน servers.json ของเซิร์ฟเวอร์อัปเดต</summary>
public sealed class ServerEntry
{
    public string Name { get; set; } = "";
    public string Host { get; set; } = "";
    public int Port { get; set; } = 2102;
    public int PatchPort { get; set; } = 2103;
    public string Fallback { get; set; } = "";
    public string Connect { get; set; } = "";
}

/// <summary>เซิร์ฟเวอร์อัปเดตตอบว่าไม่ว่าง ให้รอคิว</summary>
public sealed class PatchBusyException : IOException
{
    /// <summary>
    /// The fixed message is also a key in Loc's table.
    /// </summary>
    public PatchBusyException() : base("เซิร์ฟเวอร์อัปเดตมีคนโหลดเยอะ กำลังรอคิว...") { }
}
