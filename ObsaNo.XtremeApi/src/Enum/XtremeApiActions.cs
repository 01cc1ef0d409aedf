/*
 * Actions the player API can be asked for, one per request.
 */
namespace ObsaNo.XtremeApi.Enum;

public enum XtremeApiActions
{
	Authenticate,
	GetLiveStreams,
	GetLiveCategories
}
