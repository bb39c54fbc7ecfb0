namespace ClueSync
{
    /// <summary>
    /// The high byte of each value is the second tag byte of a record.
    /// </summary>
    enum DATA : int
    {
        ECG = 0x100,
        RPOS125 = 0x200,
        RPOS100 = 0x300,
        CALC = 0x400 
    }

    enum DATACHANNEL : int
    {
        FIXED = 0x01,
        CABLE = 0x02
    }

    enum DATA_TYPE : int             // enum for differentiating between the records we can handle
    {
        /// <summary>
        /// Combined codes: ECG_8BIT is 0x101, RPOS125_16BIT 0x202, RPOS100_16BIT 0x302.
        /// </summary>
        ECG_8BIT = (int)DATA.ECG | (int)FORMAT.DELTA_8BIT,
        RPOS125_16BIT = (int)DATA.RPOS125 | (int)FORMAT.DELTA_16BIT,
        RPOS100_16BIT = (int)DATA.RPOS100 | (int)FORMAT.DELTA_16BIT
    }

    /// <summary>
    /// Numbered from 0 in declared order to match the header's type field; reordering changes
    /// decoding.
    /// </summary>
    enum DeviceType : int
    {
        clueMedical,
        clue,
        clue24,
        clueLife
    }

    /// <summary>
    /// Each value is the first tag byte of a record.
    /// </summary>
    enum FORMAT : int          // enumeratation for the formats of the different records we can handle
    {
        DELTA_8BIT = 0x01,
        DELTA_16BIT = 0x02,
        ABS_16BIT = 0x03,
        FLOAT = 0x4
    }

    class matrix
    {

        public float[] matrix_512;

        /// <summary>
        /// Fills matrix_512, by rows, with M = I - X(X'X)^-1 X' for X = [1, i], i = 0..511, which
        /// removes the least-squares straight line from 512 values.
        /// </summary>
        public matrix()
        {
            const int npts = 512;
            double c = (npts - 1) / 2.0;
            double sxx = 0;
            for (int k = 0; k < npts; k++)
                sxx += (k - c) * (k - c);
            matrix_512 = new float[npts * npts];
            for (int i = 0; i < npts; i++)
                for (int j = 0; j < npts; j++)
                    matrix_512[npts * i + j] = (float)((i == j ? 1 : 0) - 1.0 / npts - (i - c) * (j - c) / sxx);
        }
    }
}
