/*
 * Fillet kinds with explicit numeric values; S is 10 and NONE 999.
 */
namespace AlvoZo
{
    public enum FilletType
    {
        DOG = 0,
        A = 1,
        B = 2,
        H = 3,
        I = 4,
        SHEETMETAL = 5,
        S = 10,
        NONE = 999,
    }
}
