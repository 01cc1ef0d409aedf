namespace ObsaNo.Media.Streaming.Mpeg;

/// <summary>
/// H.264 bitstream reading - just enough to pull the frame size out of an
/// SPS, where the declared format can differ from the real picture once
/// cropping is applied.
/// </summary>
internal static class H264
{
    public const int NalSps = 7;

    public static int NalType(ReadOnlySpan<byte> nal) => nal[0] & 0x1F;

    /// <summary>
    /// The frame size from an SPS NAL unit, with the cropping window applied.
    /// </summary>
    public static (int Width, int Height) ParseSpsSize(ReadOnlySpan<byte> spsNal)
    {
        var reader = new BitReader(Hevc.ToRbsp(spsNal[1..]));
        int profileIdc = (int)reader.Read(8);
        reader.Skip(16); // constraint flags + reserved + level_idc
        _ = reader.ReadUe(); // seq_parameter_set_id

        int chromaFormatIdc = 1;
        bool separateColourPlane = false;
        if (s_highProfiles.Contains(profileIdc))
        {
            chromaFormatIdc = (int)reader.ReadUe();
            if (chromaFormatIdc == 3)
            {
                separateColourPlane = reader.ReadFlag();
            }

            _ = reader.ReadUe(); // bit_depth_luma_minus8
            _ = reader.ReadUe(); // bit_depth_chroma_minus8
            reader.Skip(1); // qpprime_y_zero_transform_bypass_flag
            if (reader.ReadFlag()) // seq_scaling_matrix_present_flag
            {
                for (int i = 0; i < (chromaFormatIdc != 3 ? 8 : 12); i++)
                {
                    if (reader.ReadFlag()) // seq_scaling_list_present_flag
                    {
                        SkipScalingList(ref reader, i < 6 ? 16 : 64);
                    }
                }
            }
        }

        _ = reader.ReadUe(); // log2_max_frame_num_minus4
        uint pocType = reader.ReadUe();
        if (pocType == 0)
        {
            _ = reader.ReadUe(); // log2_max_pic_order_cnt_lsb_minus4
        }
        else if (pocType == 1)
        {
            reader.Skip(1); // delta_pic_order_always_zero_flag
            _ = ReadSe(ref reader); // offset_for_non_ref_pic
            _ = ReadSe(ref reader); // offset_for_top_to_bottom_field
            uint offsetCount = reader.ReadUe();
            for (int i = 0; i < offsetCount; i++)
            {
                _ = ReadSe(ref reader); // offset_for_ref_frame
            }
        }

        _ = reader.ReadUe(); // max_num_ref_frames
        reader.Skip(1); // gaps_in_frame_num_value_allowed_flag
        uint widthInMbs = reader.ReadUe() + 1;
        uint heightInMapUnits = reader.ReadUe() + 1;
        bool frameMbsOnly = reader.ReadFlag();
        if (!frameMbsOnly)
        {
            reader.Skip(1); // mb_adaptive_frame_field_flag
        }

        reader.Skip(1); // direct_8x8_inference_flag

        // 16x16 macroblocks - how many coded pixels each width unit spans.
        int width = (int)widthInMbs * 16;
        int height = (frameMbsOnly ? 1 : 2) * (int)heightInMapUnits * 16;

        if (reader.ReadFlag()) // frame_cropping_flag
        {
            int left = (int)reader.ReadUe();
            int right = (int)reader.ReadUe();
            int top = (int)reader.ReadUe();
            int bottom = (int)reader.ReadUe();

            // Crop offsets are in units of SubWidthC x SubHeightC luma samples.
            int cropUnitX = !separateColourPlane && chromaFormatIdc is 1 or 2 ? 2 : 1;
            int cropUnitY = (chromaFormatIdc == 1 ? 2 : 1) * (frameMbsOnly ? 1 : 2);
            width -= cropUnitX * (left + right);
            height -= cropUnitY * (top + bottom);
        }

        return (width, height);
    }

    private static void SkipScalingList(ref BitReader reader, int size)
    {
        int lastScale = 8, nextScale = 8;
        for (int j = 0; j < size; j++)
        {
            if (nextScale != 0)
            {
                nextScale = (lastScale + ReadSe(ref reader) + 256) % 256;
            }

            lastScale = nextScale == 0 ? lastScale : nextScale;
        }
    }

    private static int ReadSe(ref BitReader reader)
    {
        uint value = reader.ReadUe();
        return (value & 1) != 1 ? -(int)(value / 2) : (int)((value + 1) / 2);
    }

    private static readonly HashSet<int> s_highProfiles = [100, 110, 122, 244, 44, 83, 86, 118, 128, 138, 139, 134, 135];
}
