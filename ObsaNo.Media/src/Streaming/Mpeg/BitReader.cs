/*
 * Reads bits most significant first from a span, through a bit position that only moves forward.
 * Read and Skip refuse to pass the end of the data and throw InvalidDataException instead, and
 * ReadUe decodes unsigned Exp-Golomb codes on top of Read.
 */
namespace ObsaNo.Media.Streaming.Mpeg;

/// <summary>
/// Reads big-endian bits (Exp-Golomb in particular) off a span.
/// </summary>
internal ref struct BitReader
{
    private readonly ReadOnlySpan<byte> _data;
    private int _position = 0;

    public BitReader(ReadOnlySpan<byte> data) => _data = data;

    public int Position => _position;

    public bool HasBits(int count) => _position + count <= _data.Length * 8;

    /// <summary>
    /// Up to 32 bits fit; a larger count would shift the earliest bits out of the uint.
    /// </summary>
    public uint Read(int count)
    {
        if (!HasBits(count))
        {
            throw new InvalidDataException("Read past the end of the bitstream.");
        }

        uint value = 0;
        for (int i = 0; i < count; i++)
        {
            int bit = (_data[_position >> 3] >> (7 - (_position & 7))) & 1;
            value = (value << 1) | (uint)bit;
            _position++;
        }

        return value;
    }

    public bool ReadFlag() => Read(1) == 1;

    public void Skip(int count)
    {
        if (!HasBits(count))
        {
            throw new InvalidDataException("Skipped past the end of the bitstream.");
        }

        _position += count;
    }

    public uint ReadUe()
    {
        int leadingZeroBits = 0;
        while (Read(1) == 0)
        {
            if (++leadingZeroBits > 31)
            {
                throw new InvalidDataException("Invalid Exp-Golomb code.");
            }
        }

        // n leading zeros, a one, then n bits give 2^n - 1 plus those bits: 00101 has n = 2 and
        // tail 01, so 3 + 1 = 4.
        return leadingZeroBits == 0 ? 0 : (1u << leadingZeroBits) - 1 + Read(leadingZeroBits);
    }
}
