/*
 * Templated control with no properties or logic; its template alone defines it.
 */
using Avalonia.Controls.Primitives;

namespace ObsaNo.UI.Views.UserControls.Common
{
    public class InitializingControl : TemplatedControl
    {
        public InitializingControl()
        {

        }

    }
}
