// Stand-in for Valheim's StringExtensionMethods (the stable string hash that names prefabs, ZDO keys and RPCs).
public static partial class StringExtensionMethods
{
    // The same value in every run and process, unlike string.GetHashCode.
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int a = 5381, b = a;
            for (int i = 0; i < str.Length; i += 2)
            {
                a = ((a << 5) + a) ^ str[i];
                if (i == str.Length - 1) break;
                b = ((b << 5) + b) ^ str[i + 1];
            }
            return a + b * 1566083941;
        }
    }
}
