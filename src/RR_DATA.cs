using System;

namespace ClueSync
{
    /// <summary>
    /// An RR record (FORMAT.DELTA_16BIT, DATA.RPOS100): unsigned 16-bit little-endian distances in
    /// ms between successive R peaks. _data[0] is the time of the first R peak from the start of
    /// the ECG, every later entry one RR interval.
    /// </summary>
    [Serializable()]
    class RR_DATA
    {
        public int[] _data;

        /// <summary>
        /// Takes one record as CLUEDATA cuts it: format byte, type byte, four-byte length, payload.
        /// </summary>
        public RR_DATA(byte[] record)
        {
            int len = BitConverter.ToInt32(record, 2);
            this._data = new int[len / 2];
            for (int i = 0; i < _data.Length; i++)
            {
                _data[i] = BitConverter.ToUInt16(record, 6 + 2 * i);
            }
        }
    }
}
