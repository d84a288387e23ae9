using System;
using System.Collections.Generic;
using System.Linq;

namespace HidTester;

/// <summary>A key or control that the drawing has no place for.</summary>
sealed class ExtraKey
{
    public string Label = "";
    public string Detail = "";
    public int Presses;
    public bool Down;
}

/// <summary>A second press that came too soon after a release.</summary>
sealed class ChatterEvent(DateTime when, string what, double gapMs)
{
    public readonly DateTime When = when;
    public readonly string What = what;
    public readonly double GapMs = gapMs;
}

/// <summary>Test results of the keyboard: presses, held keys and chatter of every drawn key, and the keys outside the drawing.</summary>
sealed class KeyboardState
{
    /// <summary>A press within this many ms of the same key's release is switch bounce.</summary>
    public const double ChatterMs = 30;

    public readonly List<KeyDef> Keys = KeyLayout.Build();
    public readonly Dictionary<string, ExtraKey> Extra = [];
    public readonly List<ChatterEvent> Chatter = [];
    public string LastKey = "";
    public int MaxHeld;

    public int TotalMain => Keys.Count(k => !k.Media);
    public int TestedMain => Keys.Count(k => !k.Media && k.Presses > 0);
    public int TestedMedia => Keys.Count(k => k.Media && k.Presses > 0);
    public int TotalPresses => Keys.Sum(k => k.Presses) + Extra.Values.Sum(x => x.Presses);
    public int Held => Keys.Count(k => k.Down) + Extra.Values.Count(x => x.Down);

    /// <summary>Records one key event; returns a line for the log, or null.</summary>
    public string? Handle(KeyEvent e)
    {
        var k = KeyLayout.Find(Keys, e.Vk, e.Scan, e.Extended);
        if (k is null)
            return HandleExtra($"vk{e.Vk:X2}/{(e.Extended ? "e0" : "")}{e.Scan:x2}", KeyLayout.VkName(e.Vk),
                $"vk 0x{e.Vk:X2}, scan {(e.Extended ? "E0 " : "")}{e.Scan:X2}", !e.Up, e.Injected);
        if (e.Up)
        {
            k.Down = false;
            k.LastUpMs = e.Ms;
            return null;
        }
        // Windows repeats key-down while a key is held, so only the first one counts.
        if (k.Down) return null;   // auto-repeat

        k.Down = true;
        k.Presses++;
        LastKey = k.Name;
        // Taken after Down is set, so it includes this key.
        MaxHeld = Math.Max(MaxHeld, Held);
        // NaN until the first release, so the first press is never chatter. A release at 1000.0 ms
        // and a press at 1018.5 give 18.5 ms, which is below 30 ms and counts as chatter.
        double gap = e.Ms - k.LastUpMs;
        string note = "";
        if (!double.IsNaN(gap))
        {
            if (double.IsNaN(k.MinGapMs) || gap < k.MinGapMs) k.MinGapMs = gap;
            if (gap < ChatterMs)
            {
                k.Chatter++;
                Chatter.Add(new ChatterEvent(DateTime.Now, k.Name, gap));
                note = $"  - CHATTER: pressed again {gap:0} ms after release";
            }
        }
        return "Key  " + k.Name + note + (e.Injected ? "  (injected by software)" : "");
    }

    /// <summary>A HID consumer or system control, e.g. Brightness +.</summary>
    public string? HandleUsage(ushort page, ushort usage, bool down, string device)
        => HandleExtra($"hid{page:X2}/{usage:X3}", HidUsages.Name(page, usage),
            $"HID page 0x{page:X2}, usage 0x{usage:X3}" + (device.Length > 0 ? ", " + device : ""), down, false);

    private string? HandleExtra(string id, string label, string detail, bool down, bool injected)
    {
        Extra.TryGetValue(id, out var x);
        if (!down)
        {
            // A release of a control never pressed creates no entry.
            if (x is not null) x.Down = false;
            return null;
        }
        // Label and detail are fixed at the first press.
        if (x is null) Extra[id] = x = new ExtraKey { Label = label, Detail = detail };
        else if (x.Down) return null;   // auto-repeat
        x.Down = true;
        x.Presses++;
        LastKey = label;
        MaxHeld = Math.Max(MaxHeld, Held);
        return "Key  " + label + "  (outside the drawing: " + detail + ")" + (injected ? "  (injected by software)" : "");
    }

    /// <summary>Releases that never arrived (the window lost focus) are taken as done.</summary>
    public void ReleaseAll()
    {
        // LastUpMs stays untouched, so the next gap is measured from the last release actually
        // seen.
        foreach (var k in Keys) k.Down = false;
        foreach (var x in Extra.Values) x.Down = false;
    }

    public void Reset()
    {
        foreach (var k in Keys) k.ResetTest();
        // Drawn keys are kept and only their counts are cleared; extra keys are removed
        // completely.
        Extra.Clear();
        Chatter.Clear();
        LastKey = "";
        MaxHeld = 0;
    }
}
