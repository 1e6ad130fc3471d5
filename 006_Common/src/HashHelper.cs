/*
 * Folds two values into one hash, with null counting as 0.
 */
namespace Common
{
    public static class HashHelper
    {
        /// <summary>
        /// Combines the hash codes of two values.
        /// </summary>
        public static int GetHashCode<T1, T2>(T1 Value1, T2 Value2)
        {
            unchecked
            {
                // For hash codes 1 and 2: 17*31+1 = 528, then 528*31+2 = 16370; unchecked lets
                // larger products wrap.
                int hash = 17;
                hash = hash * 31 + (Value1 == null ? 0 : Value1.GetHashCode());
                hash = hash * 31 + (Value2 == null ? 0 : Value2.GetHashCode());
                return hash;
            }
        }
    }
}
