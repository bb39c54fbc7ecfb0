using System;
using System.Collections.Generic;
using System.IO;

namespace ClueSync.Tests
{
    /// <summary>
    /// Builds recordings as the recorder writes them: a 0x40-byte header, then tagged records.
    /// </summary>
    static class Recording
    {
        public static byte[] Header()
        {
            byte[] h = new byte[0x40];
            h[0] = 2;                                            // major
            h[1] = 7;                                            // minor
            BitConverter.GetBytes(86400u).CopyTo(h, 2);          // record time: 2000-01-02 00:00
            BitConverter.GetBytes(90000u).CopyTo(h, 6);          // sent time: 2000-01-02 01:00
            BitConverter.GetBytes(123u).CopyTo(h, 10);           // device number
            BitConverter.GetBytes((ushort)2).CopyTo(h, 14);      // device type
            BitConverter.GetBytes((ushort)5).CopyTo(h, 16);      // sequence
            BitConverter.GetBytes(1000u).CopyTo(h, 18);          // data length
            h[22] = 1;                                           // channel
            BitConverter.GetBytes((ushort)12).CopyTo(h, 24);     // ecg count
            BitConverter.GetBytes((ushort)15).CopyTo(h, 26);     // clear count
            System.Text.Encoding.ASCII.GetBytes("TMPL_01X").CopyTo(h, 28);
            BitConverter.GetBytes(300u).CopyTo(h, 36);           // rr offset
            return h;
        }

        public static byte[] Record(FORMAT format, DATA type, byte[] payload)
        {
            byte[] r = new byte[6 + payload.Length];
            r[0] = (byte)format;
            r[1] = (byte)((int)type >> 8);
            BitConverter.GetBytes(payload.Length).CopyTo(r, 2);
            payload.CopyTo(r, 6);
            return r;
        }

        public static byte[] RrPayload(int[] rr)
        {
            byte[] p = new byte[rr.Length * 2];
            for (int i = 0; i < rr.Length; i++)
                BitConverter.GetBytes((ushort)rr[i]).CopyTo(p, 2 * i);
            return p;
        }

        public static byte[] EcgPayload(int[] samples)
        {
            byte[] p = new byte[samples.Length];
            int previous = 0;
            for (int i = 0; i < samples.Length; i++)
            {
                p[i] = (byte)(sbyte)(samples[i] - previous);
                previous = samples[i];
            }
            return p;
        }

        public static byte[] Concat(params byte[][] parts)
        {
            MemoryStream m = new MemoryStream();
            foreach (byte[] part in parts)
                m.Write(part, 0, part.Length);
            return m.ToArray();
        }

        public static CLUEDATA Make(int[] rr, int[] ecg)
        {
            return new CLUEDATA(Concat(Header(),
                Record(FORMAT.DELTA_16BIT, DATA.RPOS100, RrPayload(rr)),
                Record(FORMAT.DELTA_8BIT, DATA.ECG, EcgPayload(ecg))));
        }

        /// <summary>
        /// The first R peak at 300 ms, then intervals of period + swing * sin(2 pi f t) ms until
        /// seconds have passed.
        /// </summary>
        public static int[] Rr(double seconds, int period, double swing, double f)
        {
            List<int> rr = new List<int> { 300 };
            double t = 0.3;
            while (t < seconds)
            {
                int next = (int)Math.Round(period + swing * Math.Sin(2 * Math.PI * f * t));
                rr.Add(next);
                t += next / 1000.0;
            }
            return rr.ToArray();
        }

        /// <summary>
        /// An ECG of samples at 5 ms, flat but for a QRS spike of height at each R peak of rr.
        /// </summary>
        public static int[] Beats(int[] rr, int samples, int height)
        {
            int[] ecg = new int[samples];
            int t = 0;
            foreach (int interval in rr)
            {
                t += interval;
                int r = t / 5;
                for (int d = -4; d <= 4 && r + d < samples; d++)
                    if (r + d >= 0)
                        ecg[r + d] = height * (5 - Math.Abs(d)) / 5;
            }
            return ecg;
        }
    }
}
