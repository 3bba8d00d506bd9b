/*
 * Describes one proximity-card layout: a fixed leading byte pattern followed by a facility code
 * and a card number. TryParse checks the atr array against that pattern and, on a match, renders
 * the two fields as hex text separated by spaces. ToString returns the name, so a format displays
 * by name.
 */
using System;
using System.Text;

namespace Workbench.Core.Encoding
{
    internal struct ProxFormat
    {
        public string Name;
        public byte[] Leading;
        public int FacilityCodeLength;
        public int CardNumberLength;

        public ProxFormat(string name, byte[] leading, byte facilityCodeLength, byte cardNumberLength)
        {
            // Lengths are counted in bytes, so a 5-byte facility code or a 9-byte card number
            // throws.
            if (facilityCodeLength > 4 || cardNumberLength > 8)
                throw new ArgumentException("The facility code and card number can be no longer than 4 and 8 bytes, respectively.");

            Name = name;
            Leading = leading;
            FacilityCodeLength = facilityCodeLength;
            CardNumberLength = cardNumberLength;
        }
        
        /// <summary>
        /// For example, 2 leading bytes plus a 2-byte facility code and a 4-byte card number gives
        /// 8.
        /// </summary>
        public int TotalLength { get { return Leading.Length + FacilityCodeLength + CardNumberLength; } }

        public bool TryParse(byte[] atr, out string facilityCode, out string cardNumber)
        {
            facilityCode = cardNumber = string.Empty;
            // atr must hold at least TotalLength bytes or indexing throws. On a mismatch, both
            // outputs stay empty.
            for (int i = 0; i < Leading.Length; i++)
                if (atr[i] != Leading[i])
                    return false;

            facilityCode = ConvertToHexString(atr, Leading.Length, FacilityCodeLength);
            cardNumber = ConvertToHexString(atr, Leading.Length + FacilityCodeLength, CardNumberLength);
            return true;
        }

        private string ConvertToHexString(byte[] array, int startIndex, int length)
        {
            string result = string.Empty;
            for (int i = startIndex; i < startIndex + length; i++)
                result += string.Format("{0:X2} ", array[i]);

            // Drops the trailing space, so bytes 01 and AB become "01 AB". A zero length yields an
            // empty string.
            if (result.Length > 0)
                result = result.Substring(0, result.Length - 1);

            return result;
        }

        public override string ToString()
        {
            return this.Name;
        }
    }
}
