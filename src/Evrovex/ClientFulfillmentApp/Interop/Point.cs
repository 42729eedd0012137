/*
 * Pair of integer coordinates, X then Y, held as public mutable fields.
 */
namespace Torritix.Evrovex.ClientFulfillmentApp.Interop
{
    public struct Point
    {
        public int X;
        public int Y;
    }
}
