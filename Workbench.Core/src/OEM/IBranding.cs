/*
 * Declares what an OEM branding supplies to the application: logos, splash screen and icon images,
 * a background color, a default skin name, feature switches, and a list of printer models filled
 * through LoadModels.
 */
using System.Collections.Generic;
using System.Drawing;

using Workbench.Core.Encoding.SmartCards;
using Workbench.Core.Printers;

namespace Workbench.Core.OEM
{
    /// <summary>
    /// The two choices returned by IBranding.PrinterListModifier: Append or Replace.
    /// </summary>
    public enum PrinterListModifierEnum
    {
        Append,
        Replace
    }

    public interface IBranding
    {
        Image HomeWorkbenchLogo { get; }
        Image HomeCompanyLogo { get; }
        Image HomeCopyrightImage { get; }
        Image SplashScreen { get; }
        Icon FormIcon { get; }
        Color HomeBottomGroupBackgroundColor { get; }
        string DefaultSkinName { get; }
        /// <summary>
        /// Tells whether this branding's printer list is appended to or replaces the printer list,
        /// per PrinterListModifierEnum.
        /// </summary>
        PrinterListModifierEnum PrinterListModifier { get; }
        bool WebUpdatesEnabled { get; }
        bool ColorAssistEnabled { get; }
        bool InhibitPanelEnabled { get; }
        bool AllowCustomMagValues { get; }
        bool SecureImagingEnabled { get; }
        bool ShowSwiftID { get; }
       
        List<Model> Models { get; }
        void LoadModels();
    }
}
