/*
 * Templated control that takes any enum value through a two-way SelectedEnum property. Whenever
 * that value's enum type changes, it publishes every member of that type as a read-only list for
 * its template to show.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObsaNo.UI.Views.UserControls.Common
{
    public class EnumComboBox : TemplatedControl
    {
        /// <summary>
        /// Holds the enum type last listed, so UpdateEnumValues can skip rebuilding when the
        /// selection moves within the same type.
        /// </summary>
        private Type _enumType;
        public EnumComboBox()
        {
            // GetObservable emits the current value on subscription as well as each later change,
            // so the list fills as soon as a value is present.
            this.GetObservable(SelectedEnumProperty)
                .Subscribe(_ => UpdateEnumValues());
        }

        private void UpdateEnumValues()
        {
            // A null selection leaves the previous type and list untouched.
            if (SelectedEnum == null)
            {
                return;
            }

            var currentEnumType = SelectedEnum.GetType();
            if (_enumType == currentEnumType)
            {
                return;
            }

            _enumType = currentEnumType;
            // Each member is boxed as Enum and ordered by underlying value. For example,
            // DayOfWeek.Monday yields seven entries, from Sunday to Saturday.
            EnumValues = Enum.GetValues(currentEnumType).Cast<Enum>().ToList();
        }


        public Enum SelectedEnum
        {
            get => GetValue(SelectedEnumProperty);
            set => SetValue(SelectedEnumProperty, value);
        }

        internal IReadOnlyList<Enum> EnumValues
        {
            get => GetValue(EnumValuesProperty);
            private set => SetValue(EnumValuesProperty, value);
        }

        /// <summary>
        /// Two-way by default, so choosing an entry in the template writes back to whatever
        /// SelectedEnum is bound to.
        /// </summary>
        public static readonly StyledProperty<Enum?> SelectedEnumProperty = AvaloniaProperty.Register<EnumComboBox, Enum?>(nameof(SelectedEnum), null, false, BindingMode.TwoWay);

        public static readonly StyledProperty<IReadOnlyList<Enum>> EnumValuesProperty = AvaloniaProperty.Register<EnumComboBox, IReadOnlyList<Enum>>(
            nameof(EnumValues),
            defaultValue: Array.Empty<Enum>(),
            inherits: false,
            defaultBindingMode: BindingMode.OneWay);
    }
}
