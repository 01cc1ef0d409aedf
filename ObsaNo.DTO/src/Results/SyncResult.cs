namespace ObsaNo.DTO.Models.Results;

public class SyncResult<T>
{
	public List<T> ExistingItems { get; set; } = [];
	public List<T> ModifiedItems { get; set; } = [];
	public List<T> NewItems { get; set; } = [];
	public List<T> MissingItems { get; set; } = [];

	/// <summary>The items the source lists now: unchanged, modified and new.</summary>
	public int TotalItemsCount => ExistingItems.Count + ModifiedItems.Count + NewItems.Count;
}
