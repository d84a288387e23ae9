/*
 * Holds one session's results: start and report times, keyboard and mouse state, the pads, and a
 * timestamped event log, all initialized non-null.
 */
using System;
using System.Collections.Generic;

namespace HidTester
{
    /// <summary>Data gathered in a session.</summary>
    internal sealed class ReportData
    {
        public DateTime Started;
        public DateTime Generated;
        public KeyboardState Keyboard = new KeyboardState();
        public MouseState Mouse = new MouseState();
        public List<Pad> Pads = new List<Pad>();
        public List<(DateTime Time, string Text)> Events = new List<(DateTime, string)>();
    }
}
