using System.Diagnostics;
using System.Linq;
using System.Windows.Forms;
using HidTester;
using Xunit;

namespace HidTester.Tests
{
    public class KeyboardTests
    {
        readonly KeyboardState _kb = new KeyboardState();

        /// <summary>
        /// Only the key-down's note is returned; the key-up's note is dropped.
        /// </summary>
        string Press(int vk, int scan, double down, double up, bool ext = false)
        {
            string note = _kb.Handle(new KeyEvent(vk, scan, ext, false, false, down));
            _kb.Handle(new KeyEvent(vk, scan, ext, true, false, up));
            return note;
        }

        KeyDef Key(string name) => _kb.Keys.Single(k => k.Name == name);

        [Fact]
        public void PressesHeldAndTestedAreCounted()
        {
            // A fresh state already knows its 105 drawn keys, and TestedMain counts how many of
            // them have been pressed.
            Assert.Equal(105, _kb.TotalMain);
            Assert.Equal("Key  A", Press(0x41, 0x1E, 0, 50));
            Press(0xAF, 0x30, 100, 150, ext: true);                             // Volume Up, a media key
            _kb.Handle(new KeyEvent(0xA0, 0x2A, false, false, false, 200));     // Left Shift held
            _kb.Handle(new KeyEvent(0x53, 0x1F, false, false, false, 210));     // S held

            Assert.Equal(1, Key("A").Presses);
            // A, Left Shift and S make 3. Volume Up counts only under TestedMedia, yet all four
            // count in TotalPresses.
            Assert.Equal(3, _kb.TestedMain);
            Assert.Equal(1, _kb.TestedMedia);
            Assert.Equal(4, _kb.TotalPresses);
            Assert.Equal(2, _kb.Held);
            Assert.Equal(2, _kb.MaxHeld);
            Assert.Equal("S", _kb.LastKey);
        }

        [Fact]
        public void APressNineMsAfterReleaseIsChatterAndTwoHundredIsNot()
        {
            // The release at 80 and the press at 89 leave a 9 ms gap, which is chatter. The third
            // press comes 200 ms after the release at 150 and is not. Chatter presses still count,
            // hence 3 presses.
            Press(0x45, 0x12, 0, 80);
            Assert.Contains("CHATTER", Press(0x45, 0x12, 89, 150));
            Press(0x45, 0x12, 350, 400);

            var e = Key("E");
            Assert.Equal(3, e.Presses);
            Assert.Equal(1, e.Chatter);
            Assert.Equal(9, e.MinGapMs, 3);
            Assert.Equal("E", Assert.Single(_kb.Chatter).What);
        }

        [Fact]
        public void AutoRepeatCountsNothing()
        {
            // Downs with no up between them are repeats. They count as one press, and no gap is
            // measured without a release.
            for (int i = 0; i < 5; i++)
                _kb.Handle(new KeyEvent(0x41, 0x1E, false, false, false, i * 30));
            Assert.Equal(1, Key("A").Presses);
            Assert.Empty(_kb.Chatter);
        }

        [Fact]
        public void KeysOutsideTheDrawingGoToExtra()
        {
            Press(0x7C, 0x64, 0, 50);                       // F13
            Press(0x7C, 0x64, 200, 250);
            // Usage page 0x0C, usage 0x006F is shown as "Brightness +", and its detail carries the
            // device name passed in.
            _kb.HandleUsage(0x0C, 0x006F, true, "Test keyboard");
            _kb.HandleUsage(0x0C, 0x006F, false, "Test keyboard");

            Assert.Equal(2, _kb.Extra.Count);
            var f13 = _kb.Extra.Values.Single(x => x.Label == "F13");
            Assert.Equal(2, f13.Presses);
            var bright = _kb.Extra.Values.Single(x => x.Label == "Brightness +");
            Assert.Equal(1, bright.Presses);
            Assert.Contains("Test keyboard", bright.Detail);
            // Extra keys add to TotalPresses but never to TestedMain.
            Assert.Equal(0, _kb.TestedMain);
            Assert.Equal(3, _kb.TotalPresses);
        }

        [Fact]
        public void HidControlsAreNamedByTheirUsage()
        {
            _kb.HandleUsage(0x01, 0x9B, true, "");
            _kb.HandleUsage(0x0C, 0x1A1, true, "");
            _kb.HandleUsage(0x0C, 0x230, true, "");
            // The expected order holds only if Extra lists entries in the order they first
            // arrived.
            Assert.Equal(new[] { "Do not disturb", "Task manager", "Full screen" }, _kb.Extra.Values.Select(x => x.Label));
        }

        [Fact]
        public void ReleaseAllAndReset()
        {
            Press(0x45, 0x12, 0, 80);
            Press(0x45, 0x12, 85, 150);
            _kb.Handle(new KeyEvent(0x41, 0x1E, false, false, false, 200));
            _kb.Handle(new KeyEvent(0x7C, 0x64, false, false, false, 200));

            // ReleaseAll clears held keys but keeps what was tested. E and A make 2, while F13
            // lives in Extra.
            _kb.ReleaseAll();
            Assert.Equal(0, _kb.Held);
            Assert.Equal(2, _kb.TestedMain);

            _kb.Reset();
            Assert.Equal(0, _kb.TestedMain);
            Assert.Equal(0, _kb.TotalPresses);
            Assert.Equal(0, _kb.MaxHeld);
            Assert.Empty(_kb.Extra);
            Assert.Empty(_kb.Chatter);
            Assert.Equal("", _kb.LastKey);
            // NaN marks a key with no measured gap yet.
            Assert.True(double.IsNaN(Key("E").MinGapMs));
        }

        [Fact]
        public void WithoutTheHookTheWindowsKeyMessagesReachTheDrawnKeys()
        {
            using var hook = new KeyboardHook(Stopwatch.StartNew());
            hook.Key += e => _kb.Handle(e);
            bool capture = false;
            hook.Capture = () => capture;
            // Install is expected to fail here, so the key messages are fed straight to the
            // message filter.
            Assert.False(hook.Install());

            var filter = (IMessageFilter)hook;
            bool Send(int msg, int vk, int lParam)
            {
                // In lParam, bits 16-23 hold the scan code and bit 24 the extended flag. Bits
                // 30-31 are set on a release, and bit 29 marks Alt held.
                var m = Message.Create(System.IntPtr.Zero, msg, (System.IntPtr)vk, (System.IntPtr)lParam);
                return filter.PreFilterMessage(ref m);
            }

            Assert.False(Send(Native.WM_KEYDOWN, 0x41, 0x001E0001));          // A, scan 0x1E
            Assert.False(Send(Native.WM_KEYUP, 0x41, unchecked((int)0xC01E0001)));
            // With Capture true the filter swallows the message by returning true. Without it the
            // message passes on.
            capture = true;
            Assert.True(Send(Native.WM_KEYDOWN, 0x10, 0x00360001));            // VK_SHIFT, scan 0x36
            Send(Native.WM_KEYDOWN, 0x11, 0x011D0001);                          // VK_CONTROL, extended
            Send(Native.WM_SYSKEYDOWN, 0x12, 0x20380001);                       // VK_MENU, not extended

            // Generic VK_SHIFT, VK_CONTROL and VK_MENU must be resolved by scan code and extended
            // bit to one side's drawn key, leaving Extra empty.
            Assert.Equal(1, Key("A").Presses);
            Assert.False(Key("A").Down);
            Assert.True(Key("Right Shift").Down);
            Assert.True(Key("Right Ctrl").Down);
            Assert.True(Key("Left Alt").Down);
            Assert.Empty(_kb.Extra);
        }
    }
}
