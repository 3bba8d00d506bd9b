/*
 * Names the card technologies handled by smart card encoding: PROX, MIFARE, iClass, Contact, Seos
 * and DesFire, numbered from zero.
 */
using System.Text;
using Workbench.Core;
using HidGlobal.Encoder.Dispatchers;


namespace Workbench.Core.Encoding.SmartCards
{
    public enum SmartCardType
    {
        PROX,
        MIFARE,
        iClass,
        Contact,
        Seos,
        DesFire
    };
}
