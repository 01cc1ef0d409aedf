/*
 * Turns an enum member name into lower snake case by putting an underscore before every capital
 * except the first character.
 */
using System.Text;

namespace ObsaNo.Common.Extensions;

public static class EnumExtensions
{
	/// <summary>GetLiveStreams gives get_live_streams.</summary>
	public static string ToSnakeCase(this Enum value)
	{
		var name = value.ToString();
		var builder = new StringBuilder(name.Length + 8);
		for (var i = 0; i < name.Length; i++)
		{
			// Each capital is split on its own, so a run of capitals such as FHD gives f_h_d.
			if (char.IsUpper(name[i]) && i > 0)
				builder.Append('_');
			builder.Append(char.ToLowerInvariant(name[i]));
		}
		return builder.ToString();
	}
}
