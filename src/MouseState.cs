using System;
using System.Collections.Generic;
using System.Linq;

namespace HidTester;

sealed class MouseButton(string name)
{
    public readonly string Name = name;
    public bool Down;
    public int Presses;
    public int Chatter;
    public double LastUpMs = double.NaN;
    public double MinGapMs = double.NaN;
}

/// <summary>Test results of the mouse: buttons and their double-click faults, wheel, tilt and report rate.</summary>
sealed class MouseState
{
    const double RateWindowMs = 100;

    public readonly MouseButton[] Buttons = [new("Left"), new("Right"), new("Middle"), new("Back"), new("Forward")];
    static readonly ushort[] DownFlags = [Native.RI_MOUSE_LEFT_BUTTON_DOWN, Native.RI_MOUSE_RIGHT_BUTTON_DOWN,
        Native.RI_MOUSE_MIDDLE_BUTTON_DOWN, Native.RI_MOUSE_BUTTON_4_DOWN, Native.RI_MOUSE_BUTTON_5_DOWN];
    static readonly ushort[] UpFlags = [Native.RI_MOUSE_LEFT_BUTTON_UP, Native.RI_MOUSE_RIGHT_BUTTON_UP,
        Native.RI_MOUSE_MIDDLE_BUTTON_UP, Native.RI_MOUSE_BUTTON_4_UP, Native.RI_MOUSE_BUTTON_5_UP];
    public readonly List<ChatterEvent> Chatter = [];
    public int WheelUp, WheelDown, TiltLeft, TiltRight;
    public double PeakRateHz;
    public string Device = "";
    private readonly Queue<double> _moves = new();

    /// <summary>Of the five buttons, wheel up and wheel down: how many have worked.</summary>
    public int Tested => Buttons.Count(b => b.Presses > 0) + (WheelUp > 0 ? 1 : 0) + (WheelDown > 0 ? 1 : 0);

    /// <summary>One RAWMOUSE report; returns the lines for the log.</summary>
    public List<string> Handle(ushort flags, ushort buttonFlags, short buttonData, int dx, int dy, double ms)
    {
        var notes = new List<string>();
        for (int i = 0; i < Buttons.Length; i++)
        {
            var b = Buttons[i];
            if ((buttonFlags & DownFlags[i]) != 0 && !b.Down)
            {
                b.Down = true;
                b.Presses++;
                double gap = ms - b.LastUpMs;
                string note = "";
                if (!double.IsNaN(gap))
                {
                    if (double.IsNaN(b.MinGapMs) || gap < b.MinGapMs) b.MinGapMs = gap;
                    if (gap < KeyboardState.ChatterMs)
                    {
                        b.Chatter++;
                        Chatter.Add(new ChatterEvent(DateTime.Now, b.Name + " button", gap));
                        note = $"  - CHATTER: pressed again {gap:0} ms after release (double-click fault)";
                    }
                }
                notes.Add("Mouse  " + b.Name + " button" + note);
            }
            if ((buttonFlags & UpFlags[i]) != 0)
            {
                b.Down = false;
                b.LastUpMs = ms;
            }
        }

        // buttonData: 120 a notch, up and right positive
        int notches = Math.Max(1, Math.Abs(buttonData / 120));
        if ((buttonFlags & Native.RI_MOUSE_WHEEL) != 0 && buttonData != 0)
        {
            if (buttonData > 0) WheelUp += notches; else WheelDown += notches;
            notes.Add("Mouse  Wheel " + (buttonData > 0 ? "up" : "down"));
        }
        if ((buttonFlags & Native.RI_MOUSE_HWHEEL) != 0 && buttonData != 0)
        {
            if (buttonData > 0) TiltRight += notches; else TiltLeft += notches;
            notes.Add("Mouse  Tilt " + (buttonData > 0 ? "right" : "left"));
        }

        // report rate: movement reports over the last RateWindowMs, once they span half of it
        if (dx != 0 || dy != 0)
        {
            _moves.Enqueue(ms);
            while (ms - _moves.Peek() > RateWindowMs) _moves.Dequeue();
            double span = ms - _moves.Peek();
            if (span >= RateWindowMs / 2) PeakRateHz = Math.Max(PeakRateHz, (_moves.Count - 1) * 1000 / span);
        }
        return notes;
    }

    public void ReleaseAll()
    {
        foreach (var b in Buttons) b.Down = false;
    }

    public void Reset()
    {
        for (int i = 0; i < Buttons.Length; i++) Buttons[i] = new MouseButton(Buttons[i].Name);
        Chatter.Clear();
        WheelUp = WheelDown = TiltLeft = TiltRight = 0;
        PeakRateHz = 0;
        _moves.Clear();
    }
}
