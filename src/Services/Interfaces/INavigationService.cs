/*
 * Navigation by view-model type or by instance, exposing CurrentView and a Navigated event.
 */
namespace SalonManagement.Services.Interfaces;

public interface INavigationService
{
    object? CurrentView { get; }
    event EventHandler? Navigated;

    void NavigateTo<TViewModel>() where TViewModel : class;
    void NavigateTo(Type viewModelType);
    void NavigateTo(object viewModel);
}
