
/*
 * Navigates through Shell without animation, and after each forward navigation waits 100 ms unless
 * the route is in the fast list. The route must equal a listed entry exactly, ignoring case. For
 * example, "Detail?id=1" does not match a listed "detail". GoBack moves up one level with "..".
 */
namespace TELTATRO.MobileInfrastructure.Navigation
{
    public class DINavigationService : IAppNavigator
    {
        private readonly HashSet<string> _fastNavigationPages;

        public DINavigationService(IEnumerable<string>? fastNavigationPages = null)
        {
            // A null list becomes an empty set, so every forward navigation then waits.
            _fastNavigationPages = fastNavigationPages != null
                ? new HashSet<string>(fastNavigationPages, StringComparer.OrdinalIgnoreCase)
                : new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }

        public async Task NavigateTo(string route, IDictionary<string, object>? parameters = null)
        {
            if (parameters != null)
                await Shell.Current.GoToAsync(route, false, parameters);
            else
                await Shell.Current.GoToAsync(route, false);

            // Only apply delay for pages that might have a slow initial load, not for those registered as fast navigation pages
            if (!_fastNavigationPages.Contains(route)) await Task.Delay(100);
        }

        public async Task GoBack()
        {
            await Shell.Current.GoToAsync("..", false);
        }
    }
}
