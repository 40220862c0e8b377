namespace audAssetBuilderCommon
{
    public static class Hash
    {
        /// <summary>
        /// Jenkins one-at-a-time hash of the string's characters, as given.
        /// </summary>
        public static uint Generate(string value)
        {
            uint hash = 0;
            foreach(char character in value)
            {
                hash += character;
                hash += hash << 10;
                hash ^= hash >> 6;
            }
            hash += hash << 3;
            hash ^= hash >> 11;
            hash += hash << 15;
            return hash;
        }
    }
}
