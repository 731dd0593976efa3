/// <summary>
/// Hashes each UTF-16 char of a string with 32-bit FNV-1a (XOR, then multiply by the prime); null
/// hashes to zero.
/// </summary>
internal sealed class FNV1a
{
    internal static uint ComputeStringHash(string s)
    {
        uint hash = default;
        if (s != null)
        {
            hash = 0x811c9dc5;
            for (int i = 0; i < s.Length; i++)
            {
                hash = (s[i] ^ hash) * 0x1000193;
            }
        }

        return hash;
    }
}
