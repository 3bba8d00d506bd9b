using System;
using System.Runtime.InteropServices;

using FargoDriverLib;
using Workbench.Core.Extensions;

namespace Workbench.Core.Printers
{
	/// <summary>
	/// Exception that gets thrown if the private devmode size does not match the expected size.
	/// </summary>
	public class NonFargoDevmodeDetectedException : Exception
	{
		/// <summary>
		/// The devmode passed in does not carry a private devmode of the expected size, meaning most likely
		/// this is not a Fargo devmode.
		/// </summary>
        /// <param name="Reason">reason that the private devmode is invalid (such as size property)</param>
		public NonFargoDevmodeDetectedException(string Reason) : base(string.Format("Devmode passed in does not appear to be a valid Fargo Devmode. {0}", Reason))
		{
		}
	}

	/// <summary>
	/// A wrapper for the Fargo Devmode.
	/// </summary>
	public class FargoDevmode
	{

        #region Constants

        /// <summary>
        /// Original fargo private devmode size as read from printer props.
        /// </summary>
        private const ushort FARGO_DEVMODE_SIZE = 1136;
        #endregion

        #region Public Members


        /// <summary>
        /// PrivateDevMode
        /// </summary>
        public PRIVATEDEVMODE PrivateDevMode = new PRIVATEDEVMODE();

        #endregion
        #region Constructors

        /// <summary>
        /// Default Ctor.
        /// </summary>
        public FargoDevmode()
        {
        }
        #endregion
        #region Public Methods
        /// <summary>
		/// This method is used to load a Fargo Devmode, opposite of Write.
		/// </summary>
		/// <param name="pDevmode">a valid devmode as obtained from the driver</param>
		public unsafe void ReadFargoPrivateDevmode(IntPtr pDevmode)
		{
			// Pull off the size information
			ushort* pData = (ushort*)pDevmode.ToPointer();
			// Word 34 is bytes 68-69 and word 35 is bytes 70-71. In a DEVMODEW these hold dmSize
			// and dmDriverExtra, so the private block starts right after the public part and is
			// dmDriverExtra bytes long.
			ushort privateDevModeOffset = pData[34];
			ushort privateDevModeSize = pData[35];

            // Validate the size
			if (privateDevModeSize != FARGO_DEVMODE_SIZE)
				throw new NonFargoDevmodeDetectedException(string.Format("Private Size does not equal expected value of {0}, returned value is {1}.", FARGO_DEVMODE_SIZE.ToString(), privateDevModeSize.ToString()));

            // Byte arithmetic: the offset counts bytes, so it is added to a byte pointer, not to
            // the ushort pointer.
            byte* pPrivate = (byte*)pDevmode.ToPointer() + privateDevModeOffset;

            // Get the PrivateDevMode into managed memory
            // Marshall the unmanaged Fargo Private Dev Mode Data block over to the managed FargoDevMode struct.
            this.PrivateDevMode = (PRIVATEDEVMODE)Marshal.PtrToStructure((IntPtr)pPrivate, typeof(PRIVATEDEVMODE));
            // Only a block of exactly FARGO_DEVMODE_SIZE bytes reaches here, so the marshalled
            // PRIVATEDEVMODE must occupy that same size.
            return;

        }

        /// <summary>
        /// This method is used to write the Fargo private devmode back into a devmode, opposite of Read.
        /// </summary>
        /// <param name="pDevmode">a valid devmode as obtained from the driver</param>
        public unsafe void WriteFargoPrivateDevmode(IntPtr pDevmode)
        {
            // Pull off the size information
            ushort* pData = (ushort*)pDevmode.ToPointer();
            // Same layout as in Read: the private block starts at dmSize and its length is
            // dmDriverExtra.
            ushort privateDevModeOffset = pData[34];
            ushort privateDevModeSize = pData[35];

            // Validate the size
            if (privateDevModeSize != FARGO_DEVMODE_SIZE)
                throw new NonFargoDevmodeDetectedException(string.Format("Private Size does not equal expected value of {0}, not {1}.", FARGO_DEVMODE_SIZE.ToString(), privateDevModeSize.ToString()));

            // The same size check as in Read guards this write, so it only covers a 1136-byte
            // private block.
            byte* pPrivate = (byte*)pDevmode.ToPointer() + privateDevModeOffset;

            // With fDeleteOld false, nothing already at the destination is freed before the struct
            // is copied over it.
            Marshal.StructureToPtr(PrivateDevMode, (IntPtr)pPrivate, false);
            return;
        }
        #endregion
    }
}
