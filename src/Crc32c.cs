namespace Galnevan;

/// <summary>
/// CRC-32C, Castagnoli (reflected polynomial 0x82F63B78): the checksum ext4
/// uses for its on-disk metadata.
/// </summary>
internal static class Crc32c
{
    static uint[] Make()
    {
        var t = new uint[256];
        for (uint i = 0; i < 256; i++)
        {
            uint c = i;
            // Eight shifts consume one byte bit by bit, lowest bit first, since the polynomial is
            // reflected.
            for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? (c >> 1) ^ 0x82F63B78u : (c >> 1);
            t[i] = c;
        }
        return t;
    }

    static readonly uint[] Table = Make();

    /// <summary>Update (no init or final inversion) — pass a running value.</summary>
    public static uint Raw(uint crc, byte[] b, int offset, int count)
    {
        // No inversion here, so callers chaining several buffers keep the same running value
        // between calls.
        for (int i = offset; i < offset + count; i++)
            crc = Table[(crc ^ b[i]) & 0xff] ^ (crc >> 8);
        return crc;
    }
}
