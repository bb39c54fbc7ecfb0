/*
 * Builds a PDF report by copying byte ranges of a binary template stream into an output stream and
 * inserting four generated page-content streams between them. make_pdf reads the template header
 * and copies the body. It then writes, for each page, a content stream object followed by an
 * object holding that stream's byte length, keeping a running byte offset in size and recording
 * object offsets in pos. Last it copies the template xref, appends entries built from pos, and
 * copies the trailer and end pieces. The first page shows RR statistics from calc_spectrum_test,
 * which uses calc_mean_rr, spline, splint, mmulf and four1, plus an averaged beat from
 * calc_mean_qrs. The other three pages draw ECG strips with R-peak marks.
 */
using System;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace ClueSync
{
    /// <summary>
    /// Stateless apart from the enum fields below: every result of make_pdf is written to its
    /// output stream, and the calculation methods return their results through ref parameters.
    /// </summary>
    class PDF_Template
    {
        /* spectrum length */
        const int FFT_LEN = 512;
        /* fft start position in sec */
        const double FFT_STARTPOS = 8;
        /* fft resample rate in Hz */
        const double FFT_RATE = 4.66;

        /* start of low frequency band in Hz */
        const double LF_LOW = 0.04;
        /* end of low frequency band in Hz */
        const double LF_HIGH = 0.15;
        /* start of high frequency band in Hz */
        const double HF_LOW = 0.15;
        /* end of high frequency band in Hz */
        const double HF_HIGH = 0.4;
        /* start of very high frequency band in Hz */
        const double VHF_LOW = 0.4;
        /* end of very high frequency band in Hz */
        const double VHF_HIGH = 0.5;

        /* Interpolation method for fft resample */
        enum interpolation_method
        {
          INT_LIN,
          INT_SPLINE
        }
        interpolation_method interpolate = interpolation_method.INT_LIN;
        /* state of a single rr interval */
        enum rr_state
        {
          /// <summary>
          /// These four states have the values 0 to 3. They match the codes get_mean_rr writes into
          /// rr_flags: 0 kept, 1 long, 2 short, 3 extrasystole.
          /// </summary>
          RR_OK,
          RR_LONG,
          RR_SHORT,
          RR_ES
        }
        enum trend_method
        {
          TREND_NONE,
          TREND_CONST,
          TREND_LIN,
          TREND_SMOOTH
        }
        trend_method trend = trend_method.TREND_LIN;
        enum window_method
        {
          WIN_NONE,
          WIN_HANN
        }
        window_method window;

        /* minimum length of rr_interval for spectral calculations in sec */
        const long min_rr_len = 117;

        /// <summary>
        /// inp must be positioned at the template header, because the first Read has no Seek. outp
        /// must be empty, because every offset written into the xref table counts from the body's
        /// length. Object offsets are counted in characters of the strings written, which equals
        /// bytes only while the text is ASCII. The lone raw byte 178 is counted separately.
        /// </summary>
        public void make_pdf(FileStream inp, FileStream outp, CLUEDATA dat, DeviceType DEVICE_TYPE)
        {
          // len counts the bytes of the current content stream, which become its Length object.
          // size counts all bytes written to outp so far, which give the offsets for the xref
          // table.
          long len, len_max, size;
          int first_id;
          // Closes each content stream and its object. It is written after len is added to size,
          // so it is not part of the stream length.
          string eof = "\nendstream\nendobj\n";
          // Each xref entry is a 10-digit zero-padded offset followed by this suffix, giving the
          // fixed 20-byte entry that PDF cross-reference tables require.
          string xref0 = " 00000 n \n"; 
          /* --- spectral estimates for averaged ecg ---------------------------*/
          t_calc_data cd = new t_calc_data();
          int i, j, k;
          // Holds eight offsets, two per page: the content object at j*2 and its length object at
          // j*2+1.
          long[] pos = new long[8];
          /*---------------------*/
          t_template_header header_pdf = new t_template_header();
          int ecg_val = 0;
            
          // The header starts with 12 bytes: a 16-bit check value, a 16-bit length and an 8-byte
          // name. Two 20-byte variant records of ten little-endian UInt16 fields follow it.
          byte[] mybuf = new byte[12];
          /* read header from PDF_temp.bin and analize it */
          inp.Read(mybuf, 0, mybuf.Length);
          header_pdf.fcs = BitConverter.ToUInt16(mybuf, 0);   /* control summ */
          header_pdf.length = BitConverter.ToUInt16(mybuf, 2);    /* whole file length */
          header_pdf.name = System.Text.Encoding.UTF8.GetString(mybuf, 4, 8);
          // First variant record: the first object number, a user object count, and pos/len pairs
          // for the body, xref, trailer and eof pieces.
          mybuf = new byte[20];
          inp.Read(mybuf, 0, mybuf.Length);
          header_pdf.variant[0] = new s_template_variant();
          header_pdf.variant[0].first_id = BitConverter.ToUInt16(mybuf, 0);
          header_pdf.variant[0].user_objects = BitConverter.ToUInt16(mybuf, 2);
          header_pdf.variant[0].body.pos = BitConverter.ToUInt16(mybuf, 4);
          header_pdf.variant[0].body.len = BitConverter.ToUInt16(mybuf, 6);
          header_pdf.variant[0].xref.pos = BitConverter.ToUInt16(mybuf, 8);
          header_pdf.variant[0].xref.len = BitConverter.ToUInt16(mybuf, 10);
          header_pdf.variant[0].trailer.pos = BitConverter.ToUInt16(mybuf, 12);
          header_pdf.variant[0].trailer.len = BitConverter.ToUInt16(mybuf, 14);
          header_pdf.variant[0].eof.pos = BitConverter.ToUInt16(mybuf, 16);
          header_pdf.variant[0].eof.len = BitConverter.ToUInt16(mybuf, 18);
          // Second variant record, same layout. Only this variant's ranges are used below.
          mybuf = new byte[20];
          inp.Read(mybuf, 0, mybuf.Length);
          header_pdf.variant[1] = new s_template_variant();
          header_pdf.variant[1].first_id = BitConverter.ToUInt16(mybuf, 0);
          header_pdf.variant[1].user_objects = BitConverter.ToUInt16(mybuf, 2);
          header_pdf.variant[1].body.pos = BitConverter.ToUInt16(mybuf, 4);
          header_pdf.variant[1].body.len = BitConverter.ToUInt16(mybuf, 6);
          header_pdf.variant[1].xref.pos = BitConverter.ToUInt16(mybuf, 8);
          header_pdf.variant[1].xref.len = BitConverter.ToUInt16(mybuf, 10);
          header_pdf.variant[1].trailer.pos = BitConverter.ToUInt16(mybuf, 12);
          header_pdf.variant[1].trailer.len = BitConverter.ToUInt16(mybuf, 14);
          header_pdf.variant[1].eof.pos = BitConverter.ToUInt16(mybuf, 16);
          header_pdf.variant[1].eof.len = BitConverter.ToUInt16(mybuf, 18);
      
          /* suppose variant[1] is OK !!! */
            
          /* read body */
          inp.Seek(0, SeekOrigin.Begin);
            
          // The body range comes from a UInt16, so each template piece is at most 65535 bytes.
          mybuf = new byte[header_pdf.variant[1].body.len];
          inp.Seek(header_pdf.variant[1].body.pos, SeekOrigin.Begin);
          inp.Read(mybuf, 0, header_pdf.variant[1].body.len);
          outp.Write(mybuf, 0, mybuf.Length);
            
          // The body is the first thing in outp, so the first generated object starts at offset
          // body.len.
          size = header_pdf.variant[1].body.len;
          // len_max counts ECG samples not yet drawn, and the next sample index is Length -
          // len_max. For example, with 10000 samples the first index is 0 and the last is reached
          // when len_max is 1. Pages 2 to 4 share this cursor, so each strip continues where the
          // previous one stopped.
          len_max = dat._ecgdata[0]._data.Length;
          
          // Each page uses two object numbers, first_id for the stream and first_id+1 for its
          // length. For example, a template value of 10 yields objects 10/11, 12/13, 14/15 and
          // 16/17.
          first_id = header_pdf.variant[1].first_id;
          // PDF operators: S strokes the current path, Q restores the graphics state saved by q,
          // ET ends a text block, and 0.6 g sets a gray fill used to dim text.
          string stroke="S\n", restore="Q\n", endtext="ET\nQ\n", set_fill_gray="0.6 g\n";

          // Starts at 1, which lets the summary plot at j == 0 run. It is only ever increased
          // afterwards.
          uint xi=1;
          // Counts RR values not yet used for R-peak marks. As with len_max, the next value is at
          // index Length - i_flen.
          int i_flen = 0;
          // Time in ms from the start of the current strip to the next R peak to be marked.
          int rr_pos = 0;
          // Keeps the page-1 statistics. It keeps its default contents when there are fewer than
          // two RR values, because calc_spectrum_test is then never called.
          t_calc_data res = new t_calc_data();

          // j == 0 writes the summary page and j = 1..3 write ECG pages. The stream dictionary
          // refers to an indirect Length object, so the content can be streamed out before its
          // size is known. The length object is written right after the stream.
          for (j = 0; j < 4; j++)
          {
            /* save position of content object */
            pos[j * 2] = size;
            /* object number */
            string tmp_str = String.Format("{0:d} 0 obj\n", first_id);
            outp.Write(UTF8Encoding.UTF8.GetBytes(tmp_str), 0, UTF8Encoding.UTF8.GetBytes(tmp_str).Length);
            // Adds the string's character count to size. This is correct only because the object
            // header is ASCII.
            size += tmp_str.Length;
            /* reference to length object */
            tmp_str = string.Format("<</Length {0:d} 0 R\n>>\nstream\n", first_id + 1);
            outp.Write(UTF8Encoding.UTF8.GetBytes(tmp_str), 0, UTF8Encoding.UTF8.GetBytes(tmp_str).Length);
            size += tmp_str.Length;
            /* ------------------------------------------------------------------------*/

            len = 0;

            // ECG pages: four strips each, drawn through one accumulated transform.
            if (j > 0)
            {
              /* ecg strips */
              string cm = "q\n" + "0 0 708.66 425.2 re\nW n\n6.4 w\n0.177165 0 0 0.177165 0 ";
              // Appended to cm, this completes the matrix "0.177165 0 0 0.177165 0 340.16 cm". The
              // q saves the state, the 708.66 x 425.2 rectangle clips the drawing, and the line
              // width is 6.4 units in the scaled space.
              string cm_rot = "340.16 cm\n"; /* rotated, only for A4 landscape layout */
              // Each following strip is shifted 480 scaled units down, about 85 points. Transforms
              // accumulate inside the q, so strips stack downward.
              string cm_shift = "1 0 0 1 0 -480 cm\n";
              // White-fills a 50 x 30 rectangle at (380, 450) over the template, then restores the
              // fill color.
              string blank_box = "q\n1 g\n" + "380 450 50 30 re\n" + "f\n" + restore;
              // Places the text origin at (283.5, 504.3) with font F1 at 12 points and 12-point
              // leading. Later text lines use the ' operator, which moves down one leading before
              // showing.
              string begin_text = "q\n1 0 0 1 283.5 504.3 cm\nBT\n/F1 12 Tf\n12 TL\n";
              double scale_ecg = 0.42164146828293664;
              // The RR cursor is set up only on the first ECG page, so pages 3 and 4 carry on from
              // the marks of page 2.
              if (j == 1)
              {
                i_flen = dat._rrdata[0]._data.Length;
                if (i_flen != 0)
                {
                  // The first RR value is taken as the time of the first R peak from the start of
                  // the recording. For example, with 120 values it reads index 0 and leaves i_flen
                  // at 119.
                  rr_pos = dat._rrdata[0]._data[dat._rrdata[0]._data.Length - i_flen];
                  i_flen--;
                }
              }

              // cm and cm_rot together form one matrix operator.
              outp.Write(UTF8Encoding.UTF8.GetBytes(cm), 0, UTF8Encoding.UTF8.GetBytes(cm).Length);
              len += UTF8Encoding.UTF8.GetBytes(cm).Length;
              outp.Write(UTF8Encoding.UTF8.GetBytes(cm_rot), 0, UTF8Encoding.UTF8.GetBytes(cm_rot).Length);
              len += UTF8Encoding.UTF8.GetBytes(cm_rot).Length;
              // Draws four strips, stopping early once every ECG sample has been drawn.
              for (i = 0; i < 4 && len_max != 0; i++)
              {
                if (i != 0)
                {
                  outp.Write(UTF8Encoding.UTF8.GetBytes(cm_shift), 0, UTF8Encoding.UTF8.GetBytes(cm_shift).Length);
                  len += UTF8Encoding.UTF8.GetBytes(cm_shift).Length;
                }
                // Each strip begins with a moveto at x = 0 from the next unread sample.
                ecg_val = dat._ecgdata[0]._data[dat._ecgdata[0]._data.Length - len_max];
                len_max--;
                tmp_str = String.Format("0 {0:d} m\n", (int)(ecg_val * scale_ecg));
                outp.Write(UTF8Encoding.UTF8.GetBytes(tmp_str), 0, UTF8Encoding.UTF8.GetBytes(tmp_str).Length);
                len += UTF8Encoding.UTF8.GetBytes(tmp_str).Length;
                // The x step is 2 units per sample and k runs from 2 to 3998. A full strip
                // therefore holds 2000 samples, 10 s at the 5 ms sampling interval that
                // calc_mean_qrs assumes. The 10000 ms limit of the R-peak loop matches this strip
                // length.
                for (k = 2; (k < 4000) && (len_max != 0); k = k + 2)
                {
                  ecg_val = dat._ecgdata[0]._data[dat._ecgdata[0]._data.Length - len_max];
                  len_max--;
                  tmp_str = string.Format("{0:d} {1:d} l\n", k, (int)(ecg_val * scale_ecg));
                  outp.Write(UTF8Encoding.UTF8.GetBytes(tmp_str), 0, UTF8Encoding.UTF8.GetBytes(tmp_str).Length);
                  len += UTF8Encoding.UTF8.GetBytes(tmp_str).Length;
                  // Reads back the sample just drawn. Index Length - len_max - 1 equals the index
                  // used before the decrement, so the closing segment below stays at its height.
                  ecg_val = dat._ecgdata[0]._data[dat._ecgdata[0]._data.Length - len_max - 1];
                }
                // Extends the trace to x = k, which is 4000 after a full strip, at the height of
                // the last drawn sample.
                tmp_str = string.Format("{0:d} {1:d} l\n", k, (int)(ecg_val * scale_ecg));
                outp.Write(UTF8Encoding.UTF8.GetBytes(tmp_str), 0, UTF8Encoding.UTF8.GetBytes(tmp_str).Length);
                len += UTF8Encoding.UTF8.GetBytes(tmp_str).Length;

                /* mark r-peaks on the strip */
                k = rr_pos;
                // Marks each R peak that falls inside this strip's 10000 ms with an 8 x 8 box at y
                // = 236. The expression k * 2 / 5 - 4 converts ms to samples (divide by 5), then
                // to x units (times 2). For example, a peak at 812 ms gives x = 320, so the box
                // spans 320 to 328.
                while (k < 10000 && i_flen != 0)
                {
                  tmp_str = string.Format("{0:d} 236 8 8 re\n", k * 2 / 5 - 4);
                  outp.Write(UTF8Encoding.UTF8.GetBytes(tmp_str), 0, UTF8Encoding.UTF8.GetBytes(tmp_str).Length);
                  len += UTF8Encoding.UTF8.GetBytes(tmp_str).Length;
                  // Moves k to the next R peak by adding the next RR interval.
                  k += dat._rrdata[0]._data[dat._rrdata[0]._data.Length - i_flen];
                  i_flen--;
                  xi += 4;
                }
                // Carries the overshoot into the next strip. For example, k = 10350 makes the next
                // strip's first mark fall at 350 ms. Once the RR values run out, the loop above no
                // longer runs and no more boxes are drawn.
                rr_pos = k - 10000;
                // The boxes are appended to the same path as the ECG polyline, so one S strokes
                // both.
                outp.Write(UTF8Encoding.UTF8.GetBytes(stroke), 0, UTF8Encoding.UTF8.GetBytes(stroke).Length);
                len += UTF8Encoding.UTF8.GetBytes(stroke).Length;
              }
              // Ends the q opened by cm. The blank box and text block that follow are therefore
              // drawn in untransformed page space.
              outp.Write(UTF8Encoding.UTF8.GetBytes(restore), 0, UTF8Encoding.UTF8.GetBytes(restore).Length);
              len += UTF8Encoding.UTF8.GetBytes(restore).Length;
              outp.Write(UTF8Encoding.UTF8.GetBytes(blank_box), 0, UTF8Encoding.UTF8.GetBytes(blank_box).Length);
              len += UTF8Encoding.UTF8.GetBytes(blank_box).Length;
              outp.Write(UTF8Encoding.UTF8.GetBytes(begin_text), 0, UTF8Encoding.UTF8.GetBytes(begin_text).Length);
              len += UTF8Encoding.UTF8.GetBytes(begin_text).Length;
            }
            else
            {
                // Summary RR plot: scale 0.24, clipped to 1771.6 x 708.66 scaled units, line width
                // 7.
                string cm = "q\n" + "0.24 0 0 0.24 0 0 cm\n" +
                    "0 0 1771.6 708.66 re\n" + "W n\n" + "7 w\n";
                // The spectrum plot uses the same scale and clip, moved 221.1 points down, with
                // thinner lines.
                string cm_spectrum = "q\n" + "0.24 0 0 0.24 0 -221.1 cm\n" +
                    "0 0 1771.6 708.66 re\n" + "W n\n" + "4.7 w\n";
                // The averaged-beat plot sits at (342.7, 311.8). Its clip starts at y = -354.33,
                // so negative amplitudes stay visible.
                string cm_qrs = "q\n" + "0.24 0 0 0.24 342.7 311.8 cm\n" +
                    "0 -354.33 413.4 826.8 re\n" + "W n\n" + "4.7 w\n";
                // Written instead of a spectrum when none was computed. It whites out the plot
                // area, then resets the fill to black for later text.
                string blank_spectrum = "1 g\n-45 -260 480 255 re\nf\n0 g\n";
                string blank_box = "q\n1 g\n210 230 40 30 re\nf\n" + restore;
                // Text origin for the header lines printed after the branch.
                string begin_text = "q\n1 0 0 1 110.6 283.5 cm\nBT\n/F1 12 Tf\n12 TL\n";
                // Opens the band-power text block with 14-point leading. The endtext written at
                // the end of that block closes both the BT and the q.
                string setTextLeading = "q\nBT\n/F1 12 Tf\n14 TL\n";
                /* scales of the graphs */
                double time_pix_k = 14.763779527559056;
                // Seconds map to scaled units on both axes. For example, 100 s gives x = 1476, and
                // an RR of 1.0 s gives y = (1.0 - 0.2) * 393.7 = 315, because the y axis starts at
                // 0.2 s.
                double rr_pix_k = 393.70078740157476;
                // Converts a spectrum bin index to page units. Bin i corresponds to i * FFT_RATE /
                // FFT_LEN Hz.
                double fft_pix_k = 3543.3070866141734 * FFT_RATE / FFT_LEN;
                // At 2.95 units per sample, 140 samples span about 413 units, the width of the
                // cm_qrs clip.
                double qrs_x_k = 2.952755905511811;
                double qrs_y_k = 0.6226529376135675;
                double rr_aver = 0;
                // log10(1000) is 3, so each decade takes 236.2 units and the clip height holds
                // three decades. With the factor of 10000 applied below, a bin power of 1e-4 plots
                // at y = 0 and 1e-1 at y = 708.66.
                double log_pix_k = 708.6614173228346 / Math.Log(1000, 10);
                double time = 0;
                outp.Write(UTF8Encoding.UTF8.GetBytes(cm), 0, UTF8Encoding.UTF8.GetBytes(cm).Length);
                len += UTF8Encoding.UTF8.GetBytes(cm).Length;
                // i_flen is reused here as the total RR count. The ECG pages reload it at j == 1.
                i_flen = dat._rrdata[0]._data.Length;
                // At least two RR values are needed: the first sets the starting time, and each
                // later one is plotted.
                if (xi != 0 && i_flen > 1)
                {
                    /* plot all rr points on the summary rr figure */
                    rr_pos = dat._rrdata[0]._data[dat._rrdata[0]._data.Length - i_flen];
                    // time is the axis in seconds. It starts at the first RR interval and adds
                    // each interval in turn, so every point is drawn at its beat time.
                    time = rr_pos / 1000f;
                    // Each point is drawn as a 2 x 2 box at (beat time, RR - 0.2 s). Indexing by i
                    // here matches Length - i_flen because i_flen equals Length. For example,
                    // values 800 then 750 put the first box at time 1.55 s: x = 21, y = 215.
                    for (i = 1; i < i_flen; i++)
                    {
                        rr_pos = dat._rrdata[0]._data[i];
                        rr_aver = rr_pos / 1000.0;
                        time += rr_aver;
                        tmp_str = String.Format("{0:d} {1:d} 2 2 re\n", (int)(time * time_pix_k) - 1,
                                                (int)((rr_aver - 0.2) * rr_pix_k) - 1);
                        outp.Write(UTF8Encoding.UTF8.GetBytes(tmp_str), 0, UTF8Encoding.UTF8.GetBytes(tmp_str).Length);
                        len += UTF8Encoding.UTF8.GetBytes(tmp_str).Length;
                    }
                    // Strokes the points, then sets the 4.7 line width used by the trend line and
                    // the resampled curve.
                    outp.Write(UTF8Encoding.UTF8.GetBytes(stroke + "4.7 w\n"), 0, UTF8Encoding.UTF8.GetBytes(stroke + "4.7 w\n").Length);
                    len += UTF8Encoding.UTF8.GetBytes(stroke + "4.7 w\n").Length;
                    // Keeps the first RR value, which gives the start time of the trend line drawn
                    // below.
                    rr_pos = dat._rrdata[0]._data[dat._rrdata[0]._data.Length - i_flen];
                    // Fills cd with heart period, trend, band powers and resampled series. On
                    // early failure only the reset values are left: alpha and beta 0, heart_period
                    // and sdnn -1, band powers 0.
                    calc_spectrum_test(ref cd, dat);
                    /* get result */
                    res = cd;
                    /* visualize rr-tachogram with error of trendline */
                    if (!(res.alpha == 0 && res.beta == 0))
                    {
                        // Moves the trend by the same 0.2 s offset as the plotted points.
                        res.alpha -= 0.2;
                        // Draws a green line from the last beat time, which time still holds from
                        // the loop, back to the first beat time. The line is evaluated as alpha +
                        // beta * t with t in seconds, the units calc_mean_rr fits in.
                        tmp_str = String.Format("q\n0 1 0 RG\n{0:d} {1:d} m\n", (int)(time * time_pix_k),
                                                (int)((res.alpha + res.beta * time) * rr_pix_k));
                        outp.Write(UTF8Encoding.UTF8.GetBytes(tmp_str), 0, UTF8Encoding.UTF8.GetBytes(tmp_str).Length);
                        len += UTF8Encoding.UTF8.GetBytes(tmp_str).Length;
                        time = rr_pos / 1000.0;
                        tmp_str = String.Format("{0:d} {1:d} l\nS\nQ\n", (int)(time * time_pix_k),
                                                (int)((res.alpha + res.beta * time) * rr_pix_k));
                        outp.Write(UTF8Encoding.UTF8.GetBytes(tmp_str), 0, UTF8Encoding.UTF8.GetBytes(tmp_str).Length);
                        len += UTF8Encoding.UTF8.GetBytes(tmp_str).Length;
                    }
                }
                // y_trendless is assigned by calc_spectrum_test only once it reaches the
                // resampling step.
                if (res.y_trendless != null)
                {
                    /* draw resampled rr-tachogram */
                    time = FFT_STARTPOS;
                    // The resampled series starts at FFT_STARTPOS and steps by 1/FFT_RATE seconds,
                    // the same grid that calc_spectrum_test used to sample the spline.
                    xi += 4;
                    // Plots the 512 resampled values, from 8 s to 8 + 511/4.66 = 117.7 s, with the
                    // same 0.2 s vertical offset as the points.
                    rr_aver = res.y_trendless[0];
                    tmp_str = String.Format("{0:d} {1:d} m\n", (int)(time * time_pix_k),
                                            (int)((rr_aver - 0.2) * rr_pix_k));
                    outp.Write(UTF8Encoding.UTF8.GetBytes(tmp_str), 0, UTF8Encoding.UTF8.GetBytes(tmp_str).Length);
                    len += UTF8Encoding.UTF8.GetBytes(tmp_str).Length;
                    for (i = 1; i < FFT_LEN; i++)
                    {
                        time += 1.0 / FFT_RATE;
                        xi += 4;
                        rr_aver = res.y_trendless[i];
                        tmp_str = String.Format("{0:d} {1:d} l\n", (int)(time * time_pix_k),
                                                (int)((rr_aver - 0.2) * rr_pix_k));
                        outp.Write(UTF8Encoding.UTF8.GetBytes(tmp_str), 0, UTF8Encoding.UTF8.GetBytes(tmp_str).Length);
                        len += UTF8Encoding.UTF8.GetBytes(tmp_str).Length;
                    }
                    outp.Write(UTF8Encoding.UTF8.GetBytes(stroke), 0, UTF8Encoding.UTF8.GetBytes(stroke).Length);
                    len += UTF8Encoding.UTF8.GetBytes(stroke).Length;
                }
                outp.Write(UTF8Encoding.UTF8.GetBytes(restore), 0, UTF8Encoding.UTF8.GetBytes(restore).Length);
                len += UTF8Encoding.UTF8.GetBytes(restore).Length;

                // fft_out is assigned only when calc_spectrum_test completes the transform.
                if (res.fft_out == null)
                {
                    outp.Write(UTF8Encoding.UTF8.GetBytes(blank_spectrum), 0, UTF8Encoding.UTF8.GetBytes(blank_spectrum).Length);
                    len += UTF8Encoding.UTF8.GetBytes(blank_spectrum).Length;
                }
                else
                {
                    /* draw magnitude spectrum in log scale */
                    outp.Write(UTF8Encoding.UTF8.GetBytes(cm_spectrum), 0, UTF8Encoding.UTF8.GetBytes(cm_spectrum).Length);
                    len += UTF8Encoding.UTF8.GetBytes(cm_spectrum).Length;
                    // Starts the curve at bin 4 and continues to the last bin at or below
                    // VHF_HIGH. Bins are 4.66/512 = 0.0091 Hz apart, so bin 4 is 0.036 Hz and bin
                    // 54 is 0.49 Hz. Each bin is about 32.25 units wide, so bin 54 lands near x =
                    // 1741, inside the 1771.6 clip.
                    tmp_str = String.Format("{0:d} {1:d} m\n", (int)(4 * fft_pix_k),
                                            (int)(Math.Log(10000 * res.fft_out[4], 10) * log_pix_k));
                    outp.Write(UTF8Encoding.UTF8.GetBytes(tmp_str), 0, UTF8Encoding.UTF8.GetBytes(tmp_str).Length);
                    len += UTF8Encoding.UTF8.GetBytes(tmp_str).Length;
                    // Bin 55 would be 0.5006 Hz and fails the frequency test, so the loop ends at
                    // bin 54.
                    for (i = 5; i < FFT_LEN && i * FFT_RATE / FFT_LEN <= VHF_HIGH; i++)
                    {
                        tmp_str = String.Format("{0:d} {1:d} l\n", (int)(i * fft_pix_k),
                                                (int)(Math.Log(10000 * res.fft_out[i], 10) * log_pix_k));
                        outp.Write(UTF8Encoding.UTF8.GetBytes(tmp_str), 0, UTF8Encoding.UTF8.GetBytes(tmp_str).Length);
                        len += UTF8Encoding.UTF8.GetBytes(tmp_str).Length;
                    }
                    outp.Write(UTF8Encoding.UTF8.GetBytes(stroke), 0, UTF8Encoding.UTF8.GetBytes(stroke).Length);
                    len += UTF8Encoding.UTF8.GetBytes(stroke).Length;
                    outp.Write(UTF8Encoding.UTF8.GetBytes(restore), 0, UTF8Encoding.UTF8.GetBytes(restore).Length);
                    len += UTF8Encoding.UTF8.GetBytes(restore).Length;
                    // Moves the text 350 right and 69 down from the block origin before the first
                    // value line.
                    outp.Write(UTF8Encoding.UTF8.GetBytes(setTextLeading + "350 -69 Td\n"), 0, UTF8Encoding.UTF8.GetBytes(setTextLeading + "350 -69 Td\n").Length);
                    len += UTF8Encoding.UTF8.GetBytes(setTextLeading + "350 -69 Td\n").Length;
                    // A VHF power of at least 0.00008 s², which is 80 ms², grays the LF and HF
                    // values. The "0 g" before the VHF line turns the fill back to black.
                    if (res.vhf >= 0.00008)
                    {
                        outp.Write(UTF8Encoding.UTF8.GetBytes(set_fill_gray), 0, UTF8Encoding.UTF8.GetBytes(set_fill_gray).Length);
                        len += UTF8Encoding.UTF8.GetBytes(set_fill_gray).Length;
                    }

                    /* band powers in ms^2, the square is written as a single byte */
                    tmp_str = String.Format("({0:00.0} ms", res.lf * 1000000);
                    outp.Write(UTF8Encoding.UTF8.GetBytes(tmp_str), 0, UTF8Encoding.UTF8.GetBytes(tmp_str).Length);
                    len += UTF8Encoding.UTF8.GetBytes(tmp_str).Length;
                    // The superscript-two character is written as one raw byte, because UTF-8
                    // would encode it as two. len is increased by hand to keep the stream length
                    // right. The format 00.0 pads to two integer digits, so 5.3 ms² prints as
                    // 05.3.
                    outp.WriteByte(178);
                    len++;
                    // Tj shows the first line at the current position. Later lines use ', which
                    // first moves down one leading.
                    tmp_str = ")Tj\n";
                    outp.Write(UTF8Encoding.UTF8.GetBytes(tmp_str), 0, UTF8Encoding.UTF8.GetBytes(tmp_str).Length);
                    len += UTF8Encoding.UTF8.GetBytes(tmp_str).Length;

                    // Each value line moves 1 unit down and then a further 14 through ', so the
                    // lines sit 15 units apart.
                    tmp_str = String.Format("0 -1 Td\n({0:00.0} ms", res.hf * 1000000);
                    outp.Write(UTF8Encoding.UTF8.GetBytes(tmp_str), 0, UTF8Encoding.UTF8.GetBytes(tmp_str).Length);
                    len += UTF8Encoding.UTF8.GetBytes(tmp_str).Length;
                    outp.WriteByte(178);
                    len++;
                    tmp_str = ")'\n";
                    outp.Write(UTF8Encoding.UTF8.GetBytes(tmp_str), 0, UTF8Encoding.UTF8.GetBytes(tmp_str).Length);
                    len += UTF8Encoding.UTF8.GetBytes(tmp_str).Length;

                    // When LF and HF are both at most 3 ms² (0.000003 s²), their ratio is printed
                    // in gray.
                    if ((res.lf <= 0.000003) && (res.hf <= 0.000003))
                    {
                        outp.Write(UTF8Encoding.UTF8.GetBytes(set_fill_gray), 0, UTF8Encoding.UTF8.GetBytes(set_fill_gray).Length);
                        len += UTF8Encoding.UTF8.GetBytes(set_fill_gray).Length;
                    }
                    // The ratio is printed with two decimals. For example, LF 600 ms² and HF 400
                    // ms² print 1.50.
                    tmp_str = String.Format("0 -1 Td\n({0:0.00})'\n", res.lf / res.hf);
                    outp.Write(UTF8Encoding.UTF8.GetBytes(tmp_str), 0, UTF8Encoding.UTF8.GetBytes(tmp_str).Length);
                    len += UTF8Encoding.UTF8.GetBytes(tmp_str).Length;

                    // Resets the fill to black, so the VHF line is never grayed.
                    tmp_str = String.Format("0 g\n0 -1 Td\n({0:0.0} ms", res.vhf * 1000000);
                    outp.Write(UTF8Encoding.UTF8.GetBytes(tmp_str), 0, UTF8Encoding.UTF8.GetBytes(tmp_str).Length);
                    len += UTF8Encoding.UTF8.GetBytes(tmp_str).Length;
                    outp.WriteByte(178);
                    len++;
                    tmp_str = ")'\n";
                    outp.Write(UTF8Encoding.UTF8.GetBytes(tmp_str), 0, UTF8Encoding.UTF8.GetBytes(tmp_str).Length);
                    len += UTF8Encoding.UTF8.GetBytes(tmp_str).Length;
                    // The same VHF test grays the two percentage values that follow.
                    if (res.vhf >= 0.00008)
                    {
                        outp.Write(UTF8Encoding.UTF8.GetBytes(set_fill_gray), 0, UTF8Encoding.UTF8.GetBytes(set_fill_gray).Length);
                        len += UTF8Encoding.UTF8.GetBytes(set_fill_gray).Length;
                    }

                    // Moves 3 units instead of 1, leaving a wider gap before the percentage group.
                    tmp_str = String.Format("0 -3 Td\n({0:0.0} %)'\n", res.m_lf);
                    outp.Write(UTF8Encoding.UTF8.GetBytes(tmp_str), 0, UTF8Encoding.UTF8.GetBytes(tmp_str).Length);
                    len += UTF8Encoding.UTF8.GetBytes(tmp_str).Length;

                    tmp_str = String.Format("0 -1 Td\n({0:0.0} %)'\n", res.m_hf);
                    outp.Write(UTF8Encoding.UTF8.GetBytes(tmp_str), 0, UTF8Encoding.UTF8.GetBytes(tmp_str).Length);
                    len += UTF8Encoding.UTF8.GetBytes(tmp_str).Length;
                    if ((res.lf <= 0.000003) && (res.hf <= 0.000003))
                    {
                        outp.Write(UTF8Encoding.UTF8.GetBytes(set_fill_gray), 0, UTF8Encoding.UTF8.GetBytes(set_fill_gray).Length);
                        len += UTF8Encoding.UTF8.GetBytes(set_fill_gray).Length;
                    }
                    // The ratio of the two normalized values uses the same gray rule as the
                    // absolute ratio above.
                    tmp_str = String.Format("0 -1 Td\n({0:0.00})'\n", res.m_lf / res.m_hf);
                    outp.Write(UTF8Encoding.UTF8.GetBytes(tmp_str), 0, UTF8Encoding.UTF8.GetBytes(tmp_str).Length);
                    len += UTF8Encoding.UTF8.GetBytes(tmp_str).Length;
                    // Ends this text block and restores the state saved in setTextLeading, so any
                    // gray fill stops here.
                    outp.Write(UTF8Encoding.UTF8.GetBytes(endtext), 0, UTF8Encoding.UTF8.GetBytes(endtext).Length);
                    len += UTF8Encoding.UTF8.GetBytes(endtext).Length;
                }

                /* draw averaged qrs shape */
                float[] mean_qrs = new float[FFT_LEN * 2];
                // mean_qrs is sized FFT_LEN*2 (1024), but only the first 140 points are drawn.
                // That is 0.72 s at 5 ms per sample.
                if (calc_mean_qrs(dat, ref mean_qrs) != -1)
                {
                    outp.Write(UTF8Encoding.UTF8.GetBytes(cm_qrs), 0, UTF8Encoding.UTF8.GetBytes(cm_qrs).Length);
                    len += UTF8Encoding.UTF8.GetBytes(cm_qrs).Length;
                    // The averaged beat is drawn from sample 0, which lies 0.22 s before the R
                    // peak, with x = i * 2.95 and y scaled by qrs_y_k.
                    tmp_str = String.Format("0 {0:d} m\n", (int)(mean_qrs[0] * qrs_y_k));
                    outp.Write(UTF8Encoding.UTF8.GetBytes(tmp_str), 0, UTF8Encoding.UTF8.GetBytes(tmp_str).Length);
                    len += UTF8Encoding.UTF8.GetBytes(tmp_str).Length;
                    // calc_mean_qrs fills 144 entries, but only the first 140 are drawn.
                    for (i = 1; i < 140; i++)
                    {
                        tmp_str = String.Format("{0:d} {1:d} l\n", (int)(i * qrs_x_k), (int)(mean_qrs[i] * qrs_y_k));
                        outp.Write(UTF8Encoding.UTF8.GetBytes(tmp_str), 0, UTF8Encoding.UTF8.GetBytes(tmp_str).Length);
                        len += UTF8Encoding.UTF8.GetBytes(tmp_str).Length;
                    }
                    outp.Write(UTF8Encoding.UTF8.GetBytes(stroke), 0, UTF8Encoding.UTF8.GetBytes(stroke).Length);
                    len += UTF8Encoding.UTF8.GetBytes(stroke).Length;
                    outp.Write(UTF8Encoding.UTF8.GetBytes(restore), 0, UTF8Encoding.UTF8.GetBytes(restore).Length);
                    len += UTF8Encoding.UTF8.GetBytes(restore).Length;
                }
                // blank_box whites out a fixed spot of the template, as on the ECG pages.
                outp.Write(UTF8Encoding.UTF8.GetBytes(blank_box), 0, UTF8Encoding.UTF8.GetBytes(blank_box).Length);
                len += UTF8Encoding.UTF8.GetBytes(blank_box).Length;
                outp.Write(UTF8Encoding.UTF8.GetBytes(begin_text), 0, UTF8Encoding.UTF8.GetBytes(begin_text).Length);
                len += UTF8Encoding.UTF8.GetBytes(begin_text).Length;
            }

            /* print count of used/total signals */
            tmp_str = String.Format("({0:d} / {1:d})Tj\n", dat._header.ecg_cnt, dat._header.clr_cnt);
            outp.Write(UTF8Encoding.UTF8.GetBytes(tmp_str), 0, UTF8Encoding.UTF8.GetBytes(tmp_str).Length);
            len += UTF8Encoding.UTF8.GetBytes(tmp_str).Length;
            // Shows the device id and version as "(id vmajor.minor)". ' puts each header value on
            // its own line below the count.
            tmp_str = String.Format("({0:d} v{1:d}.{2:d})'\n", dat._header.DeviceID, dat._header.major, dat._header.minor);
            outp.Write(UTF8Encoding.UTF8.GetBytes(tmp_str), 0, UTF8Encoding.UTF8.GetBytes(tmp_str).Length);
            len += UTF8Encoding.UTF8.GetBytes(tmp_str).Length;
            // Prints the value of the header's ch field.
            tmp_str = String.Format("({0:d})'\n", dat._header.ch);
            outp.Write(UTF8Encoding.UTF8.GetBytes(tmp_str), 0, UTF8Encoding.UTF8.GetBytes(tmp_str).Length);
            len += UTF8Encoding.UTF8.GetBytes(tmp_str).Length;

            /* print recording time */
            DateTime dt0 = new DateTime(2000, 1, 1, 0, 0, 0);
            // record_time is a count of seconds added to the fixed base in dt0. Month, day and
            // hour are not padded, so 9:05 prints as "9:05", while the minute always has two
            // digits.
            DateTime dt1 = dt0.AddSeconds(dat._header.record_time);
            tmp_str = String.Format(
                            "({0:d}-{1:d}-{2:d} {3:d}:{4:00})'\n",
                            dt1.Year,
                            dt1.Month,
                            dt1.Day,
                            dt1.Hour,
                            dt1.Minute);
            outp.Write(UTF8Encoding.UTF8.GetBytes(tmp_str), 0, UTF8Encoding.UTF8.GetBytes(tmp_str).Length);
            len += UTF8Encoding.UTF8.GetBytes(tmp_str).Length;

            /* print sending time */
            dt0 = new DateTime(2000, 1, 1, 0, 0, 0);
            // sent_time is converted the same way from the same base.
            dt1 = dt0.AddSeconds(dat._header.sent_time);
            tmp_str = String.Format(
                            "({0:d}-{1:d}-{2:d} {3:d}:{4:00})'\n",
                            dt1.Year,
                            dt1.Month,
                            dt1.Day,
                            dt1.Hour,
                            dt1.Minute);
            outp.Write(UTF8Encoding.UTF8.GetBytes(tmp_str), 0, UTF8Encoding.UTF8.GetBytes(tmp_str).Length);
            len += UTF8Encoding.UTF8.GetBytes(tmp_str).Length;

            /* print pulse rate, mean rr interval and stdev */
            if (j == 0 && res.heart_period >= 0)
            {
              // Runs only on the summary page, and only when heart_period is not the -1 failure
              // value. For example, 0.8 s prints "75.0 1/min" here and "800 ms" on the next line.
              tmp_str = String.Format("({0:00.0} 1/min)'\n", (60 / res.heart_period));
              outp.Write(UTF8Encoding.UTF8.GetBytes(tmp_str), 0, UTF8Encoding.UTF8.GetBytes(tmp_str).Length);
              len += UTF8Encoding.UTF8.GetBytes(tmp_str).Length;
              tmp_str = String.Format("({0:d} ms)'\n", (int)(res.heart_period * 1000));
              outp.Write(UTF8Encoding.UTF8.GetBytes(tmp_str), 0, UTF8Encoding.UTF8.GetBytes(tmp_str).Length);
              len += UTF8Encoding.UTF8.GetBytes(tmp_str).Length;
              // sdnn is still -1 when calc_spectrum_test stopped before calc_mean_rr finished, so
              // the variability lines are skipped in that case.
              if (res.sdnn >= 0)
              {
                if (res.vhf >= 0.00008)
                {
                  outp.Write(UTF8Encoding.UTF8.GetBytes(set_fill_gray), 0, UTF8Encoding.UTF8.GetBytes(set_fill_gray).Length);
                  len += UTF8Encoding.UTF8.GetBytes(set_fill_gray).Length;
                }
                // rr_sdtrendless is shown in ms and, on the next line, as a percent of the heart
                // period. For example, 0.04 s with a 0.8 s period gives "40 ms" and "5.0 %".
                tmp_str = String.Format("({0:d} ms)'\n", (int)(res.rr_sdtrendless * 1000));
                outp.Write(UTF8Encoding.UTF8.GetBytes(tmp_str), 0, UTF8Encoding.UTF8.GetBytes(tmp_str).Length);
                len += UTF8Encoding.UTF8.GetBytes(tmp_str).Length;
                tmp_str = String.Format("({0:0.0} %)'\n", (res.rr_sdtrendless * 100 / res.heart_period));
                outp.Write(UTF8Encoding.UTF8.GetBytes(tmp_str), 0, UTF8Encoding.UTF8.GetBytes(tmp_str).Length);
                len += UTF8Encoding.UTF8.GetBytes(tmp_str).Length;
              }
            }
            // Closes the text block opened by begin_text, including its q.
            outp.Write(UTF8Encoding.UTF8.GetBytes(endtext), 0, UTF8Encoding.UTF8.GetBytes(endtext).Length);
            len += UTF8Encoding.UTF8.GetBytes(endtext).Length;

            // Adds the whole stream body to the running offset. The "N 0 obj" header was added
            // earlier.
            size += len;
            outp.Write(UTF8Encoding.UTF8.GetBytes(eof), 0, UTF8Encoding.UTF8.GetBytes(eof).Length);
            size += UTF8Encoding.UTF8.GetBytes(eof).Length;
            // The length object starts right after endstream/endobj, which is where size now
            // points.
            pos[j * 2 + 1] = size;
            /* make reference length object */
            tmp_str = string.Format("{0:d} 0 obj\n{1:d}\nendobj\n", first_id + 1, len);
            outp.Write(UTF8Encoding.UTF8.GetBytes(tmp_str), 0, UTF8Encoding.UTF8.GetBytes(tmp_str).Length);
            size += UTF8Encoding.UTF8.GetBytes(tmp_str).Length;
            // Advances past both objects of this page.
            first_id += 2; /* increment object number */
          }
          // After four pages j is 4, so there are eight new xref entries, one for each entry of
          // pos.
          int count = j * 2;
          /* suppose variant[1] is OK !!! */
          inp.Seek(header_pdf.variant[1].xref.pos, SeekOrigin.Begin);
          // The template's xref piece is copied first, and the eight generated entries are
          // appended after it.
          mybuf = new byte[header_pdf.variant[1].xref.len];
          inp.Read(mybuf, 0, header_pdf.variant[1].xref.len);
          outp.Write(mybuf, 0, mybuf.Length);
          int v;
          int r;
          for (i = 0; i < count; i++)
          {
              // Pads each offset to 10 digits. For example, 12345 becomes "0000012345 00000 n \n".
              v = pos[i].ToString().Length;
              for (r = v; r < 10; r++)
              {
                  outp.Write(UTF8Encoding.UTF8.GetBytes("0"), 0, UTF8Encoding.UTF8.GetBytes("0").Length);
              }
              outp.Write(UTF8Encoding.UTF8.GetBytes(pos[i].ToString()), 0, UTF8Encoding.UTF8.GetBytes(pos[i].ToString()).Length);
              outp.Write(UTF8Encoding.UTF8.GetBytes(xref0), 0, UTF8Encoding.UTF8.GetBytes(xref0).Length);
          }
          // Copies the trailer piece. size is written right after it, because after the last
          // length object size equals the offset where the xref copy began.
          inp.Seek(header_pdf.variant[1].trailer.pos, SeekOrigin.Begin);
          mybuf = new byte[header_pdf.variant[1].trailer.len];
          inp.Read(mybuf, 0, header_pdf.variant[1].trailer.len);
          outp.Write(mybuf, 0, mybuf.Length);
          /* position of xref table */
          outp.Write(UTF8Encoding.UTF8.GetBytes(size.ToString()), 0, UTF8Encoding.UTF8.GetBytes(size.ToString()).Length);
          // The eof piece closes the file after the xref offset.
          inp.Seek(header_pdf.variant[1].eof.pos, SeekOrigin.Begin);
          mybuf = new byte[header_pdf.variant[1].eof.len];
          inp.Read(mybuf, 0, header_pdf.variant[1].eof.len);
          outp.Write(mybuf, 0, mybuf.Length);
        }

        /* NOTE:
          * Calculate average qrs shape corresponding to the rr series,
          * the qrs complexes that differ most from the average are removed one by one
          *
          * NOTE: 
          * Sampling rate of ECG is 5 ms */
        public int calc_mean_qrs(CLUEDATA dat, ref float[] mean_qrs)
        {
            // Sums ECG windows of 144 samples around each R peak found by accumulating RR values
            // in ms: 44 samples before the peak and 100 after, at 5 ms per sample. The
            // worst-matching window is then removed one at a time. Until the final division,
            // mean_qrs holds a sum, not a mean. Returns 0 on success and -1 when no window fits.
            long raw_len;
            long thld = 100000;
            long rr_time;
            double ECG_STARTPOS=0.22;
            double ECG_ENDPOS=0.5; 
            // (0.22 + 0.5) s * 1000 / 5 ms gives 144 samples. mean_qrs must hold at least this
            // many entries.
            long qrslen = (int)((ECG_STARTPOS+ECG_ENDPOS) * 1000 / 5);
            long epsilon = 10000000;
            long da_loop=100;
            int i, j;
            int rr;
            int rr_len;
            int qrs_count;
            int[] qrs_buf = new int[qrslen];
            // rr_flags marks which beats still count toward the sum: 1 means included, 0 means
            // outside the recording or removed.
            int[] rr_flag = new int[dat._rrdata[0]._data.Length];
            raw_len = dat._ecgdata[0]._data.Length;
            rr_len = dat._rrdata[0]._data.Length;
            for (i = 0; i < qrslen; i++)
                mean_qrs[i] = 0;
            rr_time = 0;
            qrs_count = 0;
            for (j = 0; j < rr_len; j++)
            {
              rr = dat._rrdata[0]._data[j];
              rr_time += rr;
              // A beat is used only if its window starts after 0.22 s and ends before the
              // recording's end, raw_len * 5 ms less 0.5 s. For example, a peak at 1000 ms copies
              // samples 156 to 299.
              if ((rr_time <= ECG_STARTPOS * 1000) || (rr_time >= raw_len*5 - ECG_ENDPOS*1000 -1))
                rr_flag[j] = 0;
              else
              {
                rr_flag[j] = 1;
                Array.Copy(dat._ecgdata[0]._data, (int)(rr_time/5) - (int)(ECG_STARTPOS*1000/5), qrs_buf, 0, qrslen);
                qrs_count ++;
                for (i = 0; i < qrslen; i++)
                  mean_qrs[i] += qrs_buf[i];
              }
            }

            // With no usable beat there is nothing to average, and the caller skips the plot.
            if (qrs_count == 0) return -1;
            int max_diff_flag_pos;
            do
            {
                // Only windows whose mean squared difference from the current average exceeds
                // 100000 can be removed. This is an RMS difference of about 316 sample units.
                float max_diff = thld;
                long max_diff_pos = 0;
                max_diff_flag_pos = -1;
                int cnt;
                rr_time = 0; 
                cnt = 0;
                for (j = 0; j < rr_len; j++) 
                {
                  rr = dat._rrdata[0]._data[j];
                  rr_time += rr;
                  if (rr_flag[j] == 1)
                  {
                    float var=0;  
                    cnt ++;	
                    Array.Copy(dat._ecgdata[0]._data, (int)(rr_time/5) - (int)(ECG_STARTPOS*1000/5), qrs_buf, 0, qrslen);
                    for (i = 0; i < qrslen; i++)
                    {
                      // Compares against the current average, sum divided by qrs_count, which
                      // changes after each removal.
                      float ff = (mean_qrs[i]/qrs_count - qrs_buf[i]);
                      var += ff*ff;
                    }
                    var /= qrslen;
                    if (var > max_diff)
                    {
                      max_diff_flag_pos = j;
                      max_diff = var;
                      max_diff_pos = (int)(rr_time/5) - (int)(ECG_STARTPOS*1000/5);
                    }
                    // Once more than 100 beats have been checked and the worst so far already
                    // exceeds 10000000, the scan stops and that beat is removed without checking
                    // the rest.
                    if ((cnt > da_loop) && (max_diff > epsilon))
                    {
                      break; //speedup 
                    }
                  }
                }
                // max_diff_pos is the window start saved for the worst beat. Copying from it lets
                // the same 144 samples be subtracted from the sum.
                if (max_diff_flag_pos >= 0)
                {
                  /* remove bad QRS */
                  rr_flag[max_diff_flag_pos] = 0;
                  Array.Copy(dat._ecgdata[0]._data, max_diff_pos, qrs_buf, 0, qrslen);
                  for (i = 0; i < qrslen; i++)
                    mean_qrs[i] -= qrs_buf[i];
                  qrs_count --;  
                }
            }
            while((max_diff_flag_pos >= 0)&&(qrs_count>1));
            // The loop stops when no window exceeds the threshold or only one beat remains.
            // Dividing by the count of remaining beats turns the sum into the average.
            for (i = 0; i < qrslen; i++)
              mean_qrs[i] /= qrs_count;
            return 0;
        }

        /* calculates mean rr interval after removing outliers,
         * heart period, trendline coefs and sdnn are assigned to cd;
         * returns count of used rr intervals, 0 if there are less than 10 */
        int calc_mean_rr(int [] rr, ref int[] rr_flags, ref float heart_period, ref t_calc_data cd) 
        {
          // Averages RR values from index 1 on, removing outliers one at a time, then fits a
          // least-squares line of RR (s) against beat time (s) and computes the residual SD. Index
          // 0 only sets the first beat time. Results go into cd, and the heart_period parameter is
          // not written. Returns the number of kept intervals, or 0 if fewer than 10 remain.
          int i, rr_count;
          long delta, mean, k;
          float beat_time=0, mean_1=0, mean_beta_alpha=0, beta0=0, beta1=0;
          int rr_len = rr.Length;

          k=0;
          rr_count = rr_len-1;
          rr_flags[0] = 0;
          for(i=1;i<rr_len;i++)
          {
            rr_flags[i] = 1;
            k += rr[i];
          }
          // Integer division in ms. For example, 800, 810, 2000 and 790 give k = 4400 and mean
          // 1100.
          mean = k/rr_count;
          /* iteratively delete strongest outlier */
          do
          {
            delta = -1;
            // Each pass picks the kept interval farthest from the mean, if it differs by more than
            // 40% of it. In the example, 2000 differs by 900, more than 440, so it is dropped. The
            // mean becomes 2400 / 3 = 800 and no further value differs by more than 320.
            for(i=1;i<rr_len;i++)
            {
              long time_delta = Math.Abs(rr[i]-mean);
              /* for reasonable RR intervals coeff for TOLERANCE was selected as 0.4 */
              if ((rr_flags[i]==1)&&(time_delta> 0.4*mean))
              {
                if ((delta < 0)||(time_delta>Math.Abs(rr[delta]-mean)))
                {
                  delta = i;
                }
              }
            }
            if (delta >= 0)
            {
              rr_flags[delta] = 0;
              k -= rr[delta];
              rr_count--;
              mean = k/rr_count;
            }
          }
          while(delta >= 0);

          // The heart period is the outlier-free mean in seconds, 0.8 in the example.
          cd.heart_period = (float)k/(float)rr_count/1000.0;

          /* calculate statistics */
          beat_time=rr[0];
          // beat_time includes rr[0], so each interval is placed at its ending beat. Rejected
          // intervals still advance the time axis.
          for(i=1;i<rr_len;i++)
          {
            beat_time += rr[i];
            if (rr_flags[i]==1)
            {
              mean_1 += beat_time;
              mean_beta_alpha += rr[i];
              beta0 += beat_time*beat_time;
              beta1 += beat_time*rr[i];
            }
          }
          // Converts the sums to seconds (s, and s² for the products). mean_1 holds the sum of
          // beat times, not their mean.
          mean_1 /= 1000;
          mean_beta_alpha /= 1000;
          beta0 /= 1000000;
          beta1 /= 1000000;

          // Standard least-squares slope and intercept: beta = (n Σxy − Σx Σy) / (n Σx² − (Σx)²)
          // and alpha = (Σy − beta Σx) / n. Both are in seconds.
          cd.beta = (rr_count*beta1- mean_1*mean_beta_alpha)/(rr_count*beta0 - mean_1*mean_1);
          cd.alpha = (mean_beta_alpha - cd.beta*mean_1)/rr_count;

          /*
           * calculate sdnn 
           * WARNING: SDNN MUST BE CALC AFTER LINEAR COEFS!!! 
           */
          cd.sdnn = 0;
          beat_time=rr[0];
          for(i=1;i<rr_len;i++)
          {
            beat_time += rr[i];
            if (rr_flags[i]==1)
            {
              // The residual is RR minus the fitted trend at that beat. This is why alpha and beta
              // must be set first.
              float time_delta = rr[i]/1000f - ((float)cd.alpha + (float)cd.beta * beat_time / 1000f);
              cd.sdnn += time_delta*time_delta;
            }
          }
          // Divides by n − 1 for the sample standard deviation around the trend line.
          cd.sdnn /= rr_count - 1;
          cd.sdnn = Math.Sqrt(cd.sdnn);

          // Fewer than 10 kept intervals are reported as 0, which makes calc_spectrum_test stop.
          if (rr_count < 10) rr_count = 0; 
          return rr_count;
        }

        /* VARIABLES:
         *  cdata - spectrum analysis results
         *  ecg_id - recording with rr series
         *
         * rr series is resampled by spline at FFT_RATE from FFT_STARTPOS,
         * trend is removed by matrix filter, the trendless series is windowed
         * and its autospectrum is integrated over LF, HF and VHF bands
         */
        public int calc_spectrum_test(ref t_calc_data cdata, CLUEDATA ecg_id)
        {
            // Resets cdata and gets the heart period and trend from calc_mean_rr. It builds a
            // beat-time series of kept intervals, splines it onto a 512-point grid starting at 8
            // s, multiplies that by matrix_512, windows the result and transforms it with four1.
            // The power is then summed into LF, HF and VHF. Returns 0 when too few beats are kept,
            // when a gap is too long, or when too many beats are rejected.
            int loop, i3;
            int rr_count;
            int x_count, y_count;
            float beat_time, rr_duration, pos;
            double frq;
            int rr_raw_len = ecg_id._rrdata[0]._data.Length;
            int [] rr_raw = ecg_id._rrdata[0]._data;
            int[] rr_flags = new int[rr_raw_len];
            cdata.alpha = cdata.beta = 0;
            cdata.heart_period = -1;
            cdata.sdnn = -1;
            cdata.lf = cdata.hf = cdata.vhf = 0;
            cdata.m_lf = cdata.m_hf = 0;

            /* calculate heart rate and linear coef step 1 */
            float mean_rr = 0;
            rr_count = calc_mean_rr(rr_raw, ref rr_flags, ref mean_rr, ref cdata);
            /* quit if step 1 already found crappy data */
            if (rr_count == 0) return 0;

            // x_raw and y_raw get exactly rr_count entries, one per interval flagged 1 by
            // calc_mean_rr.
            x_count = 0;
            y_count = 0;
            float[] x_raw=new float[rr_count];
            float[] y_raw=new float[rr_count];
            float[] y2   =new float[rr_count];
            beat_time = rr_raw[0] / 1000f;
            rr_duration = 0;
            int rejected_count=0;
            for (loop=1; loop<rr_raw_len; loop++) 
            {
              // rr_duration collects rejected intervals, so the next kept beat lands at its true
              // time while its y value is only its own interval. For example, from a beat at 10.0
              // s, a rejected 0.3 s and then a kept 0.5 s give x = 10.8 and y = 0.5.
              rr_duration += rr_raw[loop] / 1000f;
              if (rr_flags[loop]==1)
              {
                // A gap of more than 4 s at or after the spectrum start aborts the analysis.
                if ((rr_duration>4)&&(beat_time>=FFT_STARTPOS)) 
                  return 0;
                beat_time += rr_duration;
                rr_duration = rr_raw[loop] / 1000f;
                x_raw[x_count] = beat_time;
                x_count++;
                y_raw[y_count] = rr_duration;
                y_count++;
                rr_duration = 0;
              }
              else if ((beat_time + rr_duration) >= FFT_STARTPOS)
                rejected_count++;
            }
            /* defense against unstable cardiogram */
            if (rejected_count >= 10) return 0;

            float[] resampled = new float[FFT_LEN];
            float[] input = new float[1024];
            float[] inbuf = new float[1024];

            // spline ignores the two slope arguments and always builds a natural spline. The x_raw
            // values must increase strictly, or its divisions fail.
            spline(x_raw, y_raw, rr_count, 0, 0, ref y2);
            int len=0;
            i3=0;
            pos=(float)FFT_STARTPOS;
            // Samples the spline every 1/4.66 s from 8 s. Points past the last beat use the end
            // interval's cubic, which extrapolates.
            while(i3 < FFT_LEN) 
            {
              splint(x_raw, y_raw, y2, rr_count, pos, ref rr_duration);
              // resampled keeps the spline value before the window factor below is applied.
              resampled[len] = rr_duration;
              /* Hann window */
              rr_duration *= (float)(Math.Cos(-3.14159265 + i3*2.0*3.14159265/FFT_LEN) + 1.0) / 2f;
              len++; 
              input[i3*2] = rr_duration;
              input[i3*2+1] = 0;
              i3++;   
              pos += 0.21459228f; /* 1/FFT_RATE sec */
            }
            len -= 2048;
            cdata.y_trendless = resampled;
            // Replaces the first 512 entries of input with the product of matrix_512 and
            // resampled. input and resampled are separate arrays, which mmulf requires.
            mmulf(new matrix().matrix_512, resampled, ref input, FFT_LEN);
            /* calculate rms rr val */
            cdata.rr_sdtrendless = 0;
            for (i3 = 0; i3 < FFT_LEN; i3++)
                cdata.rr_sdtrendless += input[i3]*input[i3];
            // rr_sdtrendless is the root mean square of the product, divided by 511.
            cdata.rr_sdtrendless = Math.Sqrt(cdata.rr_sdtrendless/(FFT_LEN-1));

            /* window the data */
            for (i3 = 0; i3 < FFT_LEN; i3++) 
            {
              // Hann window (cos(−π + 2πi/N) + 1)/2. It is 0 at i = 0, 0.5 at i = 128 and 1 at i =
              // 256. The data is laid out as interleaved real/imaginary pairs for four1.
              inbuf[i3*2] = input[i3] * (float)(Math.Cos(-3.14159265 + i3*2.0*3.14159265/FFT_LEN) + 1.0) / 2f;
              inbuf[i3*2+1] = 0;
            }

            /* calculate autospectrum */
            four1(ref inbuf, FFT_LEN, -1);
            float[] output = inbuf;
            for (i3 = 0; i3 < FFT_LEN; i3++)
            {
              // Bin i3 is i3 * 0.0091 Hz. LF takes bins 5 to 16, HF bins 17 to 43 and VHF bins 44
              // to 54. No bin falls exactly on a shared band edge, so no bin is counted twice.
              frq = i3*FFT_RATE/FFT_LEN;
              // Writing power into output[i3] in place is valid: for i3 ≥ 1 that slot was already
              // read as part of an earlier bin, and later bins read only indices 2*i3 + 2 and up.
              output[i3] = (output[2*i3]*output[2*i3] + output[2*i3+1]*output[2*i3+1])/FFT_LEN/2f;
              if ((frq > 0.05)&&(frq < 0.5)&&(output[i3] > cdata.max_fft_out)) 
                cdata.max_fft_out = output[i3];
              if ((frq >= LF_LOW)&&(frq <= LF_HIGH)){//LF
                // Multiplying by the bin width FFT_RATE/FFT_LEN turns bin power into band power in s².
                cdata.lf += output[i3] * FFT_RATE/FFT_LEN;
              }
              if ((frq >= HF_LOW)&&(frq <= HF_HIGH)){//HF 
                cdata.hf += output[i3] * FFT_RATE/FFT_LEN;
              }
              if ((frq >= VHF_LOW)&&(frq <= VHF_HIGH)){//VHF
                cdata.vhf += output[i3] * FFT_RATE/FFT_LEN;
              }
            }
            cdata.fft_out = output;
            // LF is normalized by the squared heart period.
            cdata.m_lf = cdata.lf/cdata.heart_period/cdata.heart_period*193340.4940923738;
            // HF is expressed as a percent of 0.00048 s². For example, hf = 0.00024 gives 50.
            cdata.m_hf = cdata.hf/0.00048*100;
            return len;
        }

        void calc_spectrum(CLUEDATA raw, ref t_calc_data outd)
        {
          // Walks the RR series adding intervals in ms. It returns at once for fewer than 10
          // intervals, and stops once the running total passes 122 s.
          int[] rr = raw._rrdata[0]._data;
          long rr_len;
          float rr_per_sec=1000;
          rr_len = raw._rrdata[0]._data.Length;
          if (rr_len < 10) return;
          long i = 0;
          long k = 0;
          while(i<rr_len)
          {
            /* defense against unstable cardiogram */
            if(k > 122 * rr_per_sec)
            {
              rr_len = i + 1;
              return;
            }
            k += rr[i++];
          }
        }

        void SWAP (ref float a, ref float b) { float tmp; tmp = a; a = b; b = tmp; }

        /// <summary>
        /// In-place radix-2 complex FFT of nn points, stored as (re, im) pairs in data. The 1-based
        /// index arithmetic is shifted by −1 on every access. nn must be a power of two, isign sets
        /// the exponent's sign, and no scaling is applied. The first loop puts the pairs in
        /// bit-reversed order, with j holding the reversed index.
        /// </summary>
        void four1(ref float[] data, long nn, int isign)
        {
          long n, m, mmax, istep, i, j;
          float wtemp, wr, wpi, wpr, wi, theta;
          float tempr, tempi;
          n = nn << 1;
          j=1;
          for(i=1; i<n; i += 2) 
          {
            if(j > i) 
            {
             SWAP(ref data[j-1], ref data[i-1]);
             SWAP(ref data[j], ref data[i]);
            }
            m = n >> 1;
            while(m>=2 && j>m) 
            {
              j -= m;
              m >>= 1;
            }
            j += m;
          } 
          // Butterfly stages double mmax from 2 up to n. Each stage advances the twiddle factor by
          // recurrence: wpr = −2 sin²(θ/2) and wpi = sin θ, so sine is computed only twice per
          // stage.
          mmax = 2;     //first loop, performed once
          while(n > mmax) 
          {
            istep= mmax << 1;
            theta=(float)(isign * (6.28318530717959/ mmax));
            wtemp=(float)Math.Sin(0.5 * theta);
            wpr = -2.0F * wtemp * wtemp;
            wpi = (float)Math.Sin(theta);
            wr = 1.0F;
            wi = 0.0F;

            for(m=1; m<mmax; m+=2) 
            {
              try
              {
                for  (i= m; i<=n; i += istep)
                {
                  j=i+mmax;
                  tempr = wr*data[j-1] - wi*data[j];
                  tempi = wr*data[j] + wi*data[j-1];
                  data[j-1] = data[i-1] - tempr;
                  data[j] = data[i] - tempi;
                  data[i-1] = data[i-1] + tempr;
                  data[i] = data[i] + tempi;
                }
              }
              catch(Exception) { }

              wtemp = wr;
              wr += wr*wpr - wi*wpi;
              wi += wi*wpr + wtemp*wpi;
            }
            mmax=istep;
          }
        }

        /// <summary>
        /// Complex FFT of 2^m points with real parts in x and imaginary parts in y, 0-based. It
        /// performs bit reversal, then butterflies. The twiddle factors come from half-angle
        /// recurrences instead of per-point sine calls. No scaling is applied.
        /// </summary>
        void FFT1D(int dir, int m, ref double[] x, ref double[] y)
        {
           long i,j,k,i1,i2,l,l1,l2;
           long n;
           double c1,c2,tx,ty,t1,t2,u1,u2,z;

           /* Calculate the number of points */
           n = 1;
           for (i=0;i<m;i++) 
              n *= 2;
           /* Do the bit reversal */
           i2 = n >> 1;
           j = 0;
           for (i=0;i<n-1;i++) 
           {
              if (i < j) 
              {
                 tx = x[i];
                 ty = y[i];
                 x[i] = x[j];
                 y[i] = y[j];
                 x[j] = tx;
                 y[j] = ty;
              }
              k = i2;
              while (k <= j) 
              {
                 j -= k;
                 k >>= 1;
              }
              j += k;
           }
           /* Compute the FFT */
           c1 = -1.0; 
           c2 = 0.0;
           l2 = 1;
           for (l=0;l<m;l++) 
           {
              l1 = l2;
              l2 <<= 1;
              u1 = 1.0; 
              u2 = 0.0;
              for (j=0;j<l1;j++) 
              {
                 for (i=j;i<n;i+=l2) 
                 {
                    i1 = i + l1;
                    t1 = u1 * x[i1] - u2 * y[i1];
                    t2 = u1 * y[i1] + u2 * x[i1];
                    x[i1] = x[i] - t1; 
                    y[i1] = y[i] - t2;
                    x[i] += t1;
                    y[i] += t2;
                 }
                 z =  u1 * c1 - u2 * c2;
                 u2 = u1 * c2 + u2 * c1;
                 u1 = z;
              }
              c2 = Math.Sqrt((1.0 - c1) / 2.0);
              if (dir == 1) 
                 c2 = -c2;
              c1 = Math.Sqrt((1.0 + c1) / 2.0);
           }
        }

        /* Matrix multiply of a matrix times a vector */
        void mmulf(float[] m1, float[] m2, ref float[] mout, int npts) 
        {   
          // m1 is an npts x npts row-major matrix. Each mout[i] is zeroed and then summed while m2
          // is still being read, so mout must not be the same array as m2. For 512 points this is
          // 262144 multiply-adds.
          int i, j;

          for (i=0; i<npts; i++) 
          {
            mout[i] = 0;
            for (j=0; j<npts; j++) 
            {
              mout[i] += m1[npts*i+j] * m2[j];
            }
          }
        }

        /// <summary>
        /// Computes the second derivatives y2 of a natural cubic spline through the n points by one
        /// forward pass of a tridiagonal decomposition and a back substitution. yp1 and ypn are not
        /// read. The end values stay 0 because y2[0], qn and un start at 0. Needs n ≥ 2 and
        /// strictly increasing x.
        /// </summary>
        void spline(float[] x, float[] y, int n, float yp1, float ypn, ref float[] y2)
        {
          int i,k;
          float p, qn, sig, un;

          float[] u=new float[n-1];
          qn = un = 0.0f;
          y2[0] = u[0] = 0.0f;
          for (i=1;i<n-1;i++) 
          {
            sig = (x[i]-x[i-1])/(x[i+1]-x[i-1]);
            p = sig * y2[i-1] + 2.0f;
            y2[i] = (sig - 1.0f) / p;
            u[i] = (y[i+1]-y[i]) / (x[i+1]-x[i]) - (y[i]-y[i-1]) / (x[i]-x[i-1]);
            u[i] = (6.0f * u[i] / (x[i+1]-x[i-1]) - sig * u[i-1]) / p;
          }
          y2[n-1] = (un - qn * u[n-2]) / (qn * y2[n-2] + 1.0f);
          for (k=n-2;k>=0;k--) 
          {
            y2[k] = y2[k] * y2[k+1] + u[k];
          }
        }

        // Calculates the spline 
        void splint(float[] xa, float[] ya, float[] y2a, int n, float x, ref float y)
        {
          // Finds the bracketing interval by bisection, then evaluates the cubic from both end
          // values and their second derivatives. For example, x at the midpoint of beats 0.8 s
          // apart gives a = b = 0.5: the average of the two values plus −0.375 * (y2lo + y2hi) *
          // 0.64 / 6. Values of x outside xa fall into the first or last interval and are
          // extrapolated.
          int k,khi,klo;
          float h,b,a;

          klo=0; khi=n-1;
          while (khi-klo > 1) 
          {
            k=(khi+klo) >> 1;
            if (xa[k] > x) khi=k;
            else klo=k;
          }
          h=xa[khi]-xa[klo];
          a=(xa[khi]-x)/h; 
          b=(x-xa[klo])/h;
          y=a*ya[klo]+b*ya[khi]+((a*a*a-a)*y2a[klo]+(b*b*b-b)*y2a[khi])*(h*h)/6.0f;
        }

        // Linear interpolation
        void lint(double[] xa, double[] ya, int na, double x0, double dx, ref double[] y, int n)
        {
          // Produces n values starting at x0 with step dx. j moves forward while x is past xa[j],
          // and slope is taken from the segment ending at j. Before xa[0] the slope stays 0, so
          // the output equals ya[0]. Past the last point the final slope extrapolates.
          double x, slope=0;
          int j, k;
          x = x0;
          j = 0;
          for (k=0; k<n; k++)
          {
            while ((x> xa[j])&&(j<na-1)) 
            { 
              j++;
              slope = (ya[j]-ya[j-1])/(xa[j]-xa[j-1]);
            }
            y[k] = ya[j]+slope*(x-xa[j]);
            x += dx;
          }
        }

        /// <summary>
        /// Least-squares intercept and slope of y against x over len points, using the same sums as
        /// detrend_linear. len must be at least 2 with x values that differ, or the denominator is
        /// 0.
        /// </summary>
        void linearab(double[] x, double[] y, ref double[] y_trendless, int len, ref double alpha, ref double beta)
        {
          double  Xx = 0, Xy = 0;
          double  XxXx = 0, XxXy = 0;
          int i;

          for (i=0; i<len; i++) 
          {
            Xx += x[i]; 
            Xy += y[i];
            XxXx += x[i]*x[i];
            XxXy += x[i]*y[i];
          }
          beta = (len*XxXy-Xx*Xy)/(len*XxXx-Xx*Xx);
          alpha = (Xy-beta*Xx)/len;
        }

        /// <summary>
        /// Fits the least-squares line, then stores each residual in y_trendless. For example, x =
        /// 0, 1, 2 and y = 1, 3, 5 give beta 2 and alpha 1, so every residual is 0.
        /// </summary>
        void detrend_linear(double[] x, double[] y, ref double[] y_trendless, int len)
        {
          int i;

          double  Xx = 0, Xy = 0;
          double  XxXx = 0, XxXy = 0;
          double alpha, beta;

          /* calculate sums */
          for (i=0; i<len; i++) 
          {
            Xx += x[i]; 
            Xy += y[i];
            XxXx += x[i]*x[i];
            XxXy += x[i]*y[i];
          }
          beta = (len*XxXy-Xx*Xy)/(len*XxXx-Xx*Xx);
          alpha = (Xy-beta*Xx)/len;
          for (i=0; i<len; i++)
          {
            y_trendless[i] = y[i] - (alpha+beta*x[i]);	
          }
        }

        /// <summary>
        /// rr_flags 0 means kept. Each pass marks the kept interval farthest beyond 40% of the mean
        /// as 1 (long) or 2 (short), removes it from sum and recomputes the mean. The mean returned
        /// is from the last pass, which found no outlier. For example, 800, 810, 2000 and 790 flag
        /// 2000 as long and return 800.
        /// </summary>
        float get_mean_rr(ref int[] rr, ref int[] rr_flags, long rr_len)
        {
          long i, delta, n;
          double sum, mean;
          int err;
          double max_delta;
          float tst;

          sum=0;
          for (i=0; i<(int)rr_len; i++)  
          {
            sum += rr[i];
            rr_flags[i] = 0;
          }
          n = rr_len;
          do
          {
            /* mean */
            mean = sum/n;
            delta = -1;
            max_delta = 0;
            err = 0;
            for(i=0;i<(int)rr_len;i++)
            {
              tst = (float)Math.Abs(rr[i]-mean);
              if ((rr_flags[i]==0)&&(tst> 0.4*mean)&&(tst>max_delta))
              {
                delta = i;
                max_delta = tst;
                err = (rr[i]-mean)>0 ? 1:2 /*1 - long, 2 - short, 3 - extrasystole */;
              }
            }
            switch(err)
            {
              case 1:
              case 2:
                rr_flags[delta] = err; sum -= rr[delta]; n--;
                break;
              case 3:
                if (rr_flags[delta]==0)
                { rr_flags[delta] = err; sum -= rr[delta]; n--; }
                if (rr_flags[delta+1]==0)
                { rr_flags[delta+1] = err; sum -= rr[delta+1]; n--; }
                break;
            }
          } while(err!= 0);
          return (float)mean;
        }

    }
}
