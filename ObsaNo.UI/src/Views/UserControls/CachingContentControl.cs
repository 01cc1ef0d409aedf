/*
 * The page host of the main window. Views come from the container as singletons, and the
 * ViewLocator gives each its view model as its own data context, so each page keeps its view, and
 * with it its state, between visits.
 */
using Avalonia.Controls;

namespace ObsaNo.UI.Views.UserControls;

public class CachingContentControl : ContentControl
{
    protected override Type StyleKeyOverride => typeof(ContentControl);
}
