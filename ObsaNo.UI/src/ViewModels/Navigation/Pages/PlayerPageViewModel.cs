/*
 * Navigation entry for the player page, supplying its title, normal and selected icons, and a
 * selection flag.
 */
using ObsaNo.UI.Interfaces.Navigation;
using FluentAvalonia.UI.Controls;

namespace ObsaNo.UI.ViewModels.Navigation.Pages;

public class PlayerPageViewModel : INavigationPage
{
  public FASymbol Icon => FASymbol.Video;
  public FASymbol SelectedIcon => FASymbol.VideoFilled;
  public string Title => "Player";
  public bool IsSelected { get; set; }
}
