/*
 * Settings page view model that edits the accent colour held in IAppSettings. The setting is a
 * #RRGGBB string, and null means the system accent is followed. Both bound properties read that
 * one value, and a subscription re-announces both whenever it changes. Unchecking "use system" or
 * choosing a preset writes a hex string, so the colour currently shown becomes an explicit value.
 */
using System;
using System.Collections.Generic;
using System.Reactive.Linq;
using Avalonia;
using Avalonia.Media;
using ObsaNo.UI.Interfaces.Navigation;
using ObsaNo.UI.Interfaces.Services;
using ObsaNo.UI.Reactive;
using FluentAvalonia.UI.Controls;
using ReactiveUI;
using ReactiveUI.SourceGenerators;

namespace ObsaNo.UI.ViewModels.Navigation.Pages;

public partial class SettingsPageViewModel : ViewModelBase, IFooterNavigationPage
{
  private readonly IAppSettings _appSettings;

  public string Title => "Settings";
  public FASymbol Icon => FASymbol.Settings;
  public FASymbol SelectedIcon => FASymbol.SettingsFilled;
  public bool IsSelected { get; set; }

  /// <summary>The app's preset accent colour choices.</summary>
  public IReadOnlyList<Color> PresetAccentColors { get; } =
  [
    Color.Parse("#0078D4"),
    Color.Parse("#6B69D6"),
    Color.Parse("#8764B8"),
    Color.Parse("#E3008C"),
    Color.Parse("#E81123"),
    Color.Parse("#F7630C"),
    Color.Parse("#FFB900"),
    Color.Parse("#10893E"),
    Color.Parse("#00B294"),
    Color.Parse("#767676"),
  ];

  public SettingsPageViewModel(IAppSettings appSettings)
  {
    _appSettings = appSettings;
    // Any change to the stored value, from this page or elsewhere, is observed on
    // UiScheduler.Instance and raises change notifications for both properties, because both are
    // derived from that single setting.
    _appSettings.WhenAnyValue(x => x.AccentColor).ObserveOn(UiScheduler.Instance).Subscribe(_ =>
    {
      this.RaisePropertyChanged(nameof(UseSystemAccentColor));
      this.RaisePropertyChanged(nameof(AccentColor));
    });
  }

  public bool UseSystemAccentColor
  {
    get => _appSettings.AccentColor is null;
    // Setting false stores the colour currently resolved from resources rather than a default, so
    // the shown accent does not jump when the user leaves system mode.
    set => _appSettings.AccentColor = value ? null : ToHex(CurrentAccentColor());
  }

  public Color AccentColor
  {
    // A stored string that fails to parse falls back to the resolved accent, just like null, but
    // UseSystemAccentColor still reports false in that case.
    get => _appSettings.AccentColor is { } hex && Color.TryParse(hex, out Color color) ? color : CurrentAccentColor();
    // ToHex discards the alpha channel, so a semi-transparent colour is stored and read back as
    // opaque.
    set => _appSettings.AccentColor = ToHex(value);
  }

  /// <summary>
  /// Because this goes through the AccentColor setter, choosing a preset also switches system mode
  /// off.
  /// </summary>
  [ReactiveCommand]
  private void SelectPresetAccentColor(Color color) => AccentColor = color;

  /// <summary>
  /// Gets the colour of the application's <c>SystemAccentColor</c> resource for the current theme variant,
  /// or the fallback colour when that resource is not available.
  /// </summary>
  private static Color CurrentAccentColor() =>
    (Application.Current?.TryGetResource("SystemAccentColor", Application.Current.ActualThemeVariant, out object? system) == true
      && system is Color color)
      ? color
      : FallbackAccentColor;

  /// <summary>Formats a colour as uppercase <c>#RRGGBB</c> (the format the settings store).</summary>
  private static string ToHex(Color color) => $"#{color.R:X2}{color.G:X2}{color.B:X2}";

  /// <summary>The accent colour used when no accent resource can be found.</summary>
  private static readonly Color FallbackAccentColor = Color.Parse("#0078D4");
}
