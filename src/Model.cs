using System;
using System.Collections.Generic;
using System.Linq;

namespace HidTester
{
    /// <summary>Latest value of one axis with its min/max, plus the last 60 samples so noise can be told apart from drift.</summary>
    internal sealed class AxisStat
    {
        public string Name = "";
        public double Min = double.NaN, Max = double.NaN;
        public double Value;
        public long Raw;
        public bool Trigger;

        private readonly double[] _ring = new double[60];
        private int _ringCount, _ringAt;
        public void Add(double v, long raw)
        {
            Value = v;
            Raw = raw;
            if (double.IsNaN(Min) || v < Min) Min = v;
            if (double.IsNaN(Max) || v > Max) Max = v;
            _ring[_ringAt] = v;
            _ringAt = (_ringAt + 1) % _ring.Length;
            if (_ringCount < _ring.Length) _ringCount++;
        }

        /// <summary>max-min over the recent window: what a resting finger shows.</summary>
        public double Noise
        {
            get
            {
                if (_ringCount < 2) return 0;
                double lo = double.MaxValue, hi = double.MinValue;
                for (int i = 0; i < _ringCount; i++)
                {
                    lo = Math.Min(lo, _ring[i]);
                    hi = Math.Max(hi, _ring[i]);
                }
                return hi - lo;
            }
        }
        public void Reset()
        {
            Min = Max = double.NaN;
            _ringCount = _ringAt = 0;
        }
    }

    /// <summary>
    /// Largest radius the stick reached at each heading. The shape of this is what "circularity"
    /// means for a pad: a drifting stick or a gated-off corner shows up as a dent in it.
    /// </summary>
    internal sealed class StickTrace
    {
        public const int Buckets = 72;
        public readonly double[] Radius = new double[Buckets];
        public int AxisX, AxisY;
        public double DeadZone;

        public void Add(double x, double y)
        {
            double r = Math.Sqrt(x * x + y * y);
            if (r < 0.5) return;  //ignore sensor noise at the centre
            int b = (int)(((Math.Atan2(y, x) + Math.PI) / (2 * Math.PI)) * Buckets) % Buckets;
            if (r > Radius[b]) Radius[b] = r;
        }
        public int Filled => Radius.Count(r => r > 0);
        /// <summary>Mean |r-1| over the directions actually reached. 0 is a perfect circle.</summary>
        public double CircularityError
        {
            get
            {
                if (Filled < Buckets - 18) return double.NaN;
                return Radius.Where(r => r > 0).Average(r => Math.Abs(r - 1));
            }
        }
        public void Reset() => Array.Clear(Radius, 0, Radius.Length);
    }

    internal sealed class Pad
    {
        //-------------------------------------------------------------------
        //Identity / capabilities as reported by the driver

        public string Key = "";
        /// <summary>Index as the API numbers the device (XInput 0..3, WinMM 0..15). The XInput rumble call takes this number.</summary>
        public uint Index;
        public string Name = "";
        /// <summary>"XInput" or "WinMM". Decides what details can be read and whether the driver applies calibration.</summary>
        public string Kind = "";
        public bool Connected;
        public bool HasPov;
        public bool CanRumble;

        public readonly List<AxisStat> Axes = new List<AxisStat>();
        public readonly List<StickTrace> Sticks = new List<StickTrace>();
        public string[] ButtonNames = Array.Empty<string>();
        public bool[] Buttons = Array.Empty<bool>();
        public int[] Presses = Array.Empty<int>();

        public int Pov = -1; //-1 = neutral, else 0..35999 hundredths of a degree
        public readonly bool[] PovSeen = new bool[8];

        public long Updates;
        public double UpdateHz;
        public uint LastPacket;
        public string Battery = "";
        public string Note = "";
        public DateTime FirstSeen = DateTime.Now;

        public int ButtonsTested => Presses.Count(p => p > 0);
        public void ResetTest()
        {
            foreach (var a in Axes) a.Reset();
            foreach (var s in Sticks) s.Reset();
            Array.Clear(Presses, 0, Presses.Length);
            Array.Clear(PovSeen, 0, PovSeen.Length);
        }
    }
}
