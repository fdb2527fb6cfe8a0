using System;

namespace PAMPostProcessAssembly
{
    /// <summary>
    /// Static text helpers: a 6-bit text packing for UTF-16 strings and a hex XOR encoding.
    /// </summary>
    public class EncodeUtils
    {
        /// <summary>
        /// Output is a 4-digit hex length followed by 8 symbols per 3 input chars; e.g. "abcd"
        /// (length 4) becomes "0004" plus 16 symbols. Lengths above 32767 wrap negative in the
        /// short cast.
        /// </summary>
        static public string Encode6bit(string txt)
        {
            short msg_len = (short)txt.Length;
            string msgStr = txt;

            short rest = (short)(msgStr.Length % 3);
            // A length divisible by 3 needs no padding, so rest is set to 3 to make the pad loop
            // below run zero times.
            if (rest == 0) rest = 3;

            for (int i = 0; i < 3 - rest; i++) msgStr += " ";

            string encoded = msg_len.ToString("X").PadLeft(4, '0');
            byte[] sixBitValues = new byte[8];

            // Each group of three 16-bit chars (48 bits) is split into eight 6-bit values, high
            // bits first.
            for (int k = 0; k < msg_len; k = k + 3)
            {
                ushort c1 = msgStr[k];
                ushort c2 = msgStr[k + 1];
                ushort c3 = msgStr[k + 2];

                sixBitValues[0] = (byte)((c1 & 0xfc00) >> 10);
                sixBitValues[1] = (byte)((c1 & 0x3f0) >> 4);
                sixBitValues[2] = (byte)((c1 & 0x0f) << 2 | (c2 & 0xc000) >> 14);
                sixBitValues[3] = (byte)((c2 & 0x3f00) >> 8);
                sixBitValues[4] = (byte)((c2 & 0xfc) >> 2);
                sixBitValues[5] = (byte)((c2 & 0x03) << 4 | (c3 & 0xf000) >> 12);
                sixBitValues[6] = (byte)((c3 & 0xfc0) >> 6);
                sixBitValues[7] = (byte)(c3 & 0x3f);

                for (int bi = 0; bi < 8; bi++)
                {
                    char symbol;
                    byte sixBits = sixBitValues[bi];
                    // Values 0-61 map to digits, lowercase and uppercase letters; 62 maps to '<'
                    // and 63 to '>', as Decode6bit reads them.
                    if (sixBits < 10)
                        symbol = (char)((byte)48 + sixBits); //0-9
                    else if (sixBits < 36)
                        symbol = (char)((byte)97 + sixBits - 10); //a-z
                    else if (sixBits < 62)
                        symbol = (char)((byte)65 + sixBits - 36); //A-Z
                    else if (sixBits == 62)
                        symbol = '<';
                    else symbol = '>';
                    encoded += symbol.ToString();
                }
            }
            return encoded;
        }
        /// <summary>
        /// Expects the layout Encode6bit produces; text shorter than 4 chars or not a multiple of 8
        /// after the header throws on indexing.
        /// </summary>
        static public string Decode6bit(string txt)
        {
            ushort msg_len = Convert.ToUInt16(txt.Substring(0, 4), 16);
            int st_length = txt.Length;

            string msg = "";
            ushort[] b = new ushort[8];
            // Each 8-symbol block rebuilds three 16-bit chars by reversing the bit split in
            // Encode6bit.
            for (int k = 4; k < st_length; k = k + 8)
            {
                for (int i = 0; i < 8; i++)
                {
                    char symbol = txt[k + i];
                    ushort c;
                    if (symbol == '>') c = 63;
                    else if (symbol == '<') c = 62;
                    else if (symbol >= 'a')
                        c = (ushort)((byte)symbol - 97 + 10); //a-z
                    else if (symbol >= 'A')
                        c = (ushort)((byte)symbol - 65 + 36); //A-Z
                    else
                        c = (ushort)((byte)symbol - 48); //0-9
                    b[i] = c;
                }

                ushort m1 = (ushort)(b[0] << 10 | b[1] << 4 | (b[2] & 0x3c) >> 2);
                ushort m2 = (ushort)((b[2] & 3) << 14 | b[3] << 8 | b[4] << 2 | (b[5] & 0x30) >> 4);
                ushort m3 = (ushort)((b[5] & 0xf) << 12 | b[6] << 6 | b[7]);
                msg += ((char)m1).ToString();
                msg += ((char)m2).ToString();
                msg += ((char)m3).ToString();
            }
            // The stored length drops the padding spaces added to fill the last group of three.
            if (msg.Length > msg_len) msg = msg.Substring(0, msg_len);

            return msg;
        }
        /// <summary>
        /// Each output byte is written as two hex digits, so the result is twice the input length.
        /// An empty key throws on the modulo, and a char above 255 makes Convert.ToByte throw.
        /// </summary>
        static public string EncodeXOR(string original, string key)
        {
            string encryptedTxt = "";
            for (int i = 0; i < original.Length; i++)
            {
                byte val = Convert.ToByte(original[i]);
                int keyChar = key[i % key.Length];
                int newVal = val ^ keyChar;
                encryptedTxt += newVal.ToString("X2");
            }
            return encryptedTxt;
        }
    }
}
