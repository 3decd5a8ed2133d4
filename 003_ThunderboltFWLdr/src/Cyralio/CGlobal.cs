namespace Cyralio
{
    public class CGlobal
    {
        /// <summary>
        /// A pointer of size bytes is valid when it is neither 0 nor all ones, as erased flash
        /// reads.
        /// </summary>
        public static bool ValidPointer(uint pointer, int size)
        {
            uint erased = size >= 4 ? uint.MaxValue : (1u << (8 * size)) - 1;
            return pointer != 0 && pointer != erased;
        }
    }
}
