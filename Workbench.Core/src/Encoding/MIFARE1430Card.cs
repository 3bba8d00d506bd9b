using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;


namespace Workbench.Core.Encoding
{
    /// <summary>
    /// Issues MIFARE APDUs through a ContactEncoder. InitializeEncoder must run first.
    /// </summary>
    public class MIFARE1430Card
    {
        private const int ncP2 = 3;
        private const int ncP1 = 2;
        private const int ncDataStart = 5;

        private ContactEncoder mobjContactEncoder;

        public void InitializeEncoder(ContactEncoder objContactEncoder)
        {
            this.mobjContactEncoder = objContactEncoder;
        }

        //This method requests the UID information.
        public bool GetUID(out byte[] bytUID)
        {
            // Same UID request as the iCLASS card, sent with plain Transmit.
            byte[] bytCommandAPDU = new byte[] { 0xff, 0xCA, 0x00, 0x00, 0x00 };
            mobjContactEncoder.Transmit(bytCommandAPDU, out bytUID);
            bool bReturn = mobjContactEncoder.UpdateCommandStatus(bytUID);
            return bReturn;
        }

        //Loads authentication keys to either:
        //Reader Volatile Memory – (Temporary storage erased after power cycle)
        //Reader Non-Volatile Locations – (Storage is permanent through power cycles)
        public bool LoadKeys(bool bCardOrReaderKey, bool bPlainOrSecureTransmission,
        bool bLoadVolatileOrNonVolatile, int nReaderKey, int nKeyToLoadNumber,
        byte[] bytKeyToLoad)
        {
            //FF 82 {1} {2} Lc {3}
            //{3} - 06 byte array which should be loaded
            //{2} – card key location to authenticate
            //{1} - B7 B6 B5 B4 B3 B2 B1 B0 Description
            //0-1 (auth using PICC keys stored in receiver)
            //1 0 (auth using reader keys stored in reader)
            //0 plain transmission(60 00) key are sent as is
            //1 secure transmission
            //0 reader SFL (volatile 60 01)
            //1 reader EEPROM (non-volatile)
            //{2} Applicable for Volatile/Nonvolatile memory
            byte[] bytCommandAPDU = new byte[] { 0xff, 0x82, 0x00, 0x00, 0x00 };

            // Sized for the 5-byte header plus the key, which is 6 bytes per the format above.
            byte[] bytTxData = new byte[bytCommandAPDU.Length + bytKeyToLoad.Length];

            if (false == bCardOrReaderKey)
            // reader key  
            {
                // Bit 7 is set when bCardOrReaderKey is false.
                bytCommandAPDU[ncP1] |= (1 << 7);
            }

            if (false == bPlainOrSecureTransmission)
            // plain transmission
            {
                // Bit 6 is set when bPlainOrSecureTransmission is false.
                bytCommandAPDU[ncP1] |= (1 << 6);
            }

            if (false == bLoadVolatileOrNonVolatile)
            // non volatile
            {
                // Bit 5 is set when bLoadVolatileOrNonVolatile is false. Together with the reader
                // key in the low nibble: all three flags false and reader key 2 give P1 =
                // 0x80|0x40|0x20|0x02 = 0xE2.
                bytCommandAPDU[ncP1] |= (1 << 5);
            }
            // reader key number
            bytCommandAPDU[ncP1] |= (byte)((byte)nReaderKey & 0x0F);



            // Only the low byte of the key location is sent.
            bytCommandAPDU[ncP2] = (byte)nKeyToLoadNumber;
            // Lc is the key length, and the key bytes follow at index 5.
            bytCommandAPDU[ncDataStart - 1] = (byte)bytKeyToLoad.Length;
            // The header is copied only after P1, P2 and Lc are final.
            bytCommandAPDU.CopyTo(bytTxData, 0);
            bytKeyToLoad.CopyTo(bytTxData, bytCommandAPDU.Length);
            byte[] bytOutputBuffer;
            mobjContactEncoder.Transmit(bytTxData, out bytOutputBuffer);
            bool bReturn = mobjContactEncoder.UpdateCommandStatus(bytOutputBuffer);
            return bReturn;
        }

        //Authenticates the reader with the card/controller.
        public bool Authenticate(int nAddress, bool bUseKeyAorKeyB,
        int nKeyNumber)
        {
            // The layout is FF 88 AH AL keytype keynumber. Byte 4 holds the key type rather than a
            // length, so the initial 0x04 is always overwritten.
            byte[] bytCommandAPDU = new byte[] { 0xff, 0x88, 0x00, 0x00, 0x04, 0x00 };

            bytCommandAPDU[ncP1] = (byte)((nAddress >> 8) & 0x00FF);
            bytCommandAPDU[ncP2] = (byte)(nAddress & 0x00FF);
            // True selects key type 0x60 and false selects 0x61.
            if (bUseKeyAorKeyB)
            {
                bytCommandAPDU[ncDataStart - 1] = 0x60;
            }
            else
            {
                bytCommandAPDU[ncDataStart - 1] = 0x61;
            }

            // Only the low byte of the key number is sent.
            bytCommandAPDU[ncDataStart] = (byte)(nKeyNumber & 0x00FF);

            byte[] bytOutputBuffer;
            mobjContactEncoder.Transmit(bytCommandAPDU, out bytOutputBuffer);
            bool bReturn = mobjContactEncoder.UpdateCommandStatus(bytOutputBuffer);
            return bReturn;
        }

        //Reads the specified number of bytes from the card
        public bool ReadBinary(int nAddress,
        int nLength, out byte[] bytOutputBuffer)
        {

            byte[] bytCommandAPDU = new byte[] { 0xff, 0xB0, 0x00, 0x00, 0x00 };

            // The address is split high/low. 0x0104 gives P1 0x01 and P2 0x04.
            bytCommandAPDU[ncP1] = (byte)((nAddress >> 8) & 0x00FF);
            bytCommandAPDU[ncP2] = (byte)(nAddress & 0x00FF);
            // Le is the low byte of nLength, so 256 becomes 0.
            bytCommandAPDU[ncDataStart - 1] = (byte)(nLength & 0x00FF);
            mobjContactEncoder.Transmit(bytCommandAPDU, out bytOutputBuffer);
            bool bReturn = mobjContactEncoder.UpdateCommandStatus(bytOutputBuffer);
            return bReturn;
        }
        public bool UpdateBinary(int nAddress,
        byte[] bytUpdateData)
        {
            // FF D6 AH AL Lc {1}   
            byte[] bytCommandAPDU = new byte[] { 0xff, 0xD6, 0x00, 0x00, 0x00 };


            bytCommandAPDU[ncP1] = (byte)((nAddress >> 8) & 0x00FF);
            bytCommandAPDU[ncP2] = (byte)(nAddress & 0x00FF);
            // Lc is cast to a byte, so more than 255 data bytes wraps Lc while every byte is still
            // appended.
            bytCommandAPDU[ncDataStart - 1] = (byte)bytUpdateData.Length;
            byte[] bytOutputBuffer;
            byte[] bytTxData = new byte[bytCommandAPDU.Length + bytUpdateData.Length];

            bytCommandAPDU.CopyTo(bytTxData, 0);
            bytUpdateData.CopyTo(bytTxData, bytCommandAPDU.Length);

            mobjContactEncoder.Transmit(bytTxData, out bytOutputBuffer);
            bool bReturn = mobjContactEncoder.UpdateCommandStatus(bytOutputBuffer);
            return bReturn;
        }
    }
}
