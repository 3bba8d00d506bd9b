/*
 * Product families a model belongs to, numbered from zero in declaration order.
 */
namespace Workbench.Core.Enums
{
    public enum ModelFamily
    {
        DTC100,
        Neo,
        Utopia
    }
}
