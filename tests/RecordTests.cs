/*
 * Checks how a raw recording is parsed: Recording builds a 0x40-byte header followed by tagged
 * records, CLUEDATA cuts them apart, and each test compares the decoded header fields or the RR
 * and ECG arrays. The tests cover unknown kinds being skipped, records taken in order, a
 * same-format record of another type skipped whole, and a record whose length runs past the end.
 */
using System;
using Xunit;

namespace ClueSync.Tests
{
    public class RecordTests
    {
        [Fact]
        public void Header_fields_are_read_from_their_offsets()
        {
            CLUE_HEADER h = new CLUE_HEADER(Recording.Header());

            Assert.Equal(1236, h.DeviceID);
            Assert.Equal(new Version(2, 7), h.Firmware_Version);
            Assert.Equal(86400, h.record_time);
            Assert.Equal(90000, h.sent_time);
            Assert.Equal(DeviceType.clue24, h.device_type);
            Assert.Equal(5, h.ecg_seq);
            Assert.Equal(1000, h.length);
            Assert.Equal(1, h.ch);
            Assert.Equal(12, h.ecg_cnt);
            Assert.Equal(15, h.clr_cnt);
            // The header holds the eight bytes TMPL_01X at offset 28, but only the first seven
            // characters are expected back.
            Assert.Equal("TMPL_01", h.template);
            Assert.Equal(300, h.rr_offset);
        }

        [Fact]
        public void Records_are_cut_and_decoded_and_other_kinds_skipped()
        {
            // 65535 must come back unchanged, so RR entries are read unsigned; the FLOAT record in
            // between is a kind neither list takes.
            byte[] raw = Recording.Concat(Recording.Header(),
                Recording.Record(FORMAT.DELTA_16BIT, DATA.RPOS100, Recording.RrPayload(new[] { 250, 800, 65535 })),
                Recording.Record(FORMAT.FLOAT, DATA.CALC, new byte[] { 1, 1, 2, 3, 1 }),
                Recording.Record(FORMAT.DELTA_8BIT, DATA.ECG, new byte[] { 10, 0xF6, 0x80, 127 }));

            CLUEDATA dat = new CLUEDATA(raw);

            Assert.Single(dat._rrdata);
            Assert.Equal(new[] { 250, 800, 65535 }, dat._rrdata[0]._data);
            Assert.Single(dat._ecgdata);
            // Bytes 10, 0xF6, 0x80, 127 are the deltas 10, -10, -128, +127, so the running sums
            // are 10, 0, -128, -1.
            Assert.Equal(new[] { 10, 0, -128, -1 }, dat._ecgdata[0]._data);
            Assert.Equal(DeviceType.clue24, dat._header.device_type);
        }

        [Fact]
        public void Each_search_starts_where_the_previous_record_ends()
        {
            byte[] raw = Recording.Concat(Recording.Header(),
                Recording.Record(FORMAT.DELTA_16BIT, DATA.RPOS100, Recording.RrPayload(new[] { 300, 800, 810 })),
                Recording.Record(FORMAT.DELTA_8BIT, DATA.ECG, new byte[] { 1, 2, 3, 4 }),
                Recording.Record(FORMAT.DELTA_16BIT, DATA.RPOS100, Recording.RrPayload(new[] { 250, 790 })),
                Recording.Record(FORMAT.DELTA_8BIT, DATA.ECG, new byte[] { 5, 0xFF, 0xFF }));

            CLUEDATA dat = new CLUEDATA(raw);

            Assert.Equal(new[] { 300, 800, 810 }, dat._rrdata[0]._data);
            Assert.Equal(new[] { 250, 790 }, dat._rrdata[1]._data);
            Assert.Equal(new[] { 1, 3, 6, 10 }, dat._ecgdata[0]._data);
            // Each ECG record restarts its sum at 0: 5, then 5-1=4, then 3, rather than continuing
            // from the first record's 10.
            Assert.Equal(new[] { 5, 4, 3 }, dat._ecgdata[1]._data);
        }

        [Fact]
        public void A_record_of_the_same_format_and_another_type_is_skipped_whole()
        {
            byte[] raw = Recording.Concat(Recording.Header(),
                Recording.Record(FORMAT.DELTA_16BIT, DATA.RPOS125, Recording.RrPayload(new[] { 1000, 2, 770, 5 })),
                Recording.Record(FORMAT.DELTA_16BIT, DATA.RPOS100, Recording.RrPayload(new[] { 300, 800 })),
                Recording.Record(FORMAT.DELTA_8BIT, DATA.ECG, new byte[] { 1, 2 }));

            // Only the RPOS100 record may come out, so no bytes inside the RPOS125 payload are
            // taken as a record of their own.
            CLUEDATA dat = new CLUEDATA(raw);

            Assert.Single(dat._rrdata);
            Assert.Equal(new[] { 300, 800 }, dat._rrdata[0]._data);
            Assert.Equal(new[] { 1, 3 }, dat._ecgdata[0]._data);
        }

        [Fact]
        public void A_record_running_past_the_end_stops_the_count()
        {
            byte[] ecg = Recording.Record(FORMAT.DELTA_8BIT, DATA.ECG, new byte[] { 1, 2, 3 });
            // The length field now claims 50 payload bytes where only 3 follow; ECG_DATA would
            // index up to record[55] of a 9-byte array.
            BitConverter.GetBytes(50).CopyTo(ecg, 2);
            byte[] raw = Recording.Concat(Recording.Header(),
                Recording.Record(FORMAT.DELTA_16BIT, DATA.RPOS100, Recording.RrPayload(new[] { 300, 800 })),
                ecg);

            CLUEDATA dat = new CLUEDATA(raw);

            Assert.Equal(new[] { 300, 800 }, dat._rrdata[0]._data);
            Assert.Empty(dat._ecgdata);
        }
    }
}
