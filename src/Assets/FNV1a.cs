internal sealed class FNV1a
{
    internal static uint ComputeStringHash(string s)
    {
        uint num = default;
        if (s != null)
        {
            num = 0x811c9dc5;
            for (int i = 0; i < s.Length; i++)
            {
                num = ((uint)s[i] ^ num) * 0x1000193;
            }
        }

        return num;
    }
}
