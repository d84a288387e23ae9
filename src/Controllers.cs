using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace HidTester
{
    /// <summary>
    /// One manager fed from two sources at once that never need to know about each other:
    /// XInput (gives battery and rumble) and WinMM (every other game controller Windows knows).
    /// </summary>
    internal sealed class Controllers
    {
        public readonly List<Pad> Pads = new List<Pad>();
        public event Action<string> Log;
        private readonly Stopwatch _clock = Stopwatch.StartNew();

        //XInput: a slot that answered with an error is probed again only after a second.
        private bool _xinput = true;
        private readonly double[] _xinputNextProbe = new double[4];

        //WinMM
        private volatile List<(uint id, Native.JOYCAPSW caps)> _winmmFound;
        private double _winmmNextScan;
        private bool _scanning;
        private readonly Dictionary<string, (int axis, uint min, uint max)[]> _ranges = new Dictionary<string, (int, uint, uint)[]>();

        /// <summary>Simulated controllers instead of the real ones.</summary>
        public bool Demo;
        private Pad _demoX, _demoJ;

        /// <summary>
        /// Button names as XInput numbers them; slot 11 is the unused gap in XINPUT_GAMEPAD_...
        /// constants and is shown as a bare number so nobody is told a button exists that cannot light up.
        /// </summary>
        public static readonly string[] XButtonNames = { "Up", "Down", "Left", "Right", "Start", "Back", "LS", "RS", "LB", "RB", "Guide", "", "A", "B", "X", "Y" };

        public void Poll()
        {
            double now = _clock.Elapsed.TotalMilliseconds;
            if (Demo) { PollDemo(now); return; }
            if (_xinput) PollXInput(now);
            PollWinMM(now);
        }

        //-------------------------------------- XInput

        private void PollXInput(double now)
        {
            for (uint i = 0; i < 4; i++)
            {
                var pad = Pads.FirstOrDefault(p => p.Key == "x" + i);
                if ((pad == null || !pad.Connected) && now < _xinputNextProbe[i]) continue; //known-dead slot, check once a second

                uint r;
                Native.XINPUT_STATE st;
                try
                {
                    try { r = Native.XInputGetStateEx(i, out st); }
                    catch (EntryPointNotFoundException) { r = Native.XInputGetState(i, out st); } //no ordinal 100 in this XInput DLL
                }
                catch (DllNotFoundException)
                {
                    _xinput = false; //no XInput DLL on this system
                    Log?.Invoke("XInput is not available on this system; Xbox pads show up only through WinMM.");
                    return;
                }

                if (r != 0)
                {
                    _xinputNextProbe[i] = now + 1000;
                    if (pad != null && pad.Connected) { pad.Connected = false; Log?.Invoke(pad.Name + " disconnected."); }
                    continue;
                }
                if (pad == null)
                {
                    pad = NewXPad(i);
                    Pads.Insert(Pads.Count(p => p.Kind == "XInput"), pad);
                    Log?.Invoke($"{pad.Name} connected (XInput slot {i + 1}).");
                }
                else if (!pad.Connected) { pad.Connected = true; Log?.Invoke(pad.Name + " connected again."); }

                if (st.dwPacketNumber != pad.LastPacket) pad.Updates++;
                pad.LastPacket = st.dwPacketNumber;

                //-32768..32767, Y comes as is: XInput already reports up as positive
                pad.Axes[0].Add(st.sThumbLX / 32767.0, st.sThumbLX);
                pad.Axes[1].Add(st.sThumbLY / 32767.0, st.sThumbLY);
                pad.Axes[2].Add(st.sThumbRX / 32767.0, st.sThumbRX);
                pad.Axes[3].Add(st.sThumbRY / 32767.0, st.sThumbRY);
                pad.Axes[4].Add(st.bLeftTrigger / 255.0, st.bLeftTrigger);
                pad.Axes[5].Add(st.bRightTrigger / 255.0, st.bRightTrigger);
                foreach (var s in pad.Sticks) s.Add(pad.Axes[s.AxisX].Value, pad.Axes[s.AxisY].Value);

                for (int b = 0; b < 16; b++)
                    SetButton(pad, b, (st.wButtons & (1 << b)) != 0);
                pad.Pov = DpadToPov(st.wButtons);
                MarkPov(pad);

                if (pad.Updates % 64 == 1) ReadBattery(pad);
            }
        }

        private Pad NewXPad(uint i)
        {
            var pad = new Pad { Key = "x" + i, Index = i, Kind = "XInput", Connected = true, CanRumble = true };
            string type = "Gamepad";
            try
            {
                if (Native.XInputGetCapabilities(i, 0, out var caps) == 0)
                {
                    switch (caps.SubType)
                    {
                        case 1: type = "Gamepad"; break;
                        case 2: type = "Wheel"; break;
                        case 3: type = "Arcade stick"; break;
                        case 4: type = "Flight stick"; break;
                        case 5: type = "Dance pad"; break;
                        case 6:
                        case 7:
                        case 11: type = "Guitar"; break;
                        case 8: type = "Drum kit"; break;
                        case 19: type = "Arcade pad"; break;
                        default: type = "Controller"; break;
                    }
                }
            }
            catch { }
            pad.Name = $"Xbox {type} #{i + 1}";

            foreach (string n in new[] { "Left X", "Left Y", "Right X", "Right Y" })
                pad.Axes.Add(new AxisStat { Name = n });
            pad.Axes.Add(new AxisStat { Name = "LT", Trigger = true });
            pad.Axes.Add(new AxisStat { Name = "RT", Trigger = true });
            pad.Sticks.Add(new StickTrace { AxisX = 0, AxisY = 1, DeadZone = 7849 / 32767.0 });
            pad.Sticks.Add(new StickTrace { AxisX = 2, AxisY = 3, DeadZone = 8689 / 32767.0 });

            pad.ButtonNames = XButtonNames;
            pad.Buttons = new bool[16];
            pad.Presses = new int[16];
            pad.HasPov = true;
            pad.Note = "Raw values, XInput has no Windows calibration. Dead zone rings are Microsoft's recommended values.";
            ReadBattery(pad);
            return pad;
        }

        private static int DpadToPov(ushort b)
        {
            bool u = (b & Native.Dpad.Up) != 0, d = (b & Native.Dpad.Down) != 0, l = (b & Native.Dpad.Left) != 0, r = (b & Native.Dpad.Right) != 0;
            if (u & r) return 4500;
            if (r & d) return 13500;
            if (d & l) return 22500;
            if (l & u) return 31500;
            if (u) return 0;
            if (r) return 9000;
            if (d) return 18000;
            if (l) return 27000;
            return -1;
        }

        private static void ReadBattery(Pad pad)
        {
            try
            {
                if (Native.XInputGetBatteryInformation(pad.Index, 0, out var b) != 0) return;
                string type;
                switch (b.BatteryType)
                {
                    case 1: type = "wired"; break;
                    case 2: type = "alkaline"; break;
                    case 3: type = "NiMH"; break;
                    case 255: type = "unknown type"; break;
                    default: type = null; break;
                }
                string level = null;
                if (b.BatteryType != 1)
                {
                    switch (b.BatteryLevel)
                    {
                        case 0: level = "empty"; break;
                        case 1: level = "low"; break;
                        case 2: level = "medium"; break;
                        case 3: level = "full"; break;
                        default: level = null; break;
                    }
                }
                pad.Battery = b.BatteryType == 1 ? "Wired" : ((level + (type == null ? "" : " (" + type + ")")).Trim());
            }
            catch { }
        }

        /// <summary>Sets both motor speeds; 0/0 stops them.</summary>
        public void Rumble(Pad pad, ushort left, ushort right)
        {
            if (pad.Kind != "XInput" || !pad.Connected) return;
            var v = new Native.XINPUT_VIBRATION { wLeftMotorSpeed = left, wRightMotorSpeed = right };
            try { Native.XInputSetState(pad.Index, ref v); } catch { }
        }
        public void StopAllRumble()
        {
            foreach (var p in Pads.Where(p => p.Kind == "XInput")) Rumble(p, 0, 0);
        }

        //-------------------------------------- WinMM

        private void PollWinMM(double now)
        {
            if (now >= _winmmNextScan && !_scanning)
            {
                //Enumeration can be slow, so it happens off the UI thread.
                _scanning = true;
                _winmmNextScan = now + 2000;
                Task.Run(() => { try { _winmmFound = ScanWinMM(); } finally { _scanning = false; } });
            }
            var found = _winmmFound;
            if (found != null)
            {
                _winmmFound = null;
                foreach (var (id, c) in found)
                {
                    var pad = Pads.FirstOrDefault(p => p.Key == "j" + id);
                    if (pad == null)
                    {
                        pad = NewJoyPad(id, c);
                        Pads.Add(pad);
                        Log?.Invoke($"{pad.Name} connected (game controller {id + 1}, {pad.Axes.Count} axes, {pad.Buttons.Length} buttons{(pad.HasPov ? ", hat" : "")}).");
                    }
                    else if (!pad.Connected) { pad.Connected = true; Log?.Invoke(pad.Name + " connected again."); }
                }
            }
            foreach (var pad in Pads)
            {
                if (pad.Kind != "WinMM" || !pad.Connected) continue;
                var info = new Native.JOYINFOEX { dwSize = (uint)Marshal.SizeOf<Native.JOYINFOEX>(), dwFlags = Native.JOY_RETURNALL | Native.JOY_RETURNPOVCTS };
                if (Native.joyGetPosEx(pad.Index, ref info) != 0) { pad.Connected = false; Log?.Invoke(pad.Name + " disconnected."); continue; }
                pad.Updates++;

                var raw = new[] { info.dwXpos, info.dwYpos, info.dwZpos, info.dwRpos, info.dwUpos, info.dwVpos };
                for (int i = 0; i < pad.Axes.Count; i++)
                {
                    var a = pad.Axes[i];
                    var r = _ranges[pad.Key][i];
                    double v = r.max > r.min ? ((double)raw[r.axis] - r.min) / (r.max - r.min) * 2 - 1 : 0;
                    if (a.Name == "Y" || a.Name == "R") v = -v; //WinMM reports up as the low end
                    a.Add(v, raw[r.axis]);
                }
                foreach (var s in pad.Sticks) s.Add(pad.Axes[s.AxisX].Value, pad.Axes[s.AxisY].Value);
                for (int b = 0; b < pad.Buttons.Length; b++)
                    SetButton(pad, b, (info.dwButtons & (1u << b)) != 0);
                if (pad.HasPov)
                {
                    pad.Pov = info.dwPOV > 36000 ? -1 : (int)info.dwPOV;
                    MarkPov(pad);
                }
            }
        }

        private Pad NewJoyPad(uint id, Native.JOYCAPSW c)
        {
            var pad = new Pad { Key = "j" + id, Index = id, Kind = "WinMM", Connected = true };
            pad.Name = OemName(id, c);

            //Only axes the driver declared.
            var axes = new List<(string name, int axis, uint min, uint max)>
            {
                ("X", 0, c.wXmin, c.wXmax), ("Y", 1, c.wYmin, c.wYmax),
            };
            if ((c.wCaps & 0x0001) != 0) axes.Add(("Z", 2, c.wZmin, c.wZmax));
            if ((c.wCaps & 0x0002) != 0) axes.Add(("R", 3, c.wRmin, c.wRmax));
            if ((c.wCaps & 0x0004) != 0) axes.Add(("U", 4, c.wUmin, c.wUmax));
            if ((c.wCaps & 0x0008) != 0) axes.Add(("V", 5, c.wVmin, c.wVmax));
            foreach (var a in axes) pad.Axes.Add(new AxisStat { Name = a.name });
            _ranges[pad.Key] = axes.Select(a => (a.axis, a.min, a.max)).ToArray();

            pad.Sticks.Add(new StickTrace { AxisX = 0, AxisY = 1 });
            int z = axes.FindIndex(a => a.name == "Z"), r = axes.FindIndex(a => a.name == "R");
            if (z >= 0 && r >= 0) pad.Sticks.Add(new StickTrace { AxisX = z, AxisY = r });

            int btn = (int)Math.Min(Math.Max(c.wNumButtons, 1u), 32u); //JOYINFOEX has no bit above 31
            pad.ButtonNames = Enumerable.Range(1, btn).Select(i => i.ToString()).ToArray();
            pad.Buttons = new bool[btn];
            pad.Presses = new int[btn];

            pad.HasPov = (c.wCaps & 0x0010) != 0;
            pad.Note = "Values with the Windows calibration applied (Game Controllers, joy.cpl). WinMM reads at most 6 axes and 32 buttons.";
            return pad;
        }

        private static List<(uint id, Native.JOYCAPSW caps)> ScanWinMM()
        {
            var found = new List<(uint, Native.JOYCAPSW)>();
            //joyGetNumDevs reports how many devices the driver supports, not what is connected,
            //so every slot must be probed.
            uint n = Math.Min(Native.joyGetNumDevs(), 16);
            for (uint i = 0; i < n; i++)
            {
                var info = new Native.JOYINFOEX { dwSize = (uint)Marshal.SizeOf<Native.JOYINFOEX>(), dwFlags = Native.JOY_RETURNALL };
                if (Native.joyGetPosEx(i, ref info) != 0) continue;
                var caps = new Native.JOYCAPSW();
                if (Native.joyGetDevCapsW((UIntPtr)i, ref caps, (uint)Marshal.SizeOf<Native.JOYCAPSW>()) != 0) continue;
                found.Add((i, caps));
            }
            return found;
        }

        /// <summary>
        /// Name as the Game Controllers panel would show it: the OEM key is taken from
        /// <c>MediaResources\Joystick\{RegKey}\CurrentJoystickSettings\Joystick{n}OEMName</c>
        /// (else <c>VID_xxxx&amp;PID_xxxx</c>), its <c>OEMName</c> is read under
        /// <c>MediaProperties\PrivateProperties\Joystick\OEM</c>, else the driver's product name is used.
        /// </summary>
        private static string OemName(uint id, Native.JOYCAPSW c)
        {
            string oem = "";
            foreach (var root in new[] { Registry.CurrentUser, Registry.LocalMachine })
            {
                try
                {
                    using (var k = root.OpenSubKey(@"System\CurrentControlSet\Control\MediaResources\Joystick\" + c.szRegKey + @"\CurrentJoystickSettings"))
                    {
                        if (k?.GetValue($"Joystick{id + 1}OEMName") is string s && s.Length > 0) { oem = s; break; }
                    }
                }
                catch { }
            }
            if (oem.Length == 0) oem = $"VID_{c.wMid:X4}&PID_{c.wPid:X4}";
            foreach (var root in new[] { Registry.CurrentUser, Registry.LocalMachine })
            {
                try
                {
                    var key = @"System\CurrentControlSet\Control\MediaProperties\PrivateProperties\Joystick\OEM\" + oem;
                    using (var k = root.OpenSubKey(key))
                    {
                        if (k?.GetValue("OEMName") is string s && s.Trim().Length > 0) return s.Trim();
                    }
                }
                catch { }
            }
            string legacy = (c.szPname ?? "").Trim();
            return legacy.Length > 0 && legacy.IndexOf("Microsoft PC-joystick", StringComparison.OrdinalIgnoreCase) < 0
                ? legacy
                : $"Game controller {id + 1} (VID {c.wMid:X4} / PID {c.wPid:X4})";
        }

        //-------------------------------------- Demo

        private void PollDemo(double now)
        {
            if (_demoX == null)
            {
                _demoX = NewXPad(3);
                _demoX.Key = "demo-x";
                _demoX.Name = "Xbox Gamepad #1 (simulated)";
                _demoX.Battery = "medium (NiMH)";
                _demoX.CanRumble = false;
                Pads.Add(_demoX);
                var c = new Native.JOYCAPSW { wXmax = 65535, wYmax = 65535, wZmax = 65535, wRmax = 65535, wUmax = 65535, wNumButtons = 12, wCaps = 0x0001 | 0x0002 | 0x0004 | 0x0010, szRegKey = "", szPname = "" };
                _demoJ = NewJoyPad(15, c);
                _demoJ.Key = "demo-j";
                _demoJ.Name = "Flight stick (simulated)";
                Pads.Add(_demoJ);
                Log?.Invoke("Demo mode: two simulated controllers.");
            }
            double t = now / 1000;
            var x = _demoX;
            //Left stick sweeps a squarish circle, right stick rests off centre, one button pressed at a time, POV stepping around.
            double ang = t * 2.2, r = Math.Min(1, 0.93 / Math.Max(Math.Abs(Math.Cos(ang)), Math.Abs(Math.Sin(ang))));
            x.Axes[0].Add(Math.Cos(ang) * r, (long)(Math.Cos(ang) * r * 32767));
            x.Axes[1].Add(Math.Sin(ang) * r, (long)(Math.Sin(ang) * r * 32767));
            x.Axes[2].Add(0.31 + 0.004 * Math.Sin(t * 37), 10158);
            x.Axes[3].Add(-0.12 + 0.004 * Math.Cos(t * 41), -3932);
            x.Axes[4].Add((Math.Sin(t) + 1) / 2, 0);
            x.Axes[5].Add(0.8, (long)(255 * 0.8));
            foreach (var s in x.Sticks) s.Add(x.Axes[s.AxisX].Value, x.Axes[s.AxisY].Value);
            int b2 = (int)(t * 3);
            for (int b = 0; b < 16; b++) SetButton(x, b, b < 11 && b == b2 % 11 || b == 12);
            x.Pov = DpadToPov((ushort)(1 << (b2 % 4)));
            MarkPov(x);

            var j = _demoJ;
            j.Axes[0].Add(Math.Sin(t * 1.3) * 0.7, 0);
            j.Axes[1].Add(Math.Cos(t * 1.1) * 0.6, 0);
            j.Axes[2].Add(Math.Sin(t * 0.4), 0); //twist
            j.Axes[3].Add(0.02 * Math.Sin(t * 50), 0);
            j.Axes[4].Add(-0.4, 0); //throttle
            foreach (var s in j.Sticks) s.Add(j.Axes[s.AxisX].Value, j.Axes[s.AxisY].Value);
            for (int b = 0; b < j.Buttons.Length; b++) SetButton(j, b, b < 5 || b == 7);
            j.Pov = 9000;
            MarkPov(j);
        }

        private void SetButton(Pad pad, int b, bool down)
        {
            if (down && !pad.Buttons[b])
            {
                pad.Presses[b]++;
                string n = pad.ButtonNames[b];
                Log?.Invoke($"Pad  {pad.Name}: button {(n.Length > 0 ? n : (b + 1).ToString())}");
            }
            pad.Buttons[b] = down;
        }

        private static void MarkPov(Pad pad)
        {
            if (pad.Pov < 0) return;
            pad.PovSeen[(int)Math.Round(pad.Pov / 4500.0) % 8] = true;
        }

        public void UpdateRates(double seconds)
        {
            foreach (var p in Pads)
            {
                p.UpdateHz = p.Updates / seconds;
                p.Updates = 0;
            }
        }
    }
}
