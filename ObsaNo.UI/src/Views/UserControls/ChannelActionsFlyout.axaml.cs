/*
 * Menu flyout whose item bindings resolve against the Actions view model. The model is set as the
 * presenter's DataContext when the presenter is created, and again on each opening after Refresh
 * is called.
 */
using System.ComponentModel;
using Avalonia;
using FluentAvalonia.UI.Controls;
using ObsaNo.UI.ViewModels.Common;

namespace ObsaNo.UI.Views.UserControls
{
    public partial class ChannelActionsFlyout : FAMenuFlyout
    {
        public static readonly StyledProperty<ChannelActionsViewModel?> ActionsProperty =
            AvaloniaProperty.Register<ChannelActionsFlyout, ChannelActionsViewModel?>(nameof(Actions));

        public ChannelActionsViewModel? Actions
        {
            get => GetValue(ActionsProperty);
            set => SetValue(ActionsProperty, value);
        }

        public ChannelActionsFlyout() => InitializeComponent();

        private void InitializeComponent() => Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);

        protected override Avalonia.Controls.Control CreatePresenter()
        {
            var presenter = base.CreatePresenter();
            // Actions may still be null here; the opening handler assigns it again later.
            presenter.DataContext = Actions;
            return presenter;
        }

        protected override void OnOpening(CancelEventArgs args)
        {
            // Refresh runs before the DataContext is reassigned and before base opening, so
            // bindings read its results.
            Actions?.Refresh();
            if (Popup.Child is { } child)
            {
                // Reassigned because Actions may have changed since CreatePresenter ran.
                child.DataContext = Actions;
            }
            base.OnOpening(args);
        }
    }
}
