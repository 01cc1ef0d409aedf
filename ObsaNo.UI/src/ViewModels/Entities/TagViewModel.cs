/*
 * Holds a tag's id and name for display, filled from a Tag model by ParseModel; both generated
 * properties have private setters, so outside code changes them through ParseModel.
 */
using ObsaNo.DTO.Interfaces;
using ObsaNo.DTO.Models.Entities;
using ObsaNo.UI.Interfaces.Common;
using ReactiveUI;

namespace ObsaNo.UI.ViewModels.Entities;

public partial class TagViewModel : ViewModelBase, ISerializableViewModel<Tag>, IIdentifier
{
    [ReactiveUI.SourceGenerators.Reactive(SetModifier = ReactiveUI.SourceGenerators.AccessModifier.Private)]
    private int _id;
    [ReactiveUI.SourceGenerators.Reactive(SetModifier = ReactiveUI.SourceGenerators.AccessModifier.Private)]
    private string _name;

    public void ParseModel(Tag model)
    {
        Id = model.Id;
        Name = model.Name;
    }
}
