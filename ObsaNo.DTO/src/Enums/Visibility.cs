/*
 * Whether a channel is shown; Visible is 0, so it is the default.
 */
namespace ObsaNo.DTO.Enums;

public enum Visibility
{
	Visible,
	Hidden
}
