/*
 * Navigates to a route with optional named parameters, or goes back.
 */
namespace TELTATRO.MobileInfrastructure.Navigation;

public interface IAppNavigator
{
    Task NavigateTo(string route, IDictionary<string, object?>? parameters = null);
    Task GoBack();
}
