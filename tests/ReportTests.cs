/*
 * Builds a two-minute recording and renders it through make_pdf, using the PDF_temp.bin template
 * beside the test binaries. The output is then checked as a PDF: page count, cross-reference
 * offsets, and the summary stream's values and length.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace ClueSync.Tests
{
    public class ReportTests
    {
        [Fact]
        public void Two_minutes_at_800_ms_give_a_four_page_report_at_75_per_minute()
        {
            // There are 151 entries: the first-peak time of 300 ms plus 150 intervals of 800 ms.
            // 60000/800 gives 75.0 per minute, and 24000 samples at 5 ms cover 120 s.
            int[] rr = Enumerable.Repeat(800, 151).ToArray();
            rr[0] = 300;
            CLUEDATA dat = Recording.Make(rr, Recording.Beats(rr, 24000, 500));
            string template = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PDF_temp.bin");
            string report = Path.GetTempFileName();
            try
            {
                using (FileStream inp = new FileStream(template, FileMode.Open, FileAccess.Read))
                using (FileStream outp = new FileStream(report, FileMode.Create))
                {
                    new PDF_Template().make_pdf(inp, outp, dat, dat._header.device_type);
                }
                // ISO-8859-1 maps each byte to one char, so string indices equal the byte offsets
                // in the xref table.
                string pdf = Encoding.GetEncoding("ISO-8859-1").GetString(File.ReadAllBytes(report));

                Assert.StartsWith("%PDF-1.4", pdf);
                Assert.Equal(4, Regex.Matches(pdf, @"/Type /Page\b").Count);
                int xref = int.Parse(Regex.Match(pdf, @"startxref\n(\d+)").Groups[1].Value);
                Assert.Equal("xref", pdf.Substring(xref, 4));
                // Only in-use entries match, and each offset must land on "n 0 obj" for objects 1
                // to 15 in order.
                MatchCollection entries = Regex.Matches(pdf.Substring(xref), @"(\d{10}) 00000 n \n");
                Assert.Equal(15, entries.Count);
                for (int n = 1; n <= entries.Count; n++)
                {
                    string obj = n + " 0 obj\n";
                    Assert.Equal(obj, pdf.Substring(int.Parse(entries[n - 1].Groups[1].Value), obj.Length));
                }
                Match summary = Regex.Match(pdf, @"8 0 obj\n<</Length 9 0 R\n>>\nstream\n(.*?)\nendstream", RegexOptions.Singleline);
                Assert.Contains("(75.0 1/min)'", summary.Groups[1].Value);
                Assert.Contains("(800 ms)'", summary.Groups[1].Value);
                // Object 9 holds the stream's indirect length, which must equal the stream text's
                // length.
                Assert.Matches(@"9 0 obj\n" + summary.Groups[1].Value.Length + @"\nendobj", pdf);
            }
            finally
            {
                File.Delete(report);
            }
        }
    }
}
