/*
 * Builds iClass card commands and sends them through the ContactEncoder passed to
 * InitializeEncoder, which must be called before any other method. GetUID goes through plain
 * Transmit, while Authenticate, ReadBinary and UpdateBinary go through iClassTransmit. Each method
 * returns what UpdateCommandStatus reports for the reply, giving one true or false result per
 * command.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;


namespace Workbench.Core.Encoding
{
    public class iClassCard
    {
        private const int ncP1 = 2;
        private const int ncP2 = 3;
        /// <summary>
        /// Offset of the length byte, which holds Le in ReadBinary and Lc in UpdateBinary.
        /// </summary>
        private const int ncLc = 4;

        private ContactEncoder mobjContactEncoder;

        public void InitializeEncoder(ContactEncoder objContactEncoder)
        {
            this.mobjContactEncoder = objContactEncoder;
        }

        //This method requests the UID information.
        public bool GetUID(out byte[] bytUID)
        {
            // The reply comes back in bytUID and is also the array checked for status.
            byte[] bytCommandAPDU = new byte[] { 0xff, 0xCA, 0x00, 0x00, 0x00 };
            mobjContactEncoder.Transmit(bytCommandAPDU, out bytUID);
            bool bReturn = mobjContactEncoder.UpdateCommandStatus(bytUID);
            return bReturn;
        }

        //Authenticates the reader with the card/controller.
        public bool Authenticate(bool bKeyTypeKdorKc, int nKeyNumber)
        {
            // 80 88 P1 {1}
            // P1 – 0:Kd/Kc Key  1 : Debit Key
            // {1} - Number of key
            byte[] bytCommandAPDU = new byte[] { 0x80, 0x88, 0x00, 0x33 };
            // When true, P1 stays 0 for the Kd/Kc key; when false, P1 is set to 1 for the debit
            // key.
            if (false == bKeyTypeKdorKc)
            {
                bytCommandAPDU[ncP1] = 0x01;
            }           
            // Replaces the 0x33 placeholder with the key number's low byte, so key 0x105 is sent
            // as 0x05.
            bytCommandAPDU[ncP2] = (byte)(nKeyNumber & 0x00FF);


            byte[] bytOutputBuffer;
            // The command is only four bytes and carries no length byte.
            mobjContactEncoder.iClassTransmit(bytCommandAPDU, out bytOutputBuffer);
            bool bReturn = mobjContactEncoder.UpdateCommandStatus(bytOutputBuffer);
            return bReturn;
        }

        //Reads the specified number of bytes from the card
        public bool ReadBinary(int nBlock, int nLength, out byte[] bytOutputBuffer)
        {
            // 80 B0 PH PL LE

            byte[] bytCommandAPDU = new byte[] { 0x80, 0xB0, 0x00, 0x00, 0x00 };
            // The block number is split high byte first, so block 0x0102 gives P1 01 and P2 02.
            bytCommandAPDU[ncP1] = (byte)((nBlock >> 8) & 0x00FF);
            bytCommandAPDU[ncP2] = (byte)(nBlock & 0x00FF);
            // For example, nLength 8 gives Le 08, and 256 becomes 00.
            bytCommandAPDU[ncLc] = (byte)(nLength & 0x00FF);
            mobjContactEncoder.iClassTransmit(bytCommandAPDU, out bytOutputBuffer);
            bool bReturn = mobjContactEncoder.UpdateCommandStatus(bytOutputBuffer);
            return bReturn;
        }
        //Writes the data to the card.
        public bool UpdateBinary(int nBlock, byte[] bytUpdateData)
        {
            // 80 D6 PH PL {1} {2}

            byte[] bytTxData = new byte[] { 0x80, 0xD6, 0x00, 0x00, 0x00 };
            byte[] bytRxData;
            
            // resize
            byte[] bytCommandAPDU = new byte[bytTxData.Length + bytUpdateData.Length];

            // The header is filled in before it is copied ahead of the data, so 8 data bytes make
            // a 13-byte command.
            bytTxData[ncP1] = (byte)((nBlock >> 8) & 0x00FF);
            bytTxData[ncP2] = (byte)(nBlock & 0x00FF);
            // Lc is the low byte of the data length.
            bytTxData[ncLc] = (byte)(bytUpdateData.Length & 0x00FF);
            bytTxData.CopyTo(bytCommandAPDU,0);
            bytUpdateData.CopyTo(bytCommandAPDU, bytTxData.Length);
            mobjContactEncoder.iClassTransmit(bytCommandAPDU, out bytRxData);
            bool bReturn = mobjContactEncoder.UpdateCommandStatus(bytRxData);
            return bReturn;
        }
    }
}
