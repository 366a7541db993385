/*
 * Static 32-bit string hashing over UTF-16 chars.
 */
using UnityEngine;

internal sealed class StringHasher
{
    // FNV-1a 字符串哈希，null 返回 0。
    internal static uint ComputeStringHash(string s)
    {
        if (s == null) return 0;
        uint hash = 2166136261u;
        for (int i = 0; i < s.Length; i++)
        {
            // Unchecked uint multiplication wraps modulo 2^32, keeping hashes 32-bit.
            hash = (s[i] ^ hash) * 16777619u;
        }
        return hash;
    }
}
