namespace JALLETIX.Library
{
    /// <summary>
    /// Xors each UTF-16 code unit into the hash and then multiplies, wrapping on overflow.
    /// </summary>
    internal static class LayoutEntropy
    {
        /// <summary>
        /// Append UTF-16 code units exactly without changing their order.
        /// </summary>
        internal static uint Append(uint Hash, string Value)
        {
            unchecked
            {
                foreach (char code in Value)
                {
                    Hash = (Hash ^ code) * 16_777_619;
                }
            }

            return Hash;
        }
    }
}
