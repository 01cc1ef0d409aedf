/*
 * Page contract: title, icon and selection flag; the selected icon defaults to Icon.
 */
using FluentAvalonia.UI.Controls;
namespace ObsaNo.UI.Interfaces.Navigation;

public interface INavigationPage
{
    string Title { get; }

    FASymbol Icon { get; }

    FASymbol SelectedIcon => Icon;

    bool IsSelected { get; set; }
}
