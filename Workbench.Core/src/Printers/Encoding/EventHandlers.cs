/*
 * Declares a callback type that takes one ECardTestEventArgs and returns nothing.
 */
namespace Workbench.Core.Printers.Encoding
{
  public delegate void ECardTestEventHandler(ECardTestEventArgs e);
}
