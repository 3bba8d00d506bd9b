namespace Workbench.Core.PCSC
{
    /// <summary>
    /// Wrapper class for state detail information required by underlying service,
    /// from the GetStatusChange method.
    /// </summary>
    public struct SCStateInfo
    {
        /// <summary>
        /// This is a struct, but vbATR is an array, so copies of the struct share the same bytes.
        /// </summary>
        public string sReaderName;
        public SCStates nCurrentState;
        public SCStates nEventState;
        public byte[] vbATR;
    }
}
