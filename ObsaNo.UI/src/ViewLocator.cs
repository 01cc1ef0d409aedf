/*
 * Finds the view of a view model by name (PlaylistsPageViewModel -> PlaylistsPageView) among this
 * assembly's controls and takes the view from the container, where the pages and playlist views
 * are registered. Those views are kept between visits, so each is given its view model as its own
 * data context: an inherited one would go null while the view is off screen, and its bindings would
 * clear the view model's state, such as the selected channel.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Microsoft.Extensions.DependencyInjection;

namespace ObsaNo.UI;

public class ViewLocator : IDataTemplate
{
    private readonly IServiceProvider _serviceProvider;
    private readonly Dictionary<Type, Type?> _viewTypes = new();

    public ViewLocator(IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;
    }

    private Type? FindViewType(object? data)
    {
        if (data is null || !data.GetType().Name.EndsWith("ViewModel", StringComparison.Ordinal))
        {
            return null;
        }

        if (!_viewTypes.TryGetValue(data.GetType(), out Type? viewType))
        {
            string viewName = data.GetType().Name[..^"Model".Length];
            viewType = typeof(ViewLocator).Assembly.GetTypes()
                .FirstOrDefault(type => type.Name == viewName && typeof(Control).IsAssignableFrom(type));
            _viewTypes[data.GetType()] = viewType;
        }

        return viewType;
    }

    public bool Match(object? data) => FindViewType(data) is { } viewType
                                       && _serviceProvider.GetService(viewType) is not null;

    public Control? Build(object? param)
    {
        if (FindViewType(param) is not { } viewType || _serviceProvider.GetService(viewType) is not Control view)
        {
            return null;
        }

        view.DataContext = param;
        return view;
    }
}
