/*
 * Declares DevType, an enum with three members: DEV, PROD and LAB.
 */
namespace AlvoZo
{
    public enum DevType
    {
        DEV,
        PROD,
        LAB
    }
}
