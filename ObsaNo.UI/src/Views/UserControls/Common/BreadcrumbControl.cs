/*
 * Templated control exposing two styled properties for its template to bind: a flag and a
 * breadcrumb navigation service. The control adds no behaviour of its own.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using ObsaNo.UI.Interfaces.Services;

namespace ObsaNo.UI.Views.UserControls.Common
{
    public class BreadcrumbControl : TemplatedControl
    {
        public bool ShowFirstBreadcrumbOnSingle
        {
            get => GetValue(ShowFirstBreadcrumbOnSingleProperty);
            set => SetValue(ShowFirstBreadcrumbOnSingleProperty, value);
        }

        /// <summary>
        /// The wrapper is non-nullable, but the backing property is nullable and defaults to null.
        /// Reads made before a value is assigned or bound therefore return null.
        /// </summary>
        public IBreadcrumbNavigationService BreadcrumbNavigationService
        {
            get => GetValue(BreadcrumbNavigationServiceProperty);
            set => SetValue(BreadcrumbNavigationServiceProperty, value);
        }


        /// <summary>
        /// Defaults to false, does not inherit from ancestor controls, and binds one-way by
        /// default.
        /// </summary>
        public static readonly StyledProperty<bool> ShowFirstBreadcrumbOnSingleProperty = AvaloniaProperty.Register<BreadcrumbControl, bool>(nameof(ShowFirstBreadcrumbOnSingle), false, false, BindingMode.OneWay);

        /// <summary>
        /// Passing null as the default means no service is present until one is set or bound.
        /// </summary>
        public static readonly StyledProperty<IBreadcrumbNavigationService?> BreadcrumbNavigationServiceProperty = AvaloniaProperty.Register<BreadcrumbControl, IBreadcrumbNavigationService?>(nameof(BreadcrumbNavigationService),
                defaultValue: null,
                inherits: false,
                defaultBindingMode: BindingMode.OneWay);
    }
}
