using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using HidTester;
using Xunit;

namespace HidTester.Tests
{
    // Controllers as MainForm drives it, on the stand-in pad of stubs/pad.c and a file the test writes.
    public class ControllerTests : IDisposable
    {
        readonly string _file = Path.Combine(Path.GetTempPath(), "hidtester-pad-" + Guid.NewGuid() + ".txt");
        readonly Controllers _pads = new Controllers();
        readonly List<string> _log = new List<string>();

        public ControllerTests()
        {
            // Each test points the pad at its own temporary file through this variable. Dispose
            // clears it again so the next test starts clean.
            Environment.SetEnvironmentVariable("HIDTESTER_PAD", _file);
            _pads.Log += _log.Add;
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("HIDTESTER_PAD", null);
            File.Delete(_file);
        }

        void PollUntil(Func<bool> done)
        {
            var clock = Stopwatch.StartNew();
            // Polls every 50 ms for up to 5 s. The final assert checks done() once more, so a
            // timeout fails the test.
            do { _pads.Poll(); Thread.Sleep(50); } while (!done() && clock.ElapsedMilliseconds < 5000);
            Assert.True(done());
        }

        [Fact]
        public void XInputPadIsReadScaledCountedAndReconnected()
        {
            // SUBTYPE BUTTONS (A, d-pad up and right) LT RT LX LY RX RY BATTERYTYPE BATTERYLEVEL
            const string pad = "xinput 1 0x1009 255 51 16384 -16384 0 32767 2 3\n";
            File.WriteAllText(_file, pad);
            _pads.Poll();
            _pads.Poll();

            var p = Assert.Single(_pads.Pads);
            Assert.Equal("Xbox Gamepad #1", p.Name);
            Assert.Equal("full (alkaline)", p.Battery);
            // Sticks scale by 32767 and triggers by 255. 16384 gives 0.5 and 51 gives 0.2.
            Assert.Equal(new[] { 0.5, -0.5, 0, 1, 1, 0.2 }, p.Axes.Select(a => Math.Round(a.Value, 3)));
            Assert.Equal(1, p.Presses[Array.IndexOf(Controllers.XButtonNames, "A")]);
            Assert.Equal(2, p.ButtonsTested - 1);           // Up and Right, besides A
            Assert.Equal(4500, p.Pov);
            Assert.True(p.PovSeen[1]);

            // An empty file means no pad, so a single poll reports the disconnect.
            File.WriteAllText(_file, "");
            _pads.Poll();
            Assert.False(p.Connected);
            Assert.Contains("Xbox Gamepad #1 disconnected.", _log);

            File.WriteAllText(_file, pad);
            // Reconnecting reuses the same Pad object, so the old reference p becomes connected
            // again.
            PollUntil(() => p.Connected);
            Assert.Contains("Xbox Gamepad #1 connected again.", _log);
        }

        [Fact]
        public void RumbleReachesThePad()
        {
            File.WriteAllText(_file, "xinput 1 0 0 0 0 0 0 0 1 0\n");
            _pads.Poll();
            string said = CaptureStderr(() => _pads.Rumble(_pads.Pads[0], 0xFFFF, 0));
            Assert.Contains("xinput 0: rumble left 65535 right 0", said);
        }

        [Fact]
        public void WinMMPadAppearsAfterTheScanWithItsDeclaredAxes()
        {
            // X Y Z R U V BUTTONS (1 and 3) POV (east)
            File.WriteAllText(_file, "winmm 65535 0 32768 65535 0 0 0x5 9000\n");
            PollUntil(() => _pads.Pads.Count == 1);
            _pads.Poll();

            var p = _pads.Pads[0];
            Assert.Equal("WinMM", p.Kind);
            Assert.Equal(new[] { "X", "Y", "Z", "R" }, p.Axes.Select(a => a.Name));   // U and V were not declared
            Assert.Equal(new[] { 1.0, 1, 0, -1 }, p.Axes.Select(a => Math.Round(a.Value, 3)));   // Y and R turned so up is +
            Assert.Equal(2, p.Sticks.Count);
            Assert.Equal(new[] { true, false, true }, p.Buttons.Take(3));
            Assert.Equal(2, p.ButtonsTested);
            Assert.Equal(9000, p.Pov);
            Assert.True(p.PovSeen[2]);
        }

        [Fact]
        public void TheDemoPadPressesNoButtonInTheGap()
        {
            _pads.Demo = true;
            var clock = Stopwatch.StartNew();
            // The 4100 ms run covers the whole button cycle, so the unnamed gap button would be
            // hit if the demo ever pressed it.
            while (clock.ElapsedMilliseconds < 4100) { _pads.Poll(); Thread.Sleep(50); }   // every step of the button cycle
            Assert.Equal(0, _pads.Pads[0].Presses[Array.IndexOf(Controllers.XButtonNames, "")]);
        }

        [DllImport("libc")] static extern int dup(int fd);
        [DllImport("libc")] static extern int dup2(int fd, int to);
        [DllImport("libc")] static extern int open(string path, int flags, int mode);
        [DllImport("libc")] static extern int close(int fd);

        // what native code writes to stderr while the action runs
        static string CaptureStderr(Action action)
        {
            string path = Path.GetTempFileName();
            // Native code writes to descriptor 2 directly, not through Console.Error, so the
            // redirect is made at descriptor level.
            int saved = dup(2), fd = open(path, 0x241 /* O_WRONLY|O_CREAT|O_TRUNC */, 420);
            dup2(fd, 2);
            try { action(); }
            finally { dup2(saved, 2); close(fd); close(saved); }
            string text = File.ReadAllText(path);
            File.Delete(path);
            return text;
        }
    }

    public class ModelTests
    {
        [Fact]
        public void CircularityIsMeasuredOnceEnoughDirectionsAreReached()
        {
            var s = new StickTrace();
            for (int i = 0; i < 180; i++) s.Add(Math.Cos(i * Math.PI / 180), Math.Sin(i * Math.PI / 180));
            // A point at radius 0.3 is centre noise. It must not fill a direction, so the measure
            // stays NaN after only half a circle.
            s.Add(0.3, 0);                                  // resting noise at the centre is left out
            Assert.True(double.IsNaN(s.CircularityError));

            for (int i = 180; i < 360; i++) s.Add(Math.Cos(i * Math.PI / 180), Math.Sin(i * Math.PI / 180));
            Assert.Equal(StickTrace.Buckets, s.Filled);
            Assert.InRange(s.CircularityError, 0, 0.001);
        }

        [Fact]
        public void AxisKeepsMinMaxAndRecentNoise()
        {
            var a = new AxisStat();
            a.Add(-0.9, 0);
            a.Add(0.8, 0);
            // The alternating samples differ by 0.02. They fill the 60-sample window, pushing -0.9
            // and 0.8 out of the noise but not out of Min and Max.
            for (int i = 0; i < 60; i++) a.Add(i % 2 == 0 ? 0.10 : 0.12, 0);

            Assert.Equal(-0.9, a.Min);
            Assert.Equal(0.8, a.Max);
            Assert.Equal(0.02, a.Noise, 6);                 // only the last 60 samples

            a.Reset();
            Assert.True(double.IsNaN(a.Min));
            Assert.Equal(0, a.Noise);
        }
    }
}
