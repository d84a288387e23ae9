/*
 * Registers a window for raw mouse input and for consumer and system-control HID input, then
 * decodes the raw data behind each WM_INPUT lParam passed to Process. Mouse packets are split into
 * their RAWMOUSE fields and raised through Mouse. HID packets are split into fixed-length reports,
 * and their pressed usages are compared with the set kept per device, page and first report byte,
 * so Usage fires once per press and once per release. Preparsed data and display names are fetched
 * per handle on first use and then cached.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace HidTester
{
    /// <summary>
    /// Handles WM_INPUT for the mouse and the HID consumer / system control pages, and resolves
    /// device handles to a product name or VID-PID.
    /// </summary>
    internal sealed class RawInput
    {
        /// <summary>
        /// Holds null for devices whose preparsed data could not be read, so the lookup is not
        /// repeated.
        /// </summary>
        private readonly Dictionary<IntPtr, byte[]> _preparsed = new Dictionary<IntPtr, byte[]>();
        private readonly Dictionary<IntPtr, string> _names = new Dictionary<IntPtr, string>();
        /// <summary>
        /// Key is device, usage page and first byte of the report; value is the set of usages held
        /// down in the last report with that key.
        /// </summary>
        private readonly Dictionary<(IntPtr, ushort, byte), HashSet<ushort>> _pressed =
            new Dictionary<(IntPtr, ushort, byte), HashSet<ushort>>();
        private byte[] _buffer = new byte[256];

        public event Action<ushort, ushort, short, int, int, IntPtr> Mouse;   // flags, buttonFlags, buttonData, lastX, lastY, device
        public event Action<ushort, ushort, bool, IntPtr> Usage;              // page, usage, isDown, device

        /// <summary>
        /// Returns null on success or a message when mouse registration fails; the later consumer
        /// and system-control registration does not affect the return value.
        /// </summary>
        public string Register(IntPtr hwnd)
        {
            uint size = (uint)Marshal.SizeOf<Native.RAWINPUTDEVICE>();
            var mouse = new Native.RAWINPUTDEVICE
            {
                usUsagePage = Native.HID_USAGE_PAGE_GENERIC,
                usUsage = Native.HID_USAGE_GENERIC_MOUSE,
                hwndTarget = hwnd
            };
            if (!Native.RegisterRawInputDevices(new[] { mouse }, 1, size))
                return "Raw input for the mouse is not available (error " + Marshal.GetLastWin32Error() + ").";

            var consumer = new[]
            {
                new Native.RAWINPUTDEVICE { usUsagePage = Native.HID_USAGE_PAGE_CONSUMER, usUsage = 0x0001, hwndTarget = hwnd },
                new Native.RAWINPUTDEVICE { usUsagePage = Native.HID_USAGE_PAGE_GENERIC, usUsage = Native.HID_USAGE_GENERIC_SYSTEM_CTL, hwndTarget = hwnd }
            };
            Native.RegisterRawInputDevices(consumer, (uint)consumer.Length, size);
            return null;
        }

        public void Process(IntPtr lParam)
        {
            uint size = 0, header = (uint)Native.RawHeaderSize;
            Native.GetRawInputData(lParam, Native.RID_INPUT, null, ref size, header);
            if (size == 0) return;
            // Grows to at least double: a 256-byte buffer and a 300-byte packet give 512 bytes.
            if (_buffer.Length < size) _buffer = new byte[Math.Max((int)size, _buffer.Length * 2)];
            if (Native.GetRawInputData(lParam, Native.RID_INPUT, _buffer, ref size, header) != size) return;

            // RAWINPUTHEADER starts with dwType and dwSize, so hDevice sits at offset 8 in both
            // 32- and 64-bit processes and is read at pointer width.
            uint type = BitConverter.ToUInt32(_buffer, 0);
            IntPtr device = IntPtr.Size == 8
                ? (IntPtr)BitConverter.ToInt64(_buffer, 8)
                : (IntPtr)BitConverter.ToInt32(_buffer, 8);
            int data = (int)header;

            if (type == Native.RIM_TYPEMOUSE)
            {
                // Offsets follow RAWMOUSE: usButtonFlags at 4, usButtonData at 6, lLastX at 12 and
                // lLastY at 16 from the payload start.
                ushort flags = BitConverter.ToUInt16(_buffer, data);
                ushort buttonFlags = BitConverter.ToUInt16(_buffer, data + 4);
                short buttonData = BitConverter.ToInt16(_buffer, data + 6);
                int lastX = BitConverter.ToInt32(_buffer, data + 12);
                int lastY = BitConverter.ToInt32(_buffer, data + 16);
                if (Mouse != null) Mouse(flags, buttonFlags, buttonData, lastX, lastY, device);
            }
            else if (type == Native.RIM_TYPEHID)
            {
                // RAWHID gives the size of one report and the report count, with the reports
                // packed back to back from offset 8; with length 3 and count 2 they start at data
                // + 8 and data + 11.
                int length = BitConverter.ToInt32(_buffer, data);
                int count = BitConverter.ToInt32(_buffer, data + 4);
                if (length <= 0 || count <= 0) return;

                byte[] pre = Preparsed(device);
                if (pre == null) return;

                for (int i = 0; i < count; i++)
                {
                    int offset = data + 8 + i * length;
                    if (offset + length > size) break;
                    var report = new byte[length];
                    Buffer.BlockCopy(_buffer, offset, report, 0, length);
                    Diff(device, pre, report, Native.HID_USAGE_PAGE_CONSUMER);
                    Diff(device, pre, report, Native.HID_USAGE_PAGE_GENERIC);
                }
            }
        }

        private void Diff(IntPtr device, byte[] pre, byte[] report, ushort page)
        {
            // HidP_MaxUsageListLength sizes the usage array; a result of zero or less ends the
            // diff for this page.
            int max = Native.HidP_MaxUsageListLength(Native.HIDP_REPORT_TYPE.Input, page, pre);
            if (max <= 0) return;

            var usages = new ushort[max];
            uint count = (uint)max;
            if (Native.HidP_GetUsages(Native.HIDP_REPORT_TYPE.Input, page, 0, usages, ref count, pre, report, (uint)report.Length) != Native.HIDP_STATUS_SUCCESS)
                return;

            var now = new HashSet<ushort>();
            for (int i = 0; i < count; i++) if (usages[i] != 0) now.Add(usages[i]);

            var key = (device, page, report[0]);
            if (!_pressed.TryGetValue(key, out HashSet<ushort> before))
                _pressed[key] = before = new HashSet<ushort>();

            // With before {0xE9} and now {0xE9, 0xE2}, only 0xE2 is raised as down; a later empty
            // report raises both as up, since the stored set is replaced by now each time.
            foreach (var u in now)
                if (!before.Contains(u))
                    Usage?.Invoke(page, u, true, device);
            foreach (var u in before)
                if (!now.Contains(u))
                    Usage?.Invoke(page, u, false, device);
            _pressed[key] = now;
        }

        private byte[] Preparsed(IntPtr device)
        {
            if (_preparsed.TryGetValue(device, out var cached))
                return cached;

            uint size = 0;
            // The first call with a null buffer only reports the needed size; uint.MaxValue from
            // the second call marks failure.
            Native.GetRawInputDeviceInfo(device, Native.RIDI_PREPARSEDDATA, (byte[])null, ref size);
            byte[] data = null;
            if (size > 0)
            {
                data = new byte[size];
                if (Native.GetRawInputDeviceInfo(device, Native.RIDI_PREPARSEDDATA, data, ref size) == uint.MaxValue)
                    data = null;
            }
            _preparsed[device] = data;
            return data;
        }

        public string DeviceName(IntPtr device)
        {
            if (device == IntPtr.Zero) return "";
            if (_names.TryGetValue(device, out string cached)) return cached;

            string name = "";
            uint size = 0;
            // For RIDI_DEVICENAME the size is a character count; the builder gets one extra slot
            // for the terminating null.
            Native.GetRawInputDeviceInfo(device, Native.RIDI_DEVICENAME, (StringBuilder)null, ref size);
            if (size > 0)
            {
                var sb = new StringBuilder((int)size + 1);
                if (Native.GetRawInputDeviceInfo(device, Native.RIDI_DEVICENAME, sb, ref size) != uint.MaxValue)
                {
                    string path = sb.ToString();
                    // Falls back from the product string to a VID/PID pair, then to RDP or ACPI
                    // markers in the path. A path containing VID_12ab&PID_34CD gives "VID 12AB /
                    // PID 34CD", since matching ignores case and both groups are uppercased.
                    name = ProductString(path);
                    if (name.Length == 0)
                    {
                        var m = System.Text.RegularExpressions.Regex.Match(path, @"VID_([0-9A-F]{4}).*?PID_([0-9A-F]{4})", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                        if (m.Success) name = "VID " + m.Groups[1].Value.ToUpperInvariant() + " / PID " + m.Groups[2].Value.ToUpperInvariant();
                        else if (path.IndexOf("RDP", StringComparison.OrdinalIgnoreCase) >= 0) name = "Remote Desktop";
                        else if (path.IndexOf("ACPI", StringComparison.OrdinalIgnoreCase) >= 0) name = "PS/2 or built-in";
                    }
                }
            }
            _names[device] = name;
            return name;
        }

        private static string ProductString(string path)
        {
            // Desired access 0 asks for neither read nor write rights; both zero and -1 are
            // treated as failure.
            IntPtr h = Native.CreateFile(path, 0, 3 /* share rw */, IntPtr.Zero,
                Native.OPEN_EXISTING, 0, IntPtr.Zero);
            if (h == IntPtr.Zero || h == new IntPtr(-1)) return "";
            try
            {
                var sb = new StringBuilder(256);
                // The length argument is in bytes, hence twice the character capacity for UTF-16.
                // Failure or any exception yields an empty string, and the handle is closed either
                // way.
                return Native.HidD_GetProductString(h, sb, sb.Capacity * 2) ? sb.ToString().Trim() : "";
            }
            catch { return ""; }
            finally { Native.CloseHandle(h); }
        }
    }
}
