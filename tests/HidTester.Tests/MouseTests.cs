/*
 * Tests MouseState by feeding it raw-input reports through Handle (button flags, a wheel delta, x
 * and y motion, a time in milliseconds) and then reading its counters. Clicks are built from a
 * down flag and the flag one bit above it, press gaps decide chatter, wheel deltas are counted in
 * notches, and report timing gives a peak rate. Each test starts from the fresh instance in _m.
 */
using System;
using System.Linq;
using HidTester;
using Xunit;

namespace HidTester.Tests
{
    public class MouseTests
    {
        readonly MouseState _m = new MouseState();

        /// <summary>
        /// Sends the down flag at `at` and the up flag `hold` ms later. The up flag is `down`
        /// shifted left one bit, which matches the raw-input layout where each button's up flag
        /// sits just above its down flag.
        /// </summary>
        void Click(ushort down, double at, double hold = 50)
        {
            _m.Handle(0, down, 0, 0, 0, at);
            _m.Handle(0, (ushort)(down << 1), 0, 0, 0, at + hold);
        }

        [Fact]
        public void ButtonPressesAndTested()
        {
            Click(Native.RI_MOUSE_LEFT_BUTTON_DOWN, 0);
            Click(Native.RI_MOUSE_LEFT_BUTTON_DOWN, 300);
            Click(Native.RI_MOUSE_MIDDLE_BUTTON_DOWN, 600);
            // Button 5 is pressed but never released, so it stays Down and only one note comes
            // back for that report.
            var notes = _m.Handle(0, Native.RI_MOUSE_BUTTON_5_DOWN, 0, 0, 0, 900);

            Assert.Equal("Mouse  Forward button", Assert.Single(notes));
            // Buttons are indexed left, right, middle, 4, 5. Tested counts three distinct buttons
            // (left, middle, 5), not the four presses.
            Assert.Equal(new[] { 2, 0, 1, 0, 1 }, _m.Buttons.Select(b => b.Presses));
            Assert.True(_m.Buttons[4].Down);
            Assert.Equal(3, _m.Tested);
        }

        [Fact]
        public void ASecondPressTwelveMsAfterReleaseIsChatterAndTwoHundredIsNot()
        {
            Click(Native.RI_MOUSE_RIGHT_BUTTON_DOWN, 0, 50);
            // The first release is at 50, so this press at 62 comes 12 ms later and counts as
            // chatter. The third press at 312 is 200 ms after the release at 112 and does not.
            Click(Native.RI_MOUSE_RIGHT_BUTTON_DOWN, 62, 50);
            Click(Native.RI_MOUSE_RIGHT_BUTTON_DOWN, 312, 50);

            var right = _m.Buttons[1];
            Assert.Equal(3, right.Presses);
            Assert.Equal(1, right.Chatter);
            // The third argument is decimal places, so MinGapMs must be 12 to within 0.001.
            Assert.Equal(12, right.MinGapMs, 3);
            Assert.Equal(12, Assert.Single(_m.Chatter).GapMs, 3);
        }

        [Fact]
        public void WheelNotchesAndTilt()
        {
            _m.Handle(0, Native.RI_MOUSE_WHEEL, 120, 0, 0, 0);
            // A delta of 240 is two notches, so WheelUp reaches 1 + 2 = 3.
            _m.Handle(0, Native.RI_MOUSE_WHEEL, 240, 0, 0, 10);
            _m.Handle(0, Native.RI_MOUSE_WHEEL, -120, 0, 0, 20);
            _m.Handle(0, Native.RI_MOUSE_HWHEEL, 120, 0, 0, 30);
            _m.Handle(0, Native.RI_MOUSE_HWHEEL, -120, 0, 0, 40);
            _m.Handle(0, Native.RI_MOUSE_HWHEEL, -120, 0, 0, 50);

            Assert.Equal(3, _m.WheelUp);
            Assert.Equal(1, _m.WheelDown);
            Assert.Equal(1, _m.TiltRight);
            Assert.Equal(2, _m.TiltLeft);
            // Four directions moved, but Tested ends at 2.
            Assert.Equal(2, _m.Tested);
        }

        [Fact]
        public void MovementReportsOneMsApartReadAboutOneThousandHertz()
        {
            // The 30 reports span only 29 ms.
            for (int i = 0; i < 30; i++) _m.Handle(0, 0, 0, 1, 0, i);
            Assert.Equal(0, _m.PeakRateHz);                 // too short a span to tell

            for (int i = 0; i < 400; i++)
                _m.Handle(0, 0, 0, (int)(9 * Math.Cos(i / 20.0)), (int)(9 * Math.Sin(i / 13.0)), 1000 + i);
            Assert.InRange(_m.PeakRateHz, 950, 1050);

            for (int i = 0; i < 100; i++) _m.Handle(0, 0, 0, 3, 3, 2000 + 8 * i);   // 125 Hz later on keeps the peak
            Assert.InRange(_m.PeakRateHz, 950, 1050);
        }

        [Fact]
        public void ResetClears()
        {
            Click(Native.RI_MOUSE_LEFT_BUTTON_DOWN, 0);
            // The first release was at 50, so this press 5 ms later adds chatter before the reset.
            Click(Native.RI_MOUSE_LEFT_BUTTON_DOWN, 55);
            _m.Handle(0, Native.RI_MOUSE_WHEEL, -120, 0, 0, 200);
            for (int i = 0; i < 100; i++) _m.Handle(0, 0, 0, 1, 1, 300 + i);

            _m.Reset();
            Assert.All(_m.Buttons, b => Assert.Equal(0, b.Presses + b.Chatter));
            Assert.True(double.IsNaN(_m.Buttons[0].MinGapMs));
            Assert.Empty(_m.Chatter);
            Assert.Equal(0, _m.Tested);
            Assert.Equal(0, _m.PeakRateHz);

            // The last release before the reset was at 105, so a gap of 5 ms would count as
            // chatter if that release had been kept.
            _m.Handle(0, Native.RI_MOUSE_LEFT_BUTTON_DOWN, 0, 0, 0, 110);
            Assert.Empty(_m.Chatter);                       // the release before Reset is forgotten
        }
    }
}
