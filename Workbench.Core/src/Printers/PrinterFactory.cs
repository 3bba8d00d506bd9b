/*
 * Builds an IWorkbenchPrinter for an installed printer name, or returns null unless its driver
 * name is in PrinterManager's supported models. The driver name is also the model name, and an
 * unseen one is added to the shared LoadedModels list so that later calls reuse that Model.
 */
using System;
using System.Linq;
using System.Printing;

namespace Workbench.Core.Printers
{
    internal static class PrinterFactory
    {
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        public static IWorkbenchPrinter CreatePrinter(String printerName)
        {
            logger.Trace("Creating IWorkbenchPrinter for {0}", printerName);

            var printer = new Printer(printerName);
            
            // The pDriverName from this lookup is the key for both the support check and the model
            // match below.
            var pinfo2 = PrinterHelper.GetPrinter(printer.InstalledName);

            if (printer == null || String.IsNullOrEmpty(pinfo2.pDriverName) || !PrinterManager.Instance.SupportedModels.Contains(pinfo2.pDriverName))
            {
                logger.Trace("Driver name for {0} does not exist in supported printers.", printerName);
                return null;
            }

             // This model name may be new, add it to the loaded models if it is not there yet
            if (PrinterManager.Instance.LoadedModels != null && !PrinterManager.Instance.LoadedModels.Any(m => m.Name == pinfo2.pDriverName))
            {
                var newModel = new Model(pinfo2.pDriverName);
                if (!PrinterManager.Instance.LoadedModels.Any(m => m.Name == pinfo2.pDriverName))
                {
                    logger.Trace("Adding new printer model: {0}", pinfo2.pDriverName);
                    PrinterManager.Instance.LoadedModels.Add(newModel);
                }
            }

            // If LoadedModels is null, no model was added above and this yields null, so the
            // method logs an error and returns null.
            printer.Model = PrinterManager.Instance.LoadedModels?.FirstOrDefault(m => m.Name == pinfo2.pDriverName);
           if (printer.Model == null)
            {
                logger.Error("Printer model null for {0}", printerName);
                return null;
           }

                var version = PrinterHelper.GetDriverVersion(printer);
                // When no version is found, DriverVersion stays unset and the printer is still
                // returned.
                if (version != null) printer.DriverVersion = version.ToString();
          
            return printer;
        }

    }
}
