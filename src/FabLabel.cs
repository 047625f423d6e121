/*
 * Declares an empty internal class whose constructor sets nothing.
 */
namespace AlvoZo
{
    internal class FabLabel
    {
        public FabLabel()
        {
        }
    }
}
