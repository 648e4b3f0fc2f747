/*
 * Provides two pieces of launcher plumbing. PauseGate lets the UI stop and restart background
 * download work: Pause installs a pending TaskCompletionSource under a lock, and workers await
 * WaitAsync at their checkpoints and wait on that task. Resume completes the task and clears the
 * field, so every waiter continues and later checks pass straight through. Loc translates UI text
 * between Thai and English: T looks a Thai string up in the English table when Lang is "en".
 * ApplyTo walks a WPF logical tree and remembers each element's first-seen text in an attached
 * property, so repeated language switches always translate from that original.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace EltaTro.GameLauncher;

/// <summary>หยุด/ทำต่องานดาวน์โหลด: Pause() ปิดประตู, Resume() เปิดแล้วปลุกตัวที่รออยู่</summary>
public sealed class PauseGate
{
    /// <summary>
    /// Guards _wait. Pause, Resume, Paused and WaitAsync all read or replace the field inside this
    /// lock, so a worker that grabbed the task is always released by the Resume that later
    /// completes that same task.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// RunContinuationsAsynchronously matters because Resume calls TrySetResult while holding
    /// _lock. Without it, awaiting workers could resume inline on the calling thread, still inside
    /// the lock, and run their download code before Resume returns.
    /// </summary>
    private TaskCompletionSource? _wait;   // null = ทำงานปกติ; ค้าง = pause
    /// <summary>
    /// The lock only makes the read consistent with Pause and Resume. The answer can be out of date
    /// as soon as it is returned, so it suits display rather than decisions a worker depends on.
    /// </summary>
    public bool Paused { get { lock (_lock) { return _wait != null; } } }
    /// <summary>
    /// ??= makes Pause idempotent: a second call keeps the first task, so workers already waiting
    /// stay attached to the one Resume will complete. A fresh task is created after each Resume,
    /// since a completed TaskCompletionSource cannot be reset.
    /// </summary>
    public void Pause()  { lock (_lock) { _wait ??= new(TaskCreationOptions.RunContinuationsAsynchronously); } }
    /// <summary>
    /// Completing before clearing releases every worker blocked in WaitAsync at once, and clearing
    /// makes the next WaitAsync return Task.CompletedTask. When not paused, _wait is null and the
    /// call does nothing. A worker waiting through WaitAsync(ct) stops with a cancellation when ct
    /// fires, while the gate itself stays paused.
    /// </summary>
    public void Resume() { lock (_lock) { _wait?.TrySetResult(); _wait = null; } }
    /// <summary>worker เรียกตรงจุดพัก: ทำงานต่อทันที หรือรอ Resume (cancellable)</summary>
    public Task WaitAsync(CancellationToken ct) { lock (_lock) return _wait == null ? Task.CompletedTask : _wait.Task.WaitAsync(ct); }
}

/// <summary>สตริง UI ไทย◄►อังกฤษ — key = ไทย (ภาษาหลัก)</summary>
public static class Loc
{
    /// <summary>ภาษา launcher: "en" = อังกฤษ ค่าอื่น = ไทย</summary>
    public static string Lang { get; set; } = "th";

    /// <summary>
    /// Private attached property holding the text an element showed the first time Swap saw it. It
    /// is registered without metadata, so GetValue returns null for an element never swapped, which
    /// is how Swap tells a first visit from later ones. Because it is attached, it can be set on
    /// any DependencyObject, not only on Loc.
    /// </summary>
    private static readonly DependencyProperty SourceProperty = DependencyProperty.RegisterAttached(
        "Source", typeof(string), typeof(Loc));

    /// <summary>สลับภาษาข้อความทั้งต้นไม้: หาคำแปลจากข้อความต้นฉบับ (Source) ที่จำไว้ครั้งแรก
    /// ไม่ใช่จากข้อความปัจจุบัน สลับกี่รอบก็ตรง ข้อความที่ไม่มีในตารางคงเดิม</summary>
    public static void ApplyTo(DependencyObject root)
    {
        // Only non-empty text is swapped, so an empty TextBlock gets no recorded original. If text
        // is assigned later, the next ApplyTo records that text instead. Setting Text replaces any
        // inline runs with one plain string.
        if (root is TextBlock tb && tb.Text.Length > 0) tb.Text = Swap(tb, tb.Text);
        // Covers buttons, labels and other content controls only when Content is a plain string.
        // Controls holding panels or other elements are skipped here, and their inner TextBlocks
        // are reached through the recursion below.
        if (root is ContentControl cc && cc.Content is string cs) cc.Content = Swap(cc, cs);
        // Unlike the two cases above, tooltips are looked up from their current value and get no
        // recorded original. Only string tooltips are touched; a ToolTip object is left as it is.
        if (root is FrameworkElement fe && fe.ToolTip is string tip) fe.ToolTip = T(tip);
        // Recurses through the logical tree only, so elements created by control templates or item
        // containers, which exist only in the visual tree, are not visited. GetChildren also
        // yields plain strings such as a control's Content; OfType drops them, since their owning
        // control was already handled above.
        foreach (var child in LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>()) ApplyTo(child);
    }

    /// <summary>
    /// Returns the translation for an element's text, always based on the recorded original rather
    /// than what the element shows now. This means a Thai to English to Thai round trip returns to
    /// the exact Thai key.
    /// </summary>
    private static string Swap(DependencyObject d, string now)
    {
        // Null means this element has not been swapped before.
        var canonical = d.GetValue(SourceProperty) as string;
        // Example: a button showing "ทำต่อ" with Lang "en" records "ทำต่อ" and displays "Resume".
        // After Lang becomes "th", the next call reads "ทำต่อ" back and T returns it unchanged.
        // The recorded value is never updated, so text the program assigns after an element's
        // first swap is replaced, on the next ApplyTo, by the translation of the first recorded
        // value.
        if (canonical == null) { canonical = now; d.SetValue(SourceProperty, canonical); }   // ครั้งแรก = ตัวนี้คือต้นฉบับ
        // Strings missing from En come back unchanged in either language, so untranslated text
        // simply stays Thai.
        return T(canonical);
    }

    /// <summary>คำแปลอังกฤษ key = ข้อความไทย</summary>
    private static readonly System.Collections.Generic.Dictionary<string, string> En = new()
    {
        ["เข้าสู่ระบบ"] = "Log in",
        ["ใช้บัญชี {0} ของคุณ"] = "Use your {0} account",
        ["ไอดี"] = "ID", ["รหัสผ่าน"] = "Password", ["จดจำฉัน"] = "Remember me",
        ["ลืมรหัสผ่าน"] = "Forgot password", ["ยังไม่มีบัญชี?"] = "No account yet?", ["สมัครสมาชิก"] = "Sign up",
        ["เล่นข้ามแพลตฟอร์มด้วยบัญชีเดียว"] = "One account across platforms",
        ["ตำนานเกมแข่งรถในเมือง\nกลับมาอีกครั้งในรูปแบบใหม่"] = "The legendary city racer\nis back in a new form",
        ["กำลังตรวจสอบบัญชี..."] = "Checking account...",
        ["กรอกไอดีและรหัสผ่าน"] = "Enter your ID and password",
        ["ไม่เจอโฟลเดอร์เกม EltaTroNew ข้าง launcher"] = "Game folder not found next to the launcher",
        ["เว็บไซต์"] = "Website", ["ย่อ"] = "Minimize", ["ปิด"] = "Close",
        ["ติดต่อทีมงานที่ {0}"] = "Contact the team at {0}", ["ยังไม่มีลิงก์นี้"] = "This link is not available yet",
        ["หน้าหลัก"] = "Home", ["ข่าวสาร"] = "News", ["อันดับ"] = "Rank", ["ตั้งค่า"] = "Settings",
        ["ช่วยเหลือ"] = "Help", ["บัญชีของฉัน"] = "My account", ["ออกจากระบบ"] = "Log out",
        ["ออนไลน์"] = "Online", ["ต่อเซิร์ฟเวอร์ไม่ได้"] = "Server unreachable", ["ปิดปรับปรุง"] = "Maintenance",
        ["รายการไฟล์จากเซิร์ฟเวอร์ไม่ครบ"] = "The file list from the server is incomplete",
        ["ตรวจไฟล์ทั้งชุดอีกครั้ง..."] = "Checking the whole version again...",
        ["ไฟล์ยังไม่ครบ {0} ไฟล์ ({1})"] = "{0} files are still not right ({1})",
        ["เอาไฟล์เก่าออก {0} ไฟล์"] = "{0} old files removed",
        ["แพตช์"] = "patch",
        ["ยังไม่ประกาศเวลาเปิด"] = "Opening time not announced yet", ["พร้อมเล่น"] = "Ready",
        ["เวอร์ชันล่าสุด"] = "Latest version", ["เริ่มเกม"] = "Play", ["หยุดชั่วคราว"] = "Pause",
        ["ทำต่อ"] = "Resume", ["อัปเดต"] = "Update", ["ลองใหม่"] = "Retry",
        ["ไม่พบไฟล์ Easy Anti-Cheat จึงเปิดเกมไม่ได้ กรุณาตรวจไฟล์เกมใหม่"] = "Easy Anti-Cheat files are missing, so the game cannot start. Please verify the game files",
        ["กำลังติดตั้ง Easy Anti-Cheat"] = "Installing Easy Anti-Cheat",
        ["กรุณากดยอมรับหน้าต่างของ Windows"] = "Please accept the Windows prompt",
        ["กำลังเปิดเกมผ่าน Easy Anti-Cheat"] = "Starting the game with Easy Anti-Cheat",
        ["เปิด Easy Anti-Cheat ไม่ได้ จึงไม่เปิดเกม"] = "Easy Anti-Cheat could not start, so the game was not started",
        ["Easy Anti-Cheat เปิดเกมไม่สำเร็จ"] = "Easy Anti-Cheat could not start the game",
        ["ต้องกดยอมรับหน้าต่างของ Windows เพื่อติดตั้ง Easy Anti-Cheat ถึงจะเล่นเกมได้"] = "You must accept the Windows prompt to install Easy Anti-Cheat before playing",
        ["เปิดตัวติดตั้ง Easy Anti-Cheat ไม่ได้"] = "The Easy Anti-Cheat installer could not start",
        ["เกมเปิดอยู่แล้วในเครื่องนี้"] = "The game is already running on this PC",
        ["ปิดเกมที่เปิดอยู่ก่อน จึงจะเริ่มเกมใหม่ได้"] = "Close the running game before starting another",
        ["เปิดเกมได้ครั้งละ 1 หน้าต่าง"] = "One game at a time",
        ["ยังเข้าเกมไม่ได้"] = "Not available", ["กำลังเปิดเกม…"] = "Starting…",
        ["เกมเปิดอยู่"] = "Game running", ["กำลังตรวจสอบ"] = "Checking", ["กำลังตรวจสอบไฟล์"] = "Checking files",
        ["กำลังขอรายการไฟล์จากเซิร์ฟเวอร์..."] = "Asking the server for the file list...",
        ["มีอัปเดตใหม่"] = "Update available", ["{0} ไฟล์"] = "{0} files", ["ไฟล์"] = "files",
        ["กำลังอัปเดต"] = "Updating", ["เหลือประมาณ {0} วินาที"] = "about {0} s left",
        ["ลองใหม่ครั้งที่"] = "retry", ["อัปเดต launcher แล้ว"] = "Launcher updated",
        ["กำลังเปิด launcher ตัวใหม่..."] = "Starting the new launcher...", ["อัปเดตแล้ว {0} ไฟล์"] = "{0} files updated",
        ["ตรวจแล้ว {0} ไฟล์ ไม่มีอะไรต้องอัปเดต"] = "{0} files checked, nothing to update",
        ["อัปเดตไม่สำเร็จ"] = "Update failed", ["ปิดปรับปรุงชั่วคราว"] = "Down for maintenance",
        ["เปิดอีกครั้ง {0}"] = "back {0}", ["ระหว่างนี้ยังเปลี่ยนการตั้งค่าและอ่านข่าวได้ตามปกติ"] = "Settings and news still work in the meantime",
        ["เกมเปิดแล้ว · Launcher ย่อไปที่ถาดระบบ"] = "Game started · Launcher moved to the tray",
        ["เกมเปิดแล้ว"] = "Game started", ["เกมเปิดอยู่แล้ว"] = "The game is already running",
        ["เปิดเกมไม่ได้"] = "Could not start the game",
        ["ปิดเกมก่อนแล้วค่อยเปลี่ยนบัญชี"] = "Close the game before changing account",
        ["เกมยังเปิดอยู่ ปิด launcher จะปิดเกมด้วย ต่อไหม?"] = "The game is running. Closing the launcher closes the game too. Continue?",
        ["เปิด Launcher"] = "Open Launcher", ["ออก"] = "Quit",
        ["เซิร์ฟเวอร์อัปเดตมีคนโหลดเยอะ กำลังรอคิว..."] = "The update server is busy, waiting in line...",
        ["ข่าวล่าสุด"] = "Latest news", ["ดูทั้งหมด"] = "View all", ["ติดตามข่าวสาร"] = "Follow us",
        ["อ่านรายละเอียด"] = "Read more", ["ยังไม่มีข่าวจากเซิร์ฟเวอร์"] = "No news from the server yet",
        ["กำลังโหลดข่าว..."] = "Loading news...",
        ["ทั้งหมด"] = "All", ["ประกาศ"] = "Notice", ["กิจกรรม"] = "Event",
        ["ประกาศ อัปเดต และกิจกรรมล่าสุดจากทีมงาน"] = "Notices, updates and events from the team",
        ["กลับ"] = "Back", ["ข่าวอื่น"] = "More news",
        ["อันดับจะแสดงเมื่อเซิร์ฟเวอร์เปิดระบบนี้"] = "Shown once the server opens this system",
        ["สัปดาห์นี้"] = "This week", ["เดือนนี้"] = "This month", ["ระยะทาง"] = "Distance",
        ["คอมโบ"] = "Combo", ["คลับ"] = "Club", ["ผู้เล่น"] = "Player", ["เปลี่ยนแปลง"] = "Change",
        ["ยังไม่มีข้อมูลอันดับจากเซิร์ฟเวอร์"] = "No ranking data from the server yet",
        ["การแสดงผล"] = "Display", ["ทั่วไป"] = "General", ["เกม"] = "Game", ["ภาพและเสียงในเกม"] = "In-game video & sound",
        ["การดาวน์โหลด"] = "Downloads", ["บัญชี"] = "Account",
        ["ปรับหน้าตา Launcher ได้ทันที ไม่มีผลกับในเกม"] = "Changes the Launcher at once, not the game",
        ["ธีม"] = "Theme", ["Light หรือ Slate"] = "Light or Slate",
        ["ภาพพื้นหลังเคลื่อนไหว"] = "Moving backgrounds", ["ปิดเพื่อประหยัดพลังงานและแบตเตอรี่"] = "Turn off to save power and battery",
        ["ภาษา"] = "Language", ["ภาษาของ Launcher"] = "The Launcher's language", ["ไทย"] = "ไทย",
        ["ขนาดหน้าต่าง"] = "Window size", ["ขนาดเมื่อเปิด Launcher"] = "Size of the Launcher window",
        ["การทำงานของ Launcher"] = "How the Launcher behaves",
        ["เปิด Launcher พร้อม Windows"] = "Start with Windows",
        ["เมื่อเริ่มเกม"] = "When the game starts", ["สิ่งที่ Launcher ทำหลังเปิดเกม"] = "What the Launcher does after starting the game",
        ["Launcher ทำงานซ่อนอยู่จนเกมปิด"] = "The Launcher stays hidden until the game closes",
        ["ย่อไปถาดระบบ"] = "To tray", ["ปิด Launcher"] = "Close", ["ไม่ทำอะไร"] = "Nothing",
        ["แจ้งเตือนข่าวและกิจกรรม"] = "News and event alerts", ["แสดงการแจ้งเตือนบน Windows ระหว่างอยู่ในถาดระบบ"] = "Windows notifications while in the tray",
        ["ส่งข้อมูลการใช้งานแบบไม่ระบุตัวตน"] = "Send anonymous usage data", ["ยังไม่มีการเก็บข้อมูล"] = "Nothing is collected",
        ["ตำแหน่งติดตั้งและการตรวจไฟล์"] = "Install location and file check",
        ["ไม่เจอโฟลเดอร์เกม"] = "Game folder not found", ["เปลี่ยน"] = "Change", ["เปิด"] = "Open",
        ["โฟลเดอร์ติดตั้ง"] = "Install folder", ["กำลังคำนวณ..."] = "Calculating...", ["ใช้พื้นที่ {0:0.0} GB"] = "Uses {0:0.0} GB",
        ["ตรวจซ่อมไฟล์เกม"] = "Repair game files", ["ตรวจและดาวน์โหลดไฟล์ที่เสียหายใหม่"] = "Check and download damaged files again",
        ["เริ่มตรวจซ่อม"] = "Start repair", ["ตรวจไฟล์ทุกครั้งก่อนเริ่มเกม"] = "Check files before every start", ["แนะนำให้เปิดไว้"] = "Recommended",
        ["ให้เกมใช้การ์ดจอแยก"] = "Use the dedicated graphics card", ["บนโน้ตบุ๊กที่มีการ์ดจอ 2 ตัว"] = "On laptops with two graphics chips",
        ["ลดขนาดหน้าต่างเกมเองถ้าใหญ่เกินจอ"] = "Shrink the game window if larger than the screen", ["เช่น -windowed"] = "e.g. -windowed",
        ["พารามิเตอร์เพิ่มเติม"] = "Extra parameters",
        ["ยังไม่เปิดใช้งาน"] = "Not available yet", ["ถอนการติดตั้งเกม"] = "Uninstall the game",
        ["ยังไม่เปิดใช้งาน ลบโฟลเดอร์เกมเองได้"] = "Not available yet; delete the game folder yourself",
        ["ถอนการติดตั้ง"] = "Uninstall", ["ปิดเกมก่อน"] = "Close the game first", ["โฟลเดอร์นี้ไม่มีตัวเกม"] = "This folder has no game in it",
        ["ปิดเกมก่อนแล้วค่อยตรวจไฟล์"] = "Close the game before checking files", ["กำลังตรวจซ่อมไฟล์เกม"] = "Repairing game files",
        ["ความเร็วและการอัปเดต"] = "Speed and updates",
        ["อัปเดตอัตโนมัติ"] = "Automatic updates", ["ดาวน์โหลดอัปเดตทันทีเมื่อมีเวอร์ชันใหม่"] = "Download a new version as soon as there is one",
        ["จำกัดความเร็วดาวน์โหลด"] = "Download speed limit", ["ไม่จำกัด"] = "No limit",
        ["ดาวน์โหลดระหว่างเล่นเกม"] = "Download while playing",
        ["เซิร์ฟเวอร์ดาวน์โหลด"] = "Download server", ["ตอนนี้มีเซิร์ฟเวอร์เดียว"] = "There is one server for now", ["อัตโนมัติ"] = "Automatic",
        ["ข้อมูลบัญชี {0}"] = "Your {0} account",
        ["กำลังตรวจอัปเดต Launcher..."] = "Checking for a Launcher update...", ["กำลังอัปเดต Launcher {0}%"] = "Updating Launcher {0}%",
        ["กำลังเปิด Launcher ตัวใหม่..."] = "Starting the new Launcher...",
        ["ตรวจอัปเดต Launcher ไม่ได้ (ต่อเซิร์ฟเวอร์อัปเดตไม่ได้) · ล็อกอินได้ตามปกติ หรือเปิด Launcher ใหม่เพื่อลองอีกครั้ง"] = "Could not check for a Launcher update (update server unreachable). You can still log in, or restart the Launcher to try again.",
        ["อัปเดต Launcher ไม่สำเร็จ ใช้ตัวเดิมต่อได้"] = "The Launcher update failed. This Launcher stays in use.",
        ["Launcher ตัวใหม่เปิดไม่ขึ้น จึงใช้ตัวเดิมต่อ"] = "The new Launcher did not start, so this one stays in use.",
        // บัญชี / ตั้งค่าเกม / ช่วยเหลือ
        ["คัดลอก ID"] = "Copy ID", ["คัดลอกแล้ว"] = "Copied", ["คัดลอกไม่ได้"] = "Could not copy", ["อีเมล"] = "Email", ["เปลี่ยนอีเมล"] = "Change email",
        ["เปลี่ยนรหัสผ่าน"] = "Change password", ["ยืนยันตัวตนสองขั้นตอน"] = "Two-step verification",
        ["ออกจากระบบบนเครื่องนี้"] = "Log out on this PC",
        ["ปิดเกมก่อน (เกมเขียน option.xml ทับตอนปิด)"] = "Close the game first (it overwrites option.xml when it closes)",
        ["บันทึกไม่ได้"] = "Could not save",
        ["เก็บใน option.xml มีผลตอนเปิดเกมครั้งถัดไป"] = "Kept in option.xml, used at the next game start",
        ["ยังไม่มี option.xml เปิดเกม 1 ครั้งเพื่อสร้างค่าเริ่มต้น แล้วค่อยมาตั้งที่นี่"] = "No option.xml yet: start the game once to create it, then come back",
        ["จอนี้ {0}×{1} · Scale {2:0}%"] = "This screen {0}×{1} · Scale {2:0}%",
        ["หน้าจอ"] = "Screen", ["หน้าต่าง"] = "Window", ["เต็มจอ"] = "Full screen", ["ความละเอียด"] = "Resolution",
        ["เสียง"] = "Sound", ["เพลง"] = "Music", ["เสียงเอฟเฟกต์"] = "Effects", ["เสียงเครื่องยนต์"] = "Engine",
        ["ภาพ"] = "Video", ["ภาพเบลอตามความเร็ว"] = "Motion blur",
        ["แสงเรือง (Glow)"] = "Glow", ["เงาสะท้อนบนตัวรถ"] = "Car reflections", ["สะท้อนบนน้ำ"] = "Water reflections",
        ["ป้ายโฆษณาข้างถนน"] = "Roadside signs",
        ["ในเกม"] = "In game", ["บอลลูนแชทเหนือรถ"] = "Chat balloons", ["คำอธิบายปุ่ม (tooltip)"] = "Tooltips",
        ["รับคำชวนปาร์ตี้"] = "Accept party invites", ["รับคำขอเป็นเพื่อน"] = "Accept friend requests",
        ["รับคำชวนเข้าคลับ"] = "Accept club invites", ["รับคำขอแลกเปลี่ยน"] = "Accept trade requests",
        ["คืนค่าเริ่มต้น"] = "Reset to defaults",
        ["ใช้แก้จอดำ / ภาพเพี้ยน เกมจะสร้างค่าใหม่ตอนเปิด"] = "Fixes a black or broken picture; the game makes new values at its start",
        ["คืนค่าตั้งค่าเกมทั้งหมดเป็นค่าเริ่มต้น?"] = "Reset all game settings to their defaults?",
        ["คืนค่าแล้ว ค่าเก่าเก็บไว้ที่ option.xml.launcher_backup"] = "Reset; the old values are in option.xml.launcher_backup",
        ["คืนค่าไม่ได้"] = "Could not reset",
        ["คำถามที่พบบ่อยและช่องทางติดต่อทีมงาน"] = "Common questions and how to reach the team",
        ["ติดต่อทีมงาน"] = "Contact the team",
        ["ตอบกลับภายใน 24 ชั่วโมง · ทุกวัน 10:00–22:00 น."] = "Reply within 24 hours · daily 10:00–22:00",
        ["ข้อมูลเครื่อง"] = "This PC", ["คัดลอก"] = "Copy", ["คัดลอกข้อมูลเครื่องแล้ว"] = "PC details copied",
        ["ส่งรายงานปัญหา"] = "Report a problem",
        ["คัดลอกข้อมูลเครื่องแล้ว วางในอีเมลถึงทีมงาน"] = "PC details copied: paste them into the mail",
        ["ระบบปฏิบัติการ"] = "Operating system", ["การ์ดจอ"] = "Graphics", ["หน่วยความจำ"] = "Memory",
        ["Launcher / เกม"] = "Launcher / game", ["ความละเอียดจอ"] = "Screen",
        ["ค้างหน้า \"เคลื่อนย้ายเข้าสู่ Field\""] = "Stuck on \"entering Field\"",
        ["ไฟล์เกมไม่ครบ (มักเป็น DataSub) กด \"ตรวจซ่อมไฟล์เกม\" ด้านขวา แล้วดูข้อมูลเครื่องว่า DataSub ครบ 20/20"] = "Game files are missing (usually DataSub). Press \"Repair game files\" on the right, then check that DataSub shows 20/20.",
        ["เปิดครั้งแรกหน้าต่างเกมค้างนาน"] = "The game window hangs at the first start",
        ["ครั้งแรกเกมเตรียมไฟล์ข้อมูล 1-2 นาที รอจนเสร็จ ครั้งต่อไปจะเร็ว"] = "The first start prepares data for 1-2 minutes. Later starts are fast.",
        ["จอดำ / ภาพเพี้ยน / เปิดมาใหญ่เกินจอ"] = "Black screen / broken picture / window too large",
        ["ตั้งค่า > ภาพและเสียงในเกม > คืนค่าเริ่มต้น หรือเลือกโหมดหน้าต่างและความละเอียดที่เล็กลง"] = "Settings > In-game video & sound > Reset to defaults, or choose window mode and a smaller resolution.",
        ["ภาพเบลอบนจอ 2K / 4K"] = "Blurry picture on a 2K / 4K screen",
        ["เลือกความละเอียดเท่าจอใน ตั้งค่า > ภาพและเสียงในเกม"] = "Choose the screen's own resolution in Settings > In-game video & sound.",
        ["โน้ตบุ๊กกระตุก"] = "Stutter on a laptop",
        ["เปิด \"ให้เกมใช้การ์ดจอแยก\" ใน ตั้งค่า > เกม แล้วเปิดเกมใหม่ และเสียบสายชาร์จ"] = "Turn on \"Use the dedicated graphics card\" in Settings > Game, restart the game and plug in the charger.",
        ["ใช้บัญชีเดียวกันบนมือถือได้ไหม"] = "Can I use the same account on a phone?",
        ["ได้ เข้าสู่ระบบด้วยไอดีเดิมบน iOS หรือ Android ข้อมูลอยู่ที่เซิร์ฟเวอร์เดียวกัน"] = "Yes. Log in with the same ID on iOS or Android; your data is on the same server.",
        ["โฟลเดอร์เกมเขียนไฟล์ไม่ได้"] = "The game folder cannot be written",
        ["\"โฟลเดอร์เกมเขียนไฟล์ไม่ได้\""] = "\"The game folder cannot be written\"",
        ["ย้ายโฟลเดอร์ EltaTro ออกจาก Program Files ไปไว้เช่น C:\\Games\\EltaTro"] = "Move the EltaTro folder out of Program Files, for example to C:\\Games\\EltaTro.",
        ["\"กรุณาเปิดเกมผ่าน BrileVel.exe\""] = "\"Please start the game through BrileVel.exe\"",
        ["เปิดเกมจาก launcher นี้เท่านั้น"] = "Start the game from this launcher only.",
        ["Windows แจ้งเตือน \"Windows protected your PC\""] = "Windows says \"Windows protected your PC\"",
        ["กด More info แล้วเลือก Run anyway"] = "Press More info, then Run anyway.",
        ["โปรแกรมกันไวรัสลบไฟล์"] = "An antivirus removes files",
        ["ใส่โฟลเดอร์เกมในรายการยกเว้น (Exclusion) แล้วกด \"ตรวจซ่อมไฟล์เกม\""] = "Add the game folder to its exclusions, then press \"Repair game files\".",
        ["เกมปิดเอง"] = "The game closes by itself",
        ["กด \"ส่งรายงานปัญหา\" แล้วแนบไฟล์ rcxth_crash.log ในโฟลเดอร์เกม"] = "Press \"Report a problem\" and attach rcxth_crash.log from the game folder.",
    };

    /// <summary>
    /// Translates only when Lang is exactly "en", compared case-sensitively, and the key exists
    /// under the dictionary's default ordinal, case-sensitive comparer. Any other language value,
    /// or a miss, returns the input. Keys with placeholders must be looked up before formatting:
    /// T("{0} ไฟล์") gives "{0} files", ready for string.Format, whereas an already formatted "12
    /// ไฟล์" matches nothing and stays Thai. The table is filled with indexer assignments, so a
    /// repeated key silently keeps its last value instead of throwing.
    /// </summary>
    public static string T(string th) => Lang == "en" && En.TryGetValue(th, out var e) ? e : th;
}
