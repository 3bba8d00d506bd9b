/*
 * Sends fixed-size memory-card commands through a shared ContactEncoder. Verify presents a
 * four-byte secret code, Read fetches four bytes at an address, and Update writes four. Each
 * method fills a template command in place, passes it to Transmit, and returns what
 * UpdateCommandStatus reports for the reply. InitializeContactEncoder must be called first,
 * because every other method uses the stored encoder.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Workbench.Core.Encoding
{
    public class GemClubMemoCard
    {
        /// <summary>
        /// Index of P2 in each command, which carries either the secret code number or the address.
        /// </summary>
        private const int ncP2 = 3;
        /// <summary>
        /// Index where the four data bytes begin, right after the length byte 04.
        /// </summary>
        private const int ncDataStart = 5;

        private ContactEncoder mobjContactEncoder;

        public void InitializeContactEncoder(ContactEncoder objContactEncoder)
        {
            this.mobjContactEncoder = objContactEncoder;
        }

        public enum CardSecretCode { CardSecretCode0 = 0x07, CardSecretCode1 = 0x39, CardSecretCode2 = 0x3B, EmulateUserMode = 0x3A, None = 0 }

        public bool Verify(CardSecretCode eCSC, byte[] bytCardSecretCode)
        {
            // 00 20 00 {1} 04 {2}
            // {1} - CSC number 
            // {2} - card secret code
            byte[] bytSendBuffer = new byte[] { 0x00, 0x20, 0x00, 0x00, 0x04, 0x00, 0x00, 0x00, 0x00 };
            // For example, CardSecretCode1 puts 0x39 at P2.
            bytSendBuffer[ncP2] = (byte)eCSC;
            // A code longer than four bytes makes CopyTo throw, while a shorter one leaves the
            // remaining bytes zero.
            bytCardSecretCode.CopyTo(bytSendBuffer, ncDataStart);
            byte[] bytReceiveBuffer;
            mobjContactEncoder.Transmit(bytSendBuffer, out bytReceiveBuffer);
            bool bReturn = mobjContactEncoder.UpdateCommandStatus(bytReceiveBuffer);
            return bReturn;
        }

        public bool Read(int nAddress, out byte[] bytOutputBuffer)
        {
            // 80 BE 00 {1} 04
            // {1} -address
            byte[] bytSendBuffer = new byte[] { 0x80, 0xBE, 0x00, 0x00, 0x04 };
            bytSendBuffer[ncP2] = (byte)nAddress;
            // The raw reply is both returned to the caller and checked for status.
            mobjContactEncoder.Transmit(bytSendBuffer, out bytOutputBuffer);
            bool bReturn = mobjContactEncoder.UpdateCommandStatus(bytOutputBuffer);
            return bReturn;
        }

        public bool Update(int nAddress, byte[] bytUpdateData)
        {
            // 80 DE 00 {1} 04 {2} 
            // {1} -address
            // {2} - 4 byte data for update
            byte[] bytSendBuffer = new byte[] { 0x80, 0xDE, 0x00, 0x00, 0x04, 0x00, 0x00, 0x00, 0x00 };
            bytSendBuffer[ncP2] = (byte)nAddress;
            bytUpdateData.CopyTo(bytSendBuffer, ncDataStart);
            byte[] bytReceiveBuffer;
            mobjContactEncoder.Transmit(bytSendBuffer, out bytReceiveBuffer);
            bool bReturn = mobjContactEncoder.UpdateCommandStatus(bytReceiveBuffer);
            return bReturn;
        }
    }
}
