namespace Moon
{
    public static class Utility
    {
        /// <summary>
        /// The name in lower case, for lookups of objects named after it.
        /// </summary>
        public static string GetLowerName(string name)
        {
            return name.ToLowerInvariant();
        }
    }
}
