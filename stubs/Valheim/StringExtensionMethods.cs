// Stand-in for Valheim's StringExtensionMethods: a stable string hash that is the same in every run.

public static partial class StringExtensionMethods
{
    /// <summary>
    /// A 32-bit FNV-1a hash of the string's characters. Unlike string.GetHashCode it does not
    /// change between runs, so prefab names and ZDO keys hash to the same number every time.
    /// </summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint hash = 2166136261u;
            for (int i = 0; i < str.Length; i++)
            {
                hash ^= str[i];
                hash *= 16777619u;
            }
            return (int)hash;
        }
    }
}
