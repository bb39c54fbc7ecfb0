using System;

namespace ClueSync
{
    /// <summary>
    /// An ECG record (FORMAT.DELTA_8BIT, DATA.ECG): each payload byte is a signed difference from
    /// the previous sample, one sample per 5 ms. _data holds the running sum, starting from 0.
    /// </summary>
    [Serializable()]
    class ECG_DATA
    {
        public int[] _data;

        /// <summary>
        /// Takes one record as CLUEDATA cuts it: format byte, type byte, four-byte length, payload.
        /// </summary>
        public ECG_DATA(byte[] record)
        {
            int len = BitConverter.ToInt32(record, 2);
            this._data = new int[len];
            int sample = 0;
            for (int i = 0; i < len; i++)
            {
                sample += (sbyte)record[6 + i];
                _data[i] = sample;
            }
        }
    }
}
