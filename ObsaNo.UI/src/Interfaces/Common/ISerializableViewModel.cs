/*
 * A view model filled from a stored model; ParseModel is called again with each update.
 */
namespace ObsaNo.UI.Interfaces.Common;

public interface ISerializableViewModel<in TModel>
{
    void ParseModel(TModel model);
}
