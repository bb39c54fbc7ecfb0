/*
 * Splits a raw recording buffer into a decoded header and two arrays of typed data records. The
 * byte-array constructor parses the leading bytes with CLUE_HEADER, counts 16-bit delta RPOS100
 * records and 8-bit delta ECG records, sizes both arrays, and fills each one by pairing
 * adress_of_DataHeader, which finds a record's start, with end_of_DataHeader, which finds the
 * offset just past it. Records are read from offset 0x40 on, each laid out as a format byte, the
 * high byte of the DATA value, a four-byte length and that many payload bytes. The helpers keep no
 * shared state and report failure by returning 0.
 */
using System;
using System.Runtime.Serialization.Formatters.Binary;

namespace ClueSync
{
    [Serializable()]
    class CLUEDATA
    {
        public CLUE_HEADER _header;
        public RR_DATA[] _rrdata;
        public string _server;
        public bool _del;
        public bool _trans_ok;
        public bool _signal_ok;
        public ECG_DATA[] _ecgdata;
        public byte[] _rawdata;
        private int _crc;

        /// <summary>
        /// Leaves every field at its default, so the header and both record arrays stay null.
        /// </summary>
        public CLUEDATA()
        { 
        
        }


        public CLUEDATA(byte[] rawdata){
            
            this._rawdata = rawdata;

            this._header = new CLUE_HEADER(rawdata);

            // The counts fix the array lengths, and each fill loop below runs exactly that many
            // start/end searches.
            int ecgheadercount = count_DataHeader(rawdata, FORMAT.DELTA_8BIT, DATA.ECG);
            int rrheadercount = count_DataHeader(rawdata, FORMAT.DELTA_16BIT, DATA.RPOS100);
            this._rrdata = new RR_DATA[rrheadercount];
            this._ecgdata = new ECG_DATA[ecgheadercount];

            int startposition = 0;
            int end = 0x40;
            for(int i = 0; i < _rrdata.Length; i++){

                // Each search starts where the previous record ends; for the first record that is
                // where the file header ends.
                startposition = adress_of_DataHeader(rawdata, FORMAT.DELTA_16BIT, DATA.RPOS100, end);
                end = end_of_DataHeader(rawdata, FORMAT.DELTA_16BIT, DATA.RPOS100, startposition);

                // The helpers return 0 on failure, so a start of 0, or an end of 0 after a nonzero
                // start, lands here.
                if (startposition == 0 || end < startposition)
                {
                    throw new ArgumentException("Invalid record length.", "rawdata");
                }

                // The slice keeps the record's six-byte prefix (format byte, type byte, four-byte
                // length) ahead of its payload.
                byte[] data_ = new byte[end - startposition];

                Array.Copy(rawdata, startposition, data_, 0, data_.Length);
                _rrdata[i] = new RR_DATA(data_);
            }

            // Reset so the ECG search walks the record chain from 0x40 again, independently of
            // where the RR records ended.
            end = 0x40;
            for(int i = 0; i < _ecgdata.Length; i++){

                startposition = adress_of_DataHeader(rawdata, FORMAT.DELTA_8BIT, DATA.ECG, end);
                end = end_of_DataHeader(rawdata, FORMAT.DELTA_8BIT, DATA.ECG, startposition);

                if (startposition == 0 || end < startposition)
                {
                    throw new ArgumentException("Invalid record length.", "rawdata");
                }

                byte[] data_ = new byte[end - startposition];

                Array.Copy(rawdata, startposition, data_, 0, data_.Length);
                _ecgdata[i] = new ECG_DATA(data_);
            }
        }


        /// <summary>
        /// Walks the record chain from 0x40, counting records whose format byte and type byte both
        /// match and skipping the rest by their length fields; as soon as a length is negative or
        /// runs past the buffer it returns the count reached so far.
        /// </summary>
        private int count_DataHeader(byte[] data, FORMAT form, DATA datatype){

            int count = 0;
            int len = 0;
            int kk = 0x40;

            while(kk < data.Length)
            {

                if(data[kk] == (byte)form && data[kk + 1] == (byte)((int)datatype >> 8)){
                    kk += 2;
                    len = BitConverter.ToInt32(data, kk);
                    if (len < 0 || len > data.Length - kk - 4)
                    {
                        return count;
                    }
                    // kk already sits after the two marker bytes, so the 4 length bytes plus the
                    // payload land on the next record: at 0x42 with a length of 10 this gives
                    // 0x50.
                    kk += len + 4;
                    count++;
                }
                else
                {
                    kk += 2;
                    if (data.Length > kk) 
                    {
                        len = BitConverter.ToInt32(data, kk);
                    }
                    else
                    { 
                        return count;
                    }


                    if (len >= 0 && len <= data.Length - kk)
                    {
                        kk += len + 4;
                    }
                    else
                    {
                        return count;
                    }
                }
            }

            return count;
        }

        /// <summary>
        /// Returns the offset of the first matching record at or after start_index, or 0 when the
        /// buffer ends or a length is out of range; 0 is never a real answer because the
        /// constructor starts every search at 0x40 or later.
        /// </summary>
        private int adress_of_DataHeader(byte[] data, FORMAT form, DATA datatype, int start_index)
        {
            int len = 0;
            int kk = start_index;

            while (kk < data.Length)
            {

                if (data[kk] == (byte)form && data[kk + 1] == (byte)((int)datatype >> 8))
                {
                    return kk;
                }
                else
                {
                    kk += 2;
                    len = BitConverter.ToInt32(data, kk);
                    if (len < 0 || len > data.Length - kk)
                    {
                        return 0;
                    }

                    kk += len + 4;
                }
            }
            return 0;
        }

        /// <summary>
        /// Returns the offset just past the first matching record from start_index on, which is
        /// that record's start plus 6 plus its length and also where the next record begins;
        /// returns 0 on a bad length or when the buffer ends.
        /// </summary>
        private int end_of_DataHeader(byte[] data, FORMAT form, DATA datatype, int start_index)
        {
            int len = 0;
            int kk = start_index;

            while (kk < data.Length)
            {

                if (data[kk] == (byte)form)
                {
                    kk++;
                    if (data[kk] == (byte)((int)datatype >> 8))
                    {
                        kk++;
                        len = BitConverter.ToInt32(data, kk);
                        if (len < 0 || len > data.Length - kk - 4)
                        {
                            return 0;
                        }

                        kk += len + 4;
                        return kk;
                    }
                }
                else
                {
                    kk += 2;
                    len = BitConverter.ToInt32(data, kk);
                    if (len < 0 || len > data.Length - kk)
                    {
                        return 0;
                    }

                    kk += len + 4;
                }
            }
            return 0;
        }
    }
}
