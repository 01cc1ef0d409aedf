/*
 * Navigation entry for the player page, supplying its title, normal and selected icons, and a
 * selection flag.
 */
using ObsaNo.UI.Interfaces.Navigation;
using FluentAvalonia.UI.Controls;

namespace ObsaNo.UI.ViewModels.Navigation.Pages;

public class PlayerPageViewModel : INavigationPage
{
  public FASymbol Icon => FASymbol.Tv;
  public FASymbol SelectedIcon => FASymbol.TvFilled;
  public string Title => "Player";
  public bool IsSelected { get; set; }
}
