/*
 * Feeds synthetic RR series through calc_spectrum_test and synthetic beats through calc_mean_qrs.
 * The tests check band powers, detrending, the minimum series length and the exclusion of a
 * deviant beat. Spectrum pairs each series with a 10-sample zero ECG, so only the RR record
 * matters there.
 */
using System;
using System.Linq;
using Xunit;

namespace ClueSync.Tests
{
    public class SpectrumTests
    {
        static t_calc_data Spectrum(int[] rr, out int result)
        {
            t_calc_data cd = new t_calc_data();
            result = new PDF_Template().calc_spectrum_test(ref cd, Recording.Make(rr, new int[10]));
            return cd;
        }

        [Fact]
        public void Intervals_swinging_at_a_quarter_hertz_put_their_power_in_hf()
        {
            int[] rr = Recording.Rr(125, 800, 40, 0.25);
            int result;

            t_calc_data cd = Spectrum(rr, out result);

            Assert.NotEqual(0, result);
            // The expected value is the mean interval in seconds, skipping rr[0], which is the
            // first peak's time rather than an interval.
            Assert.Equal(rr.Skip(1).Average() / 1000, cd.heart_period, 6);
            Assert.True(cd.hf > 10 * cd.lf, "hf " + cd.hf + " lf " + cd.lf);
            Assert.True(cd.hf > cd.vhf);
        }

        [Fact]
        public void A_straight_lengthening_leaves_no_trendless_deviation()
        {
            int[] rr = new int[150];
            rr[0] = 300;
            double t = 0.3;
            for (int i = 1; i < rr.Length; i++)
            {
                // Each interval grows by 1.5 ms per elapsed second, a pure linear trend.
                rr[i] = (int)Math.Round(700 + 1.5 * t);
                t += rr[i] / 1000.0;
            }
            int result;

            t_calc_data cd = Spectrum(rr, out result);

            Assert.NotEqual(0, result);
            Assert.True(cd.rr_sdtrendless < 0.001, "rr_sdtrendless " + cd.rr_sdtrendless);
        }

        [Fact]
        public void Fewer_than_ten_intervals_give_no_spectrum()
        {
            int result;

            // This is a first-peak time plus only nine intervals.
            t_calc_data cd = Spectrum(new[] { 300, 800, 810, 790, 800, 805, 795, 800, 800, 800 }, out result);

            Assert.Equal(0, result);
            Assert.Null(cd.fft_out);
        }

        [Fact]
        public void Mean_qrs_drops_the_deviant_beat()
        {
            int[] rr = Enumerable.Repeat(800, 20).ToArray();
            int[] ecg = Recording.Beats(rr, 3300, 500);
            // Sample 1600 is the 10th peak at 8000 ms; the added plateau of up to 600 covers
            // samples 1564 to 1695.
            int deviant = 800 * 10 / 5;
            for (int i = -36; i < 96; i++)
                ecg[deviant + i] += 100 * Math.Min(6, Math.Min(i + 37, 96 - i));
            float[] mean_qrs = new float[1024];

            int result = new PDF_Template().calc_mean_qrs(Recording.Make(rr, ecg), ref mean_qrs);

            Assert.Equal(0, result);
            // Sample 436 is 44 samples before the third peak at 480, and all normal beats are
            // identical.
            int common = 800 * 3 / 5 - 44;
            for (int i = 0; i < 144; i++)
                Assert.Equal(ecg[common + i], mean_qrs[i]);
        }

        [Fact]
        public void Mean_qrs_needs_a_beat_away_from_both_ends()
        {
            // Peaks fall at samples 20, 60 and 90 of a 100-sample ECG, too near an end for the
            // 44-before, 144-long window expected above.
            int[] rr = { 100, 200, 150 };
            float[] mean_qrs = new float[1024];

            int result = new PDF_Template().calc_mean_qrs(Recording.Make(rr, Recording.Beats(rr, 100, 500)), ref mean_qrs);

            Assert.Equal(-1, result);
        }
    }
}
