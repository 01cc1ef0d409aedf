namespace ObsaNo.Media.Streaming.Mpeg;

/// <summary>
/// HEVC NALs carried as Annex B inside the MPEG-TS stream.
/// </summary>
internal static class Hevc
{
    public const int NalVps = 32;
    public const int NalSps = 33;
    public const int NalPps = 34;
    public const int NalAud = 35;

    /// <summary>NAL units arrive as <c>forbidden_zero(1) | nal_unit_type(6) | layer_id(6) | tid_plus1(3)</c>.</summary>
    public static int NalType(ReadOnlySpan<byte> nal) => (nal[0] >> 1) & 0x3f;

    /// <summary>Types 16-21 are random-access (IRAP) pictures.</summary>
    public static bool IsKeyframe(int nalType) => nalType is >= 16 and <= 21;

    /// <summary>
    /// Splits an Annex B byte stream into NAL units, without their start codes
    /// (a zero byte right before a start code is taken as part of the long form).
    /// </summary>
    public static List<(int Offset, int Length)> SplitAnnexB(ReadOnlySpan<byte> data)
    {
        var result = new List<(int, int)>();
        int start = -1;
        for (int i = 0; i + 2 < data.Length; i++)
        {
            if (data[i] == 0 && data[i + 1] == 0 && data[i + 2] == 1)
            {
                if (start >= 0)
                {
                    int end = i > start && data[i - 1] == 0 ? i - 1 : i;
                    if (end > start)
                        result.Add((start, end - start));
                }
                i += 2;
                start = i + 1;
            }
        }
        if (start >= 0 && start < data.Length)
            result.Add((start, data.Length - start));
        return result;
    }

    /// <summary>Strips the 0x000003 emulation-prevention bytes from a NAL unit.</summary>
    public static byte[] ToRbsp(ReadOnlySpan<byte> nal)
    {
        var buf = new byte[nal.Length];
        int n = 0;
        int zeros = 0;
        foreach (byte b in nal)
        {
            if (zeros >= 2 && b == 3)
            {
                zeros = 0;
                continue;
            }
            buf[n++] = b;
            zeros = b == 0 ? zeros + 1 : 0;
        }
        return buf[..n];
    }

    public sealed record SpsInfo(
        int Width,
        int Height,
        byte[] GeneralProfileTierLevel,
        int ChromaFormatIdc,
        int BitDepthLumaMinus8,
        int BitDepthChromaMinus8,
        int MaxSubLayers,
        bool TemporalIdNesting);

    /// <summary>
    /// Parses the byte-exact prefix of <c>seq_parameter_set_rbsp</c> (ITU-T H.265 7.3.2.2.1)
    /// plus the conformance window for the display size.
    /// </summary>
    public static SpsInfo ParseSps(ReadOnlySpan<byte> spsNal)
    {
        if (spsNal.Length < 2)
            throw new InvalidDataException("HEVC SPS NAL unit is truncated.");
        var rbsp = ToRbsp(spsNal[2..]); // skip the two-byte NAL header
        if (rbsp.Length < 13)
            throw new InvalidDataException("HEVC SPS is truncated.");
        var reader = new BitReader(rbsp);

        reader.Skip(4);             // sps_video_parameter_set_id
        int maxSubLayers = (int)reader.Read(3);
        bool temporalIdNesting = reader.ReadFlag();

        var ptl = rbsp.AsSpan(1, 12).ToArray();
        reader.Skip(96);            // profile_tier_level, max_sub_layers fixed part

        var subLayerProfile = new bool[maxSubLayers];
        var subLayerLevel = new bool[maxSubLayers];
        for (int i = 0; i < maxSubLayers; i++)
        {
            subLayerProfile[i] = reader.ReadFlag();
            subLayerLevel[i] = reader.ReadFlag();
        }
        if (maxSubLayers > 0)
            reader.Skip(2 * (8 - maxSubLayers));
        for (int i = 0; i < maxSubLayers; i++)
        {
            if (subLayerProfile[i]) reader.Skip(88); // sub_layer profile_tier_level fixed part
            if (subLayerLevel[i]) reader.Skip(8);
        }

        reader.ReadUe();            // sps_seq_parameter_set_id
        int chromaFormatIdc = (int)reader.ReadUe();
        if (chromaFormatIdc == 3) reader.Skip(1); // separate_colour_plane_flag

        int width = (int)reader.ReadUe();
        int height = (int)reader.ReadUe();
        if (width <= 0 || height <= 0)
            throw new InvalidDataException("HEVC SPS has an invalid picture size.");
        if (reader.ReadFlag()) // conformance_window_flag
        {
            int left = (int)reader.ReadUe();
            int right = (int)reader.ReadUe();
            int top = (int)reader.ReadUe();
            int bottom = (int)reader.ReadUe();
            // SubWidthC/SubHeightC: 1 for 4:4:4, 2 for 4:2:0 and 4:2:2
            int subW = (chromaFormatIdc == 1 || chromaFormatIdc == 2) ? 2 : 1;
            int subH = chromaFormatIdc == 1 ? 2 : 1;
            long cropW = subW * ((long)left + right);
            long cropH = subH * ((long)top + bottom);
            if (left < 0 || right < 0 || top < 0 || bottom < 0 || cropW >= width || cropH >= height)
                throw new InvalidDataException("HEVC SPS has an invalid conformance window.");
            width -= (int)cropW;
            height -= (int)cropH;
        }

        int luma = (int)reader.ReadUe();
        int chroma = (int)reader.ReadUe();
        return new SpsInfo(width, height, ptl, chromaFormatIdc, luma, chroma,
            maxSubLayers + 1, temporalIdNesting);
    }

    /// <summary>hvcC (HEVCDecoderConfigurationRecord) from the three parameter sets (ISO/IEC 14496-15 8.3.3.1).</summary>
    public static byte[] BuildHvcC(byte[] vps, byte[] sps, byte[] pps, SpsInfo info)
    {
        using var ms = new MemoryStream();
        ms.WriteByte(1);                          // configurationVersion
        ms.Write(info.GeneralProfileTierLevel);   // general_profile_space/tier/idc, compat flags, constraint flags, level_idc
        ms.WriteByte(0xf0);                       // min_spatial_segmentation_idc = 0
        ms.WriteByte(0x00);
        ms.WriteByte(0xfc);                       // parallelismType = 0
        ms.WriteByte((byte)(0xfc | (info.ChromaFormatIdc & 3)));
        ms.WriteByte((byte)(0xf8 | (info.BitDepthLumaMinus8 & 7)));
        ms.WriteByte((byte)(0xf8 | (info.BitDepthChromaMinus8 & 7)));
        ms.WriteByte(0x00); ms.WriteByte(0x00);   // avgFrameRate = 0 (unspecified)
        ms.WriteByte((byte)(((info.MaxSubLayers & 7) << 3)
            | ((info.TemporalIdNesting ? 1 : 0) << 2) | 3)); // lengthSizeMinusOne = 3 (4-byte NAL lengths)
        ms.WriteByte(3);                          // numOfArrays

        foreach (var (type, nal) in new (int Type, byte[] Nal)[] { (NalVps, vps), (NalSps, sps), (NalPps, pps) })
        {
            ms.WriteByte((byte)(0x80 | type));    // array_completeness = 1
            ms.WriteByte(0x00);
            ms.WriteByte(0x01);                   // one NAL unit
            ms.WriteByte((byte)((nal.Length >> 8) & 0xff));
            ms.WriteByte((byte)(nal.Length & 0xff));
            ms.Write(nal);
        }
        return ms.ToArray();
    }
}
