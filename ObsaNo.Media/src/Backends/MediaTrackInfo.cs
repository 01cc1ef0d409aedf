/*
 * Value type describing one selectable track by ID, optional name and selection state.
 */
namespace ObsaNo.Media.Backends;

public readonly record struct MediaTrackInfo(int Id, string? Name, bool IsSelected);
