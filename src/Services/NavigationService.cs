/*
 * Resolves view models from the service provider by type and publishes the current one through
 * CurrentView, raising Navigated after each change.
 */
using SalonManagement.Repositories.Interfaces;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using SalonManagement.Services.Interfaces;

namespace SalonManagement.Services;

public class NavigationService : INavigationService
{
    private readonly IServiceProvider _provider;

    public NavigationService(IServiceProvider provider)
    {
        _provider = provider;
    }

    public object? CurrentView { get; private set; }

    public event EventHandler? Navigated;

    public void NavigateTo<TViewModel>() where TViewModel : class
    {
        NavigateTo(typeof(TViewModel));
    }

    public void NavigateTo(Type viewModelType)
    {
        // GetRequiredService throws when the type is not registered, and CurrentView then stays
        // unchanged.
        var vm = _provider.GetRequiredService(viewModelType);
        NavigateTo(vm);
    }

    public void NavigateTo(object viewModel)
    {
        // There is no same-view check, so every call replaces CurrentView and raises Navigated.
        CurrentView = viewModel;
        Navigated?.Invoke(this, EventArgs.Empty);
    }
}
