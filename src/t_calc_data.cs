namespace ClueSync
{
    /// <summary>
    /// Holds one analysis pass; the derived values start at 1 rather than 0, so a division by them
    /// before any calculation gives a finite result instead of failing.
    /// </summary>
    class t_calc_data
    {
        public long offset = 0;			// Offset at beginning of array
        public long offset_rridx = 0;			// Offset at beginning of rr_flags array
        public long r_count = 0;			// Valid R-points count
        public double rr_mean = 0;			// RR-mean
        public double rr_sd = 0;			// RR-standart deviation
        public double rr_sdtrendless = 0;	// RR-standart deviation with trend filtered off
        public long rr_good = 0;			// Count of non-artefacted RR-intervals
        public double heart_period = 1;		// Heart Period calculated
        public double alpha = 1;			// Alpha angle (in degrees)
        public double beta = 1;			// Beta angle (in degrees)
        public double sdnn = 1;			// SDNN calculated
        public double m_lf = 1;			// LF power/Mean heart rate
        public double m_hf = 1;			// HF power/Mean heart rate

        /// <summary>
        /// The arrays stay null until a pass allocates them, so any reader must check for null
        /// first.
        /// </summary>
        public double[] x = null;					// Data array for FFT processing on step 1
        public double[] y = null;					// Data array for FFT processing on step 2
        public float[] y_trendless = null;				// Data array for SDNN deviation calculation
        public double[] resampled = null;					// Data array for FFT output on step 3
        public double[] fft_in = null;				// Data array for FFT input
        public float[] fft_out = null;				// Data array for FFT output
        /// <summary>
        /// Starts at 0, so any positive FFT output replaces it when scanning for the maximum.
        /// </summary>
        public double max_fft_out = 0;			// Max FFT output value
        public double lf = 0;			// LF power
        public double hf = 0;			// HF power
        public double vhf = 0;			// VHF power
        public long q_offset = 0;			// Offset at beginning of arrays for QRS detect
        public long qrs_good = 0;			// Count of located ECG-analyzer QRS
        /// <summary>
        /// This array is indexed relative to offset_rridx, which is kept apart from offset.
        /// </summary>
        public int[] rr_flags = null;				// RR-intervals non-artefacted flags
    }
}
