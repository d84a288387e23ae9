/*
 * Defines the fixed on-screen keyboard and maps raw key events onto it. Build returns a new list
 * of KeyDef objects placed in key units on a 22.5 by 7.4 grid. Each key is matched either by
 * virtual-key code or by scan code plus extended flag. Find resolves an incoming event against
 * that list, and the Down, Presses, Chatter and timing fields on each KeyDef hold test results
 * that ResetTest clears. VkName turns virtual-key codes into display names and also backs
 * KeyDef.Name.
 */
using System.Collections.Generic;

namespace HidTester;

/// <summary>
/// Geometry and metadata of one physical key.
/// A key is matched by scan code when Vk == 0; otherwise it is matched by virtual key.
/// </summary>
sealed class KeyDef
{
    public string Label = "";
    /// <summary>
    /// Position and size are in key units from the board's top-left corner, which the view
    /// multiplies by its pixel unit; width and height default to one key.
    /// </summary>
    public float X, Y, W = 1f, H = 1f;
    public int Scan;          // 0 when matched by virtual key
    /// <summary>
    /// Set for extended scan codes, so one scan can name two keys, e.g. 0x47 is numpad 7 without it
    /// and Home with it.
    /// </summary>
    public bool Ext;
    public int Vk;            // non-zero: matched by virtual key
    public bool IsoEnter;     // ISO Enter: drawn with the indented outline
    public bool Media;        // font hint
    /// <summary>
    /// Order matters: virtual-key and media keys go to VkName first, so Num Lock at X 18.5 reads
    /// "Num Lock" rather than "Num Num". Other keys at X 18.5 or more are numpad keys, e.g. label
    /// "7" gives "Num 7" and the extended 0x1C key gives "Num Enter". Extended arrow scans go
    /// through virtual keys, e.g. 0x48 maps to 38, which VkName reads as "Up".
    /// </summary>
    public string Name
    {
        get
        {
            if (Media || Vk != 0) return KeyLayout.VkName(Vk);
            if (X >= 18.5f) return Ext && Scan == 0x1C ? "Num Enter" : "Num " + Label;
            if (Ext && Scan is 0x48 or 0x4B or 0x4D or 0x50)
                return KeyLayout.VkName(Scan switch { 0x48 => 38, 0x50 => 40, 0x4B => 37, _ => 39 });
            return Label;
        }
    }
    /// <summary>
    /// Scan-matched keys give the hex scan with an "e0" prefix when extended, e.g. extended Del
    /// 0x53 gives "e053" and Esc gives "01"; virtual-key keys give "vk" plus the decimal code, e.g.
    /// 0xA0 gives "vk160".
    /// </summary>
    public string Id => Vk == 0 ? (Ext ? "e0" : "") + Scan.ToString("x2") : "vk" + Vk;

    public bool Down;
    public int Presses;
    public int Chatter;
    public double LastUpMs = double.NaN;
    public double MinGapMs = double.NaN;

    /// <summary>
    /// Clears only test results; label, position and matching fields stay, so the same list can be
    /// retested.
    /// </summary>
    public void ResetTest()
    {
        Down = false;
        Presses = 0;
        Chatter = 0;
        LastUpMs = MinGapMs = double.NaN;
    }
}

static class KeyLayout
{
    /// <summary>Top edge of the function row, below the media row.</summary>
    public const float MainTop = 1.15f;
    /// <summary>
    /// Board extent in key units: the number row sits 1.25 below MainTop and the following four
    /// rows are one unit apart, so the last row ends at 6.4 + 1 = 7.4; the numpad ends at 21.5 + 1
    /// = 22.5.
    /// </summary>
    public const float Width = 22.5f;
    public const float Height = 7.4f;

    /// <summary>
    /// Each call builds new objects, so each caller gets independent test state; list order is also
    /// the order Find searches.
    /// </summary>
    public static List<KeyDef> Build()
    {
        var keys = new List<KeyDef>();

        // --- media row ---------------------------------------------------
        var media = new (string Label, int Vk)[]
        {
            ("Mute", 0xAD), ("Vol -", 0xAE), ("Vol +", 0xAF), ("Prev", 0xB1),
            ("Play", 0xB3), ("Stop", 0xB2), ("Next", 0xB0), ("Mail", 0xB4),
            ("Media", 0xB5), ("App 1", 0xB6), ("Calc", 0xB7), ("Back", 0xA6),
            ("Fwd", 0xA7), ("Reload", 0xA8), ("Halt", 0xA9), ("Search", 0xAA),
            ("Favs", 0xAB), ("Home", 0xAC), ("Sleep", 0x5F),
        };
        // The nineteen media keys share the full width evenly, 22.5 / 19 ≈ 1.18 units each, in a
        // 0.8-unit-high row.
        float w = Width / media.Length;
        for (int i = 0; i < media.Length; i++)
            keys.Add(new KeyDef { Label = media[i].Label, X = i * w, Y = 0f, W = w, H = 0.8f, Vk = media[i].Vk, Media = true });

        // --- function row ---------------------------------------------------
        float y = MainTop;
        Sc(keys, "Esc", 0, y, 0x01);
        string[] f = { "F1", "F2", "F3", "F4", "F5", "F6", "F7", "F8", "F9", "F10", "F11", "F12" };
        int[] fs = { 0x3B, 0x3C, 0x3D, 0x3E, 0x3F, 0x40, 0x41, 0x42, 0x43, 0x44, 0x57, 0x58 };
        // Integer division adds half a unit after each group of four: F1 sits at 2, F5 at 2 + 4 +
        // 0.5 = 6.5, F9 at 11 and F12 at 14, ending before PrtSc at 15.25.
        for (int i = 0; i < 12; i++) Sc(keys, f[i], 2f + i + (i / 4) * 0.5f, y, fs[i]);
        Vk(keys, "PrtSc", 15.25f, y, 0x2C);
        Sc(keys, "ScrLk", 16.25f, y, 0x46);
        Vk(keys, "Pause", 17.25f, y, 0x13);

        // --- number row -----------------------------------------------------
        y += 1.25f;
        Sc(keys, "`", 0, y, 0x29);
        string digits = "1234567890";
        for (int i = 0; i < 10; i++) Sc(keys, digits[i].ToString(), 1 + i, y, 0x02 + i);
        Sc(keys, "-", 11, y, 0x0C);
        Sc(keys, "=", 12, y, 0x0D);
        Sc(keys, "Backspace", 13, y, 0x0E, 2);
        Sc(keys, "Ins", 15.25f, y, 0x52, 1, true);
        Sc(keys, "Home", 16.25f, y, 0x47, 1, true);
        Sc(keys, "PgUp", 17.25f, y, 0x49, 1, true);
        Vk(keys, "Num", 18.5f, y, 0x90);
        Sc(keys, "/", 19.5f, y, 0x35, 1, true);
        Sc(keys, "*", 20.5f, y, 0x37);
        Sc(keys, "-", 21.5f, y, 0x4A);

        // --- top letter row ---------------------------------------------------
        y += 1f;
        Sc(keys, "Tab", 0, y, 0x0F, 1.5f);
        string top = "QWERTYUIOP";
        for (int i = 0; i < 10; i++) Sc(keys, top[i].ToString(), 1.5f + i, y, 0x10 + i);
        Sc(keys, "[", 11.5f, y, 0x1A);
        Sc(keys, "]", 12.5f, y, 0x1B);
        // Spans this row and the home row (H = 2); KeyPath starts its lower stem at X 13.75,
        // exactly where the backslash key at 12.75 ends.
        keys.Add(new KeyDef { Label = "Enter", X = 13.5f, Y = y, W = 1.5f, H = 2f, Scan = 0x1C, IsoEnter = true });
        Sc(keys, "Del", 15.25f, y, 0x53, 1, true);
        Sc(keys, "End", 16.25f, y, 0x4F, 1, true);
        Sc(keys, "PgDn", 17.25f, y, 0x51, 1, true);
        Sc(keys, "7", 18.5f, y, 0x47);
        Sc(keys, "8", 19.5f, y, 0x48);
        Sc(keys, "9", 20.5f, y, 0x49);
        keys.Add(new KeyDef { Label = "+", X = 21.5f, Y = y, H = 2f, Scan = 0x4E }); // tall Num+

        // --- home row -----------------------------------------------------------
        y += 1f;
        Sc(keys, "Caps", 0, y, 0x3A, 1.75f);
        string home = "ASDFGHJKL";
        for (int i = 0; i < 9; i++) Sc(keys, home[i].ToString(), 1.75f + i, y, 0x1E + i);
        Sc(keys, ";", 10.75f, y, 0x27);
        Sc(keys, "'", 11.75f, y, 0x28);
        Sc(keys, "\\", 12.75f, y, 0x2B);
        Sc(keys, "4", 18.5f, y, 0x4B);
        Sc(keys, "5", 19.5f, y, 0x4C);
        Sc(keys, "6", 20.5f, y, 0x4D);

        // --- bottom letter row ----------------------------------------------------
        y += 1f;
        Vk(keys, "Shift", 0, y, 0xA0, 1.25f);
        Sc(keys, "<>", 1.25f, y, 0x56);         // the ISO 102nd key
        string bottom = "ZXCVBNM";
        for (int i = 0; i < 7; i++) Sc(keys, bottom[i].ToString(), 2.25f + i, y, 0x2C + i);
        Sc(keys, ",", 9.25f, y, 0x33);
        Sc(keys, ".", 10.25f, y, 0x34);
        Sc(keys, "/", 11.25f, y, 0x35);
        Vk(keys, "Shift", 12.25f, y, 0xA1, 2.75f);
        Sc(keys, "↑", 16.25f, y, 0x48, 1, true);
        Sc(keys, "1", 18.5f, y, 0x4F);
        Sc(keys, "2", 19.5f, y, 0x50);
        Sc(keys, "3", 20.5f, y, 0x51);
        // Shares scan 0x1C with the main Enter and differs only by Ext, which Name also uses to
        // label it.
        keys.Add(new KeyDef { Label = "Enter", X = 21.5f, Y = y, H = 2f, Scan = 0x1C, Ext = true }); // Num Enter

        // --- bottom modifier row ------------------------------------------------------
        y += 1f;
        Vk(keys, "Ctrl", 0, y, 0xA2, 1.25f);
        Vk(keys, "Win", 1.25f, y, 0x5B, 1.25f);
        Vk(keys, "Alt", 2.5f, y, 0xA4, 1.25f);
        Sc(keys, "Space", 3.75f, y, 0x39, 6.25f);
        Vk(keys, "AltGr", 10, y, 0xA5, 1.25f);
        Vk(keys, "Win", 11.25f, y, 0x5C, 1.25f);
        Vk(keys, "Menu", 12.5f, y, 0x5D, 1.25f);
        Vk(keys, "Ctrl", 13.75f, y, 0xA3, 1.25f);
        Sc(keys, "←", 15.25f, y, 0x4B, 1, true);
        Sc(keys, "↓", 16.25f, y, 0x50, 1, true);
        Sc(keys, "→", 17.25f, y, 0x4D, 1, true);
        Sc(keys, "0", 18.5f, y, 0x52, 2);
        Sc(keys, ".", 20.5f, y, 0x53);

        return keys;
    }

    private static void Sc(List<KeyDef> k, string label, float x, float y, int scan, float w = 1, bool ext = false)
        => k.Add(new KeyDef { Label = label, X = x, Y = y, W = w, Scan = scan, Ext = ext });

    private static void Vk(List<KeyDef> k, string label, float x, float y, int vk, float w = 1)
        => k.Add(new KeyDef { Label = label, X = x, Y = y, W = w, Vk = vk });

    /// <summary>Match a raw event to a drawn key.</summary>
    public static KeyDef? Find(List<KeyDef> keys, int vk, int scan, bool ext)
    {
        // A virtual-key entry wins whenever its code equals the event's vk, whatever the scan; the
        // Vk != 0 test keeps scan-matched keys out of this pass.
        foreach (var x in keys)
            if (x.Vk != 0 && x.Vk == vk) return x;

        // Codes listed in IsVkMatched resolve only through their virtual key, so an unmatched one,
        // e.g. the generic Shift 0x10, returns null instead of reaching the scan search.
        if (IsVkMatched(vk)) return null;

        // Scan and Ext must both agree, so extended navigation keys and the numpad keys sharing
        // their scans never match each other.
        foreach (var x in keys)
            if (x.Vk == 0 && x.Scan == scan && x.Ext == ext) return x;
        return null;
    }

    /// <summary>
    /// Includes every virtual-key code used in Build plus the generic 0x10 to 0x12 modifiers; the
    /// 0xA0 to 0xB7 range holds the side-specific modifiers and most media keys.
    /// </summary>
    private static bool IsVkMatched(int vk) =>
        vk is 0x10 or 0x11 or 0x12 or 0x13 or 0x2C or 0x5B or 0x5C or 0x5D or 0x90 or 0x5F
           or (>= 0xA0 and <= 0xB7);

    /// <summary>
    /// Ranges are tried first: 0x30 to 0x39 and 0x41 to 0x5A become their ASCII character (0x41
    /// gives "A"), 0x70 to 0x87 give F1 to F24 (0x7B gives "F12"), 0x60 to 0x69 give Num 0 to Num
    /// 9. Unlisted codes become hex with at least two digits, e.g. 0xE9 gives "VK 0xE9".
    /// </summary>
    public static string VkName(int vk) => vk switch
    {
        >= 0x30 and <= 0x39 => ((char)vk).ToString(),
        >= 0x41 and <= 0x5A => ((char)vk).ToString(),
        >= 0x70 and <= 0x87 => "F" + (vk - 0x6F),
        >= 0x60 and <= 0x69 => "Num " + (vk - 0x60),
        0x03 => "Cancel",
        0x08 => "Backspace",
        0x09 => "Tab",
        0x0C => "Clear",
        0x0D => "Enter",
        0x10 => "Shift",
        0x11 => "Ctrl",
        0x12 => "Alt",
        0x13 => "Pause",
        0x14 => "Caps Lock",
        0x15 => "Kana/Hangul",
        0x17 => "Junja",
        0x18 => "Final",
        0x19 => "Kanji/Hanja",
        0x1B => "Esc",
        0x1C => "Convert",
        0x1D => "Non-convert",
        0x1E => "Accept",
        0x1F => "Mode change",
        0x20 => "Space",
        0x21 => "Page Up",
        0x22 => "Page Down",
        0x23 => "End",
        0x24 => "Home",
        0x25 => "Left",
        0x26 => "Up",
        0x27 => "Right",
        0x28 => "Down",
        0x29 => "Select",
        0x2A => "Print",
        0x2B => "Execute",
        0x2C => "Print Screen",
        0x2D => "Insert",
        0x2E => "Delete",
        0x2F => "Help",
        0x5B => "Left Win",
        0x5C => "Right Win",
        0x5D => "Menu",
        0x5F => "Sleep",
        0x6A => "Num *",
        0x6B => "Num +",
        0x6C => "Separator",
        0x6D => "Num -",
        0x6E => "Num .",
        0x6F => "Num /",
        0x90 => "Num Lock",
        0x91 => "Scroll Lock",
        0xA0 => "Left Shift",
        0xA1 => "Right Shift",
        0xA2 => "Left Ctrl",
        0xA3 => "Right Ctrl",
        0xA4 => "Left Alt",
        0xA5 => "Right Alt",
        0xA6 => "Browser Back",
        0xA7 => "Browser Forward",
        0xA8 => "Browser Refresh",
        0xA9 => "Browser Stop",
        0xAA => "Browser Search",
        0xAB => "Browser Favorites",
        0xAC => "Browser Home",
        0xAD => "Volume Mute",
        0xAE => "Volume Down",
        0xAF => "Volume Up",
        0xB0 => "Next Track",
        0xB1 => "Previous Track",
        0xB2 => "Media Stop",
        0xB3 => "Play/Pause",
        0xB4 => "Mail",
        0xB5 => "Media Select",
        0xB6 => "Launch App 1",
        0xB7 => "Launch App 2",
        0xBA => "OEM 1 (;)",
        0xBB => "OEM + (=)",
        0xBC => "OEM , ",
        0xBD => "OEM -",
        0xBE => "OEM .",
        0xBF => "OEM 2 (/)",
        0xC0 => "OEM 3 (`)",
        0xDB => "OEM 4 ([)",
        0xDC => "OEM 5 (\\)",
        0xDD => "OEM 6 (])",
        0xDE => "OEM 7 (')",
        0xDF => "OEM 8",
        0xE2 => "OEM 102 (<>)",
        0xE5 => "IME Process",
        0xE7 => "Packet",
        0xF6 => "Attn",
        0xF7 => "CrSel",
        0xF8 => "ExSel",
        0xF9 => "Erase EOF",
        0xFA => "Play",
        0xFB => "Zoom",
        0xFD => "PA1",
        0xFE => "OEM Clear",
        0xFF => "No VK",
        _ => $"VK 0x{vk:X2}",
    };
}
