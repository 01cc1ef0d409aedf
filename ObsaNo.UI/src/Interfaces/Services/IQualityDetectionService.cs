/*
 * Queues channels whose stream quality is to be detected and stored.
 */
namespace ObsaNo.UI.Interfaces.Services;

public interface IQualityDetectionService
{
    /// <summary>Queues the channels; ids already waiting are skipped.</summary>
    void Enqueue(IEnumerable<int> channelIds);
}
