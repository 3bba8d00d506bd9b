namespace Workbench.Core.PCSC
{
    /// <summary>
    /// Contains the defined ScardContext FileTypes values in Microsoft Windows.
    /// </summary>
    public enum SCardContextScope
    {

        /// <summary>
        /// Smart card events are shared system wide.
        /// </summary>
        System = 0x00000002,

        /// <summary>
        /// Smart card events are populated and shared among all readers within the client's current Windows Terminal session. Terminal Server compatable
        /// </summary>
        Terminal = 0x00000001,

        /// <summary>
        /// Smart card events are scoped to the current user.
        /// </summary>
        User = 0x000000000

    }
}
