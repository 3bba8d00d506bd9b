/*
 * Declares interop bindings to one native export, SCardCLICCTransmit, loaded from two different
 * DLLs; the class holds no state.
 */
using System;
using System.Runtime.InteropServices;

namespace Workbench.Core.PCSC
{
    internal sealed class OmnikeyApi
    {
        public OmnikeyApi() { }

        /// <summary>
        /// The DLL is located only when a method bound to it is first called, so a missing DLL
        /// surfaces at that call.
        /// </summary>
        private const string DllName = @"scardSyn.dll";
        private const string x64DllName = @"scardSynx64.dll";

        #region Omnikey APIs

        /// <summary>
        /// The caller's receive array is marshalled both ways, and the length is passed by
        /// reference, so native code can overwrite it.
        /// </summary>
        [DllImport(DllName, EntryPoint = "SCardCLICCTransmit")]
        internal static extern uint SCardCLICCTransmit
            (IntPtr ulHandleCard, [MarshalAs(UnmanagedType.LPArray), In] byte[] pucSendData,
            uint ulSendDataBufLen,
            [MarshalAs(UnmanagedType.LPArray), Out, In] byte[] pucReceivedData, ref uint pulReceivedDataBufLen);

        [DllImport(x64DllName, EntryPoint = "SCardCLICCTransmit")]
        internal static extern uint SCardCLICCTransmitx64
            (IntPtr ulHandleCard, [MarshalAs(UnmanagedType.LPArray), In] byte[] pucSendData,
             uint ulSendDataBufLen,
             [MarshalAs(UnmanagedType.LPArray), Out, In] byte[] pucReceivedData, ref uint pulReceivedDataBufLen);
        #endregion
    }
}
