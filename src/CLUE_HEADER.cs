/*
 * Decodes the fixed leading fields of a recording buffer into public fields, reading them in
 * sequence with the running offset ii. The 32-bit fields are read unsigned and widened to long, so
 * values above int range stay positive. The stored device ID gets one extra decimal digit from
 * check_digit, and the firmware version is built from the first two bytes.
 */
using System;
using System.Text;
using System.Runtime.Serialization.Formatters.Binary;


namespace ClueSync
{
    [Serializable()]
    class CLUE_HEADER
    {
        public long length 
        {
            get 
            { 
                return data_len; 
            } 
        }

        public string template = "";
        public long DeviceID = -1;
        public int major;
        public int minor;
        public long record_time;
        public long sent_time;
        public int ecg_seq;
        public long data_len;
        public int ch;
        public int dummy;
        public int ecg_cnt;
        public int clr_cnt;
        public long DeviceID_checked;
        public Version Firmware_Version;
        public DeviceType device_type;

        public long rr_offset;

        public CLUE_HEADER()
        {
        
        }


        /// <summary>
        /// Reads the first 40 bytes, ending with rr_offset at bytes 36 to 39; a shorter array makes
        /// one of the reads throw.
        /// </summary>
        public CLUE_HEADER(byte[] raw_data){

            int zahlenoffset = 0;
            int ii = 0;
            major = raw_data[zahlenoffset];
            ii++;
            minor = raw_data[zahlenoffset+ii];
            Firmware_Version = new Version(major, minor);
            ii++;
            record_time = System.BitConverter.ToUInt32(raw_data, zahlenoffset + ii);
            ii += 4;
            sent_time = System.BitConverter.ToUInt32(raw_data, zahlenoffset + ii);
            ii += 4;

            DeviceID = System.BitConverter.ToUInt32(raw_data, zahlenoffset + ii);
            ii+=4;
            // Appends the check digit as a new last digit: for an ID of 123 the sum is 3·1 + 2·3 +
            // 1·7 = 16, so DeviceID becomes 1236.
            DeviceID = DeviceID*10+check_digit(DeviceID);
            // The cast keeps values outside the four defined device types as unnamed enum values.
            device_type = (DeviceType)System.BitConverter.ToUInt16(raw_data, zahlenoffset + ii);
            ii += 2;
            
            ecg_seq = System.BitConverter.ToUInt16(raw_data, zahlenoffset + ii);
            ii += 2;
            data_len = System.BitConverter.ToUInt32(raw_data, zahlenoffset + ii);
            ii += 4;
            ch = raw_data[zahlenoffset + ii];
            ii++;
            dummy = raw_data[zahlenoffset + ii];
            ii++;
            ecg_cnt = System.BitConverter.ToUInt16(raw_data, zahlenoffset + ii);
            ii += 2;
            clr_cnt = System.BitConverter.ToUInt16(raw_data, zahlenoffset + ii);
            ii += 2;


            template = System.Text.Encoding.ASCII.GetString(raw_data, zahlenoffset + ii, 7);
            // Only 7 characters are decoded, but 8 bytes are skipped.
            ii += 8;
            
            
            rr_offset = System.BitConverter.ToUInt32(raw_data, zahlenoffset + ii);
            ii += 4;
        }


        private byte[] _RAWdata;

        /// <summary>
        /// Weights digits from the least significant upward by 1, 3, 7, 1, 3, 7 and returns the
        /// weighted sum modulo 10.
        /// </summary>
        private long check_digit(long device_id)
        {
            long[] quotients = {1,3,7};
            long quotient_counter = 0;
            long sum = 0;

            while (device_id != 0)
            {
                sum += (device_id%10)*quotients[quotient_counter];
                device_id = device_id / 10;
                quotient_counter = quotient_counter == 2 ? 0 : quotient_counter + 1;
            } 
            return sum % 10;
        }
    }
}
