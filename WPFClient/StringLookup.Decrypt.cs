internal static partial class StringLookup
{
    /// <summary>
    /// The program's hidden strings stay hidden: nothing is decoded and no text is given.
    /// </summary>
    private static string Decrypt(int num, bool addToCache)
    {
        return null;
    }
}
