/*
 * Program entry point: Main parses the command line into an Opts, sets Localizer.IsEnglish once,
 * hooks an error handler for the UI thread, then runs a SetupForm built from those options until
 * it closes and returns the form's ExitCode as the process exit code. Localizer keeps every text
 * the user sees as a Thai/English pair under a short key. Translate picks one side by the shared
 * IsEnglish flag, so the flag must be set before any text is built. Opts holds the parsed
 * switches, and WriteLog appends lines to the file named by --log.
 */
using System.Runtime.InteropServices;

namespace EltaTroSetup;

/// <summary>
/// Static, so every window reads the same language; changing IsEnglish later only affects strings
/// translated after the change.
/// </summary>
internal static class Localizer
{
    /// <summary>false = Thai, true = English.</summary>
    public static bool IsEnglish;

    /// <summary>
    /// Each value is a (Thai, English) pair, and both sides of a pair use the same {0}, {1}...
    /// placeholders. Callers must pass that many arguments to Translate: e_nospace, for example,
    /// takes the drive, the free space and the needed size. The index initializer uses the indexer
    /// setter, so a repeated key silently overwrites the earlier entry instead of throwing.
    /// </summary>
    private static readonly Dictionary<string, (string th, string en)> Tab = new()
    {
        ["title"] = ("ติดตั้ง BRIRITRO - EltaTro", "BRIRITRO - EltaTro Setup"),
        ["dlg_title"] = ("BRIRITRO - EltaTro Setup", "BRIRITRO - EltaTro Setup"),
        ["sub0"] = ("ตัวติดตั้งเกม (PC)", "PC game installer"),
        ["sub1"] = ("ขั้นที่ 1 จาก 3  ·  เลือกโฟลเดอร์", "Step 1 of 3  ·  Folder"),
        ["sub2"] = ("ขั้นที่ 2 จาก 3  ·  ทางลัด", "Step 2 of 3  ·  Shortcuts"),
        ["sub3"] = ("ขั้นที่ 3 จาก 3  ·  วางไฟล์", "Step 3 of 3  ·  Installing"),
        ["sub4"] = ("เสร็จสิ้น", "Done"),

        ["back"] = ("ย้อนกลับ", "Back"), ["next"] = ("ถัดไป", "Next"), ["cancel"] = ("ยกเลิก", "Cancel"),
        ["install"] = ("ติดตั้ง", "Install"), ["overwrite"] = ("ติดตั้งทับ", "Install over it"),
        ["finish"] = ("เสร็จสิ้น", "Finish"),
        ["retry"] = ("ลองใหม่", "Try again"),
        ["close"] = ("ปิด", "Close"),
        ["stop"] = ("หยุดติดตั้ง", "Stop"), ["cont"] = ("ติดตั้งต่อ", "Keep installing"),
        ["unexp"] = ("เกิดข้อผิดพลาดที่ไม่คาดคิด:\n{0}", "Unexpected error:\n{0}"),

        ["w_title"] = ("ยินดีต้อนรับสู่การติดตั้ง BRIRITRO - EltaTro (PC)", "Welcome to BRIRITRO - EltaTro (PC) Setup"),
        ["w_ver"] = ("ตัวติดตั้งรุ่น {0}", "Setup version {0}"),
        ["w_date"] = ("   ·   วันที่ {0}", "   ·   {0}"),
        ["w_body"] = ("โปรแกรมนี้จะ\n  •  วางตัวเปิดเกม (BRIRITRO Launcher) และไฟล์เริ่มต้น ประมาณ {0} ลงในโฟลเดอร์ที่คุณเลือก\n  •  สร้างทางลัด EltaTro บนหน้าจอและในเมนู Start (เลือกได้)\n\nเมื่อเปิดเกมครั้งแรก ตัวเปิดเกมจะให้ล็อกอิน แล้วดาวน์โหลดไฟล์เกมที่เหลือเอง (ต้องต่ออินเทอร์เน็ต)",
                      "This Setup will\n  •  put the BRIRITRO Launcher and the starter files (about {0}) in the folder you choose\n  •  create EltaTro shortcuts on the desktop and in the Start menu (optional)\n\nThe first time you open the game, the launcher asks you to log in and then downloads the rest of the game (internet needed)."),
        ["w_body_full"] = ("โปรแกรมนี้จะ\n  •  ติดตั้งเกมทั้งหมด (ประมาณ {0}) จากไฟล์ {1} ที่วางอยู่ข้างตัวติดตั้ง ลงในโฟลเดอร์ที่คุณเลือก\n  •  สร้างทางลัด EltaTro บนหน้าจอและในเมนู Start (เลือกได้)\nเปิดเกมครั้งแรกไม่ต้องดาวน์โหลดไฟล์เกม BRIRITRO Launcher จะโหลดเฉพาะอัปเดตที่ออกใหม่",
                           "This Setup will\n  •  install the whole game (about {0}) from {1}, found next to this Setup, into the folder you choose\n  •  create EltaTro shortcuts on the desktop and in the Start menu (optional)\nNo game download at the first start: the BRIRITRO Launcher only gets newer updates."),
        ["w_req"] = ("สิ่งที่ต้องมี", "You need"),
        ["w_reqs"] = ("  •  Windows 10 หรือ Windows 11 แบบ 64 บิต\n  •  พื้นที่ว่างประมาณ 15 GB (สำหรับเกมทั้งหมดหลังดาวน์โหลดครบ)",
                      "  •  Windows 10 or Windows 11, 64-bit\n  •  About 15 GB of free space (for the whole game once it is downloaded)"),
        ["w_foot"] = ("ตัวติดตั้งนี้ไม่ต่ออินเทอร์เน็ต และไม่ต้องใช้สิทธิ์ผู้ดูแลเครื่อง", "This Setup does not use the internet and does not need administrator rights."),

        ["f_title"] = ("ติดตั้งเกมไว้ที่โฟลเดอร์ไหน", "Where should the game be installed?"),
        ["f_hint"] = ("เกมจะบันทึกค่าตั้งค่าและโหลดอัปเดตลงโฟลเดอร์นี้เอง จึงต้องเป็นที่ที่เขียนไฟล์ได้ และมีที่ว่างประมาณ 15 GB",
                      "The game saves its settings and downloads updates into this folder, so it must be a place it can write to, with about 15 GB free."),
        ["browse"] = ("เลือกโฟลเดอร์...", "Browse..."),
        ["browse_desc"] = ("เลือกโฟลเดอร์ที่จะติดตั้ง EltaTro", "Choose the folder to install EltaTro in"),
        ["e_empty"] = ("กรุณาเลือกโฟลเดอร์ที่จะติดตั้ง", "Please choose a folder."),
        ["e_badpath"] = ("ที่อยู่โฟลเดอร์ไม่ถูกต้อง กรุณาพิมพ์แบบเต็ม เช่น D:\\EltaTro",
                         "That is not a valid folder. Type a full path, for example D:\\EltaTro"),
        ["e_root"] = ("ติดตั้งลงไดรฟ์ตรง ๆ ไม่ได้ กรุณาระบุโฟลเดอร์ เช่น {0}EltaTro",
                      "The game can't go straight onto a drive. Name a folder, for example {0}EltaTro"),
        ["e_protected"] = ("ติดตั้งในโฟลเดอร์นี้ไม่ได้\nเกมต้องบันทึกค่าตั้งค่าและโหลดอัปเดตลงโฟลเดอร์ตัวเอง ใน Program Files / Program Files (x86) / โฟลเดอร์ Windows จะเขียนไฟล์ไม่ได้\nกรุณาเลือกที่อื่น เช่น D:\\EltaTro หรือ C:\\Games\\EltaTro",
                          "The game can't be installed here.\nIt saves settings and downloads updates into its own folder, and Windows blocks writing in Program Files, Program Files (x86) and the Windows folder.\nPlease choose another place, for example D:\\EltaTro or C:\\Games\\EltaTro"),
        ["e_nodrive"] = ("ไม่พบไดรฟ์ {0} หรือไดรฟ์ยังไม่พร้อมใช้", "Drive {0} was not found or is not ready."),
        ["e_nospace"] = ("พื้นที่ว่างในไดรฟ์ {0} เหลือ {1} ไม่พอสำหรับไฟล์ติดตั้ง ({2})\nกรุณาลบไฟล์อื่นให้มีที่ว่าง หรือเลือกไดรฟ์อื่น",
                         "Drive {0} has only {1} free - not enough for the starter files ({2}).\nFree up some space or choose another drive."),
        ["e_nowrite"] = ("เขียนไฟล์ลงโฟลเดอร์นี้ไม่ได้ กรุณาเลือกโฟลเดอร์อื่น เช่น D:\\EltaTro หรือ C:\\Games\\EltaTro\n({0})",
                         "Setup can't write to this folder. Please choose another one, for example D:\\EltaTro or C:\\Games\\EltaTro\n({0})"),
        ["s_existing"] = ("พบ EltaTro ติดตั้งอยู่ในโฟลเดอร์นี้แล้ว\nกด \"ติดตั้งทับ\" เพื่อวางไฟล์ตัวเปิดเกมรุ่นนี้ทับของเดิม (ไฟล์เกมที่โหลดไว้แล้วยังอยู่)\nไม่มีการลบไฟล์ใด และค่าตั้งค่าของคุณ (option.xml, playlist.xml) ไม่ถูกแตะ",
                          "EltaTro is already installed in this folder.\nPress \"Install over it\" to replace the launcher files with this version (game files you already downloaded stay).\nNothing is deleted, and your settings (option.xml, playlist.xml) are not touched."),
        ["s_low"] = ("คำเตือน: พื้นที่ว่างในไดรฟ์ {0} เหลือ {1} น้อยกว่า {2} GB ที่เกมต้องใช้\nติดตั้งต่อได้ แต่ตอนดาวน์โหลดไฟล์เกมที่ว่างอาจไม่พอ",
                     "Warning: drive {0} has {1} free, less than the {2} GB the game needs.\nYou can continue, but the game download may run out of space."),
        ["s_ok"] = ("พื้นที่ว่างในไดรฟ์ {0} มี {1} เพียงพอ", "Drive {0} has {1} free - enough."),
        ["s_nonempty"] = ("โฟลเดอร์นี้มีไฟล์อยู่แล้ว ไฟล์ของเกมจะถูกวางรวมกับไฟล์เดิม (ไม่มีการลบไฟล์ใด)",
                          "This folder already has files. The game files will be added next to them (nothing is deleted)."),

        ["o_title"] = ("ทางลัด", "Shortcuts"),
        ["o_at"] = ("ติดตั้งที่", "Install to"),
        ["o_desk"] = ("สร้างทางลัด \"EltaTro\" บนหน้าจอ (Desktop)", "Create a \"EltaTro\" shortcut on the desktop"),
        ["o_start"] = ("สร้างทางลัด \"EltaTro\" ในเมนู Start", "Create a \"EltaTro\" shortcut in the Start menu"),
        ["o_hint"] = ("ทางลัดทั้งสองเปิด EltaTroLauncher.exe ในโฟลเดอร์เกม\nกด \"ติดตั้ง\" เพื่อเริ่มวางไฟล์",
                      "Both shortcuts open EltaTroLauncher.exe in the game folder.\nPress \"Install\" to start."),

        ["i_title"] = ("กำลังติดตั้ง...", "Installing..."),
        ["i_keep"] = ("กรุณาอย่าปิดหน้าต่างนี้จนกว่าจะเสร็จ", "Please keep this window open until it finishes."),
        ["i_prep"] = ("กำลังเตรียม...", "Preparing..."),
        ["i_file"] = ("กำลังวางไฟล์  {0}", "Copying  {0}"),
        ["i_pct"] = ("{0} %   ·   ไฟล์ที่ {1} จาก {2}   ·   {3} จาก {4}", "{0} %   ·   file {1} of {2}   ·   {3} of {4}"),

        ["d_title"] = ("ติดตั้งเสร็จแล้ว", "Installation complete"),
        ["d_dir"] = ("ติดตั้ง EltaTro ไว้ที่\n{0}", "EltaTro is installed in\n{0}"),
        ["d_run"] = ("เปิดเกมเลย", "Open the game now"),
        ["d_hint"] = ("เปิดเกมครั้งแรก: ล็อกอิน แล้วรอตัวเปิดเกมดาวน์โหลดไฟล์เกมจนครบ จึงกด \"เริ่มเกม\"\nถ้าต้องการถอนเกม: ลบโฟลเดอร์เกมและทางลัดได้เลย (ตัวติดตั้งไม่ได้เขียนอะไรไว้ที่อื่น)",
                      "First start: log in, wait for the launcher to download the game, then start the game.\nTo remove the game: delete the game folder and the shortcuts (Setup writes nothing anywhere else)."),
        ["n_desk_ok"] = ("สร้างทางลัด EltaTro ที่หน้าจอ (Desktop) แล้ว", "EltaTro shortcut created on the desktop"),
        ["n_start_ok"] = ("สร้างทางลัด EltaTro ที่เมนู Start แล้ว", "EltaTro shortcut created in the Start menu"),
        ["n_desk_fail"] = ("สร้างทางลัดที่หน้าจอไม่ได้ ({0}) เปิดเกมจาก EltaTroLauncher.exe ในโฟลเดอร์เกมได้",
                           "The desktop shortcut could not be created ({0}). Open the game with EltaTroLauncher.exe in the game folder."),
        ["n_start_fail"] = ("สร้างทางลัดที่เมนู Start ไม่ได้ ({0}) เปิดเกมจาก EltaTroLauncher.exe ในโฟลเดอร์เกมได้",
                            "The Start menu shortcut could not be created ({0}). Open the game with EltaTroLauncher.exe in the game folder."),
        ["n_kept"] = ("ค่าตั้งค่าเดิมของคุณ (option.xml / playlist.xml) ยังอยู่เหมือนเดิม",
                      "Your existing settings (option.xml / playlist.xml) were kept."),

        ["p_close_t"] = ("กรุณาปิดเกมก่อน", "Please close the game first"),
        ["p_close_m"] = ("{0} กำลังเปิดอยู่จากโฟลเดอร์นี้\n{1}\n\nกรุณาปิดตัวเปิดเกม / เกมให้เรียบร้อย (รวมถึงไอคอนข้างนาฬิกา) แล้วกด \"ลองใหม่\"\nตัวติดตั้งจะไม่ปิดโปรแกรมให้เอง",
                         "{0} is running from this folder\n{1}\n\nClose the launcher / game completely (check the icon next to the clock too), then press \"Try again\".\nSetup will not close programs for you."),
        ["p_fail_t"] = ("ติดตั้งไม่สำเร็จ", "Installation failed"),
        ["p_fail_m"] = ("เกิดข้อผิดพลาด:\n{0}", "Something went wrong:\n{0}"),
        ["p_stop_t"] = ("ยกเลิกการติดตั้งแล้ว", "Installation cancelled"),
        ["p_stop_m"] = ("การติดตั้งยังไม่เสร็จ\nไฟล์ที่วางไปแล้ว (ถ้ามี) ยังอยู่ใน\n{0}\n\nเปิดตัวติดตั้งอีกครั้งเพื่อติดตั้งต่อได้ทุกเมื่อ",
                        "Setup did not finish.\nFiles already copied (if any) are still in\n{0}\n\nRun Setup again any time to continue."),
        ["p_cancel_t"] = ("ยกเลิกการติดตั้ง?", "Cancel the installation?"),
        ["p_cancel_m"] = ("การติดตั้งยังไม่เสร็จ ต้องการหยุดตอนนี้หรือไม่\n(ไฟล์ที่วางไปแล้วจะยังอยู่ เปิดตัวติดตั้งอีกครั้งเพื่อติดตั้งต่อได้)",
                          "Setup is not finished. Stop now?\n(Files already copied stay; run Setup again to continue.)"),
        ["p_launch_t"] = ("เปิดเกมไม่ได้", "Could not open the game"),
        ["p_launch_m"] = ("เปิด EltaTroLauncher.exe ไม่ได้\n({0})\n\nลองเปิดเองจากโฟลเดอร์\n{1}",
                          "EltaTroLauncher.exe did not start\n({0})\n\nTry opening it yourself from\n{1}"),
        ["p_file_t"] = ("วางไฟล์ไม่สำเร็จ", "A file could not be copied"),
        ["p_file_m"] = ("{0}\n\nไฟล์: {1}\n({2})", "{0}\n\nFile: {1}\n({2})"),

        ["x_full"] = ("พื้นที่ในไดรฟ์เต็ม\nกรุณาลบไฟล์อื่นให้มีที่ว่าง แล้วกด \"ลองใหม่\"",
                      "The drive is full.\nFree up some space, then press \"Try again\"."),
        ["x_inuse"] = ("ไฟล์นี้ถูกโปรแกรมอื่นใช้อยู่ (ตัวเกม ตัวเปิดเกม หรือโปรแกรมกันไวรัส)\nกรุณาปิดเกม / ตัวเปิดเกม หรือใส่โฟลเดอร์เกมไว้ในรายการยกเว้น (Exclusion) ของโปรแกรมกันไวรัส แล้วกด \"ลองใหม่\"",
                       "Another program is using this file (the game, the launcher or antivirus).\nClose the game / launcher, or add the game folder to your antivirus exclusions, then press \"Try again\"."),
        ["x_av"] = ("โปรแกรมกันไวรัสกันไฟล์นี้ไว้\nกรุณาใส่โฟลเดอร์เกมไว้ในรายการยกเว้น (Exclusion) ของโปรแกรมกันไวรัส แล้วกด \"ลองใหม่\"",
                    "Antivirus blocked this file.\nAdd the game folder to your antivirus exclusions, then press \"Try again\"."),
        ["x_denied"] = ("ไม่มีสิทธิ์เขียนไฟล์นี้ (โฟลเดอร์ถูกป้องกัน ไฟล์ถูกใช้อยู่ หรือโปรแกรมกันไวรัสกันไว้)\nกรุณาปิดเกม / ตัวเปิดเกม หรือยกเว้นโฟลเดอร์เกมในโปรแกรมกันไวรัส แล้วกด \"ลองใหม่\"",
                        "No permission to write this file (protected folder, file in use, or blocked by antivirus).\nClose the game / launcher, or exclude the game folder in your antivirus, then press \"Try again\"."),
        ["x_other"] = ("เขียนไฟล์ไม่ได้ กรุณาตรวจสอบไดรฟ์แล้วกด \"ลองใหม่\"",
                       "The file could not be written. Check the drive, then press \"Try again\"."),
    };

    public static string Translate(string key, params object[] a)
    {
        // An unknown key comes back unchanged, so a mistyped key shows on screen as the raw key
        // instead of throwing.
        if (!Tab.TryGetValue(key, out var v)) return key;
        var s = IsEnglish ? v.en : v.th;
        // With no arguments the text is returned as is, so a placeholder such as {0} stays
        // literal. With arguments, string.Format fills the placeholders and throws FormatException
        // if the text refers to more of them than were passed.
        return a.Length == 0 ? s : string.Format(s, a);
    }
}

internal static class Program
{
    /// <summary>A Thai Windows defaults to Thai. Thai UI language id = 30.</summary>
    [DllImport("kernel32.dll")]
    private static extern ushort GetUserDefaultUILanguage();

    [STAThread]
    private static int Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        var opts = Opts.Parse(args);
        // An explicit --lang wins. Otherwise the low 10 bits of the user's UI language id, which
        // hold the primary language, are compared with 0x1E. A Thai UI such as 0x041E masks to
        // 0x1E and gives Thai, while 0x0409 masks to 0x09 and gives English. Any language other
        // than Thai therefore falls back to English.
        Localizer.IsEnglish = opts.Lang != null ? opts.Lang == "en" : (GetUserDefaultUILanguage() & 0x3FF) != 0x1E;
        // Sends exceptions on the UI thread to ThreadException instead of the default crash
        // dialog. WinForms only accepts this call before any control is created, which is why it
        // comes before SetupForm is constructed.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += (_, e) =>
        {
            // The full exception, with its stack trace, is logged first so it is kept even when
            // auto mode exits right after.
            Opts.WriteLog(opts, "EXCEPTION: " + e.Exception);
            // In --auto mode no dialog may block, so the process ends at once with exit code 4,
            // and Main's EXIT log line is not written on this path.
            if (opts.Auto) Environment.Exit(4);
            // When interactive, only the message is shown and the message loop keeps running, so
            // the installer window stays open after the error.
            MessageBox.Show(Localizer.Translate("unexp", e.Exception.Message), Localizer.Translate("dlg_title"),
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        };
        // The form receives the whole Opts. Its ExitCode is read after Run returns, and the using
        // statement disposes the form only after that read.
        using var form = new SetupForm(opts);
        Application.Run(form);
        // Logged just before returning, so a log that ends without an EXIT line means the process
        // left through Environment.Exit or crashed.
        Opts.WriteLog(opts, "EXIT=" + form.ExitCode);
        return form.ExitCode;
    }
}

/// <summary>Command line for Setup: --auto, --dir, --launch, --no-desktop,
/// --no-startmenu, --payload, --log, --pidfile, --shortcut-root, --on-error, --need-gb, --lang.</summary>
internal sealed class Opts
{
    /// <summary>
    /// Switches that take a value; each stays null unless its switch is given. Lang stays null
    /// unless --lang is th or en, and Main takes null as "follow Windows".
    /// </summary>
    public string? Dir, ShortcutRoot, Shots, Log, PidFile, Lang, Payload;
    /// <summary>
    /// Switches that are set by presence alone; no value follows them.
    /// </summary>
    public bool Auto, AutoLaunch, NoDesktop, NoStartMenu;
    /// <summary>
    /// Stored exactly as typed after --on-error; it is not checked against any set of allowed
    /// values here.
    /// </summary>
    public string OnError = "cancel";
    /// <summary>
    /// Default free-space figure in GB, replaced when --need-gb is given.
    /// </summary>
    public double NeedGb = 15.0;

    public static Opts Parse(string[] a)
    {
        var o = new Opts();
        for (var i = 0; i < a.Length; i++)
        {
            // Only the switch name is matched case-insensitively; values are kept as typed.
            // Unknown arguments, including stray values, are skipped silently.
            switch (a[i].ToLowerInvariant())
            {
                case "--auto": o.Auto = true; break;
                case "--launch": o.AutoLaunch = true; break;
                case "--no-desktop": o.NoDesktop = true; break;
                case "--no-startmenu": o.NoStartMenu = true; break;
                case "--dir": o.Dir = Val(a, ref i); break;
                case "--payload": o.Payload = Val(a, ref i); break;
                case "--shortcut-root": o.ShortcutRoot = Val(a, ref i); break;
                case "--shots": o.Shots = Val(a, ref i); break;
                case "--log": o.Log = Val(a, ref i); break;
                case "--pidfile": o.PidFile = Val(a, ref i); break;
                case "--on-error": o.OnError = Val(a, ref i); break;
                case "--need-gb":
                    // A missing or unparsable number makes TryParse store 0 in NeedGb rather than
                    // keep 15. Parsing uses the current culture, so whether "15.5" or "15,5" is
                    // read depends on system settings.
                    double.TryParse(Val(a, ref i), out o.NeedGb);
                    break;
                case "--lang":
                    var l = Val(a, ref i).ToLowerInvariant();
                    // Any other language value is ignored, which leaves Lang null and lets the
                    // Windows language decide.
                    if (l is "th" or "en") o.Lang = l;
                    break;
            }
        }
        return o;
    }

    /// <summary>
    /// Takes the next argument and moves i past it, so the loop does not read it as a switch. The
    /// next argument is taken even if it looks like a switch: {"--dir","--auto"} sets Dir to
    /// "--auto", and Auto stays false. When the switch is the last argument, an empty string is
    /// returned and i is left alone: {"--dir"} gives Dir = "".
    /// </summary>
    private static string Val(string[] a, ref int i) => i + 1 < a.Length ? a[++i] : "";

    public static void WriteLog(Opts o, string line)
    {
        // Logging is off unless --log named a file.
        if (o.Log == null) return;
        // Each line gets a local HH:mm:ss.fff time stamp and a CRLF ending, and is written as
        // UTF-8 without a byte order mark. Every failure is swallowed, so a bad log path never
        // stops setup.
        try { File.AppendAllText(o.Log, $"{DateTime.Now:HH:mm:ss.fff} {line}\r\n", new System.Text.UTF8Encoding(false)); }
        catch { }
    }
}

/// <summary>The user closed the window mid-install.</summary>
internal sealed class InstallAborted : Exception { }
