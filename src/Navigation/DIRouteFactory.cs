/*
 * Creates Shell pages by resolving the page type from the app's service provider, falling back to
 * its parameterless constructor. If caching is turned on, the first page made through the
 * service-provider path is stored and returned by every later call to this factory instance.
 */
namespace TELTATRO.MobileInfrastructure.Navigation;

public class DIRouteFactory : RouteFactory
{
    private readonly Type _pageType;
    private readonly bool _cacheInstance;
    private Page? _cachedPage;

    public DIRouteFactory(Type pageType, bool cacheInstance = false)
    {
        _pageType = pageType;
        _cacheInstance = cacheInstance;
    }

    public override Element GetOrCreate()
    {
        if (_cacheInstance && _cachedPage != null) return _cachedPage;

        var services = IPlatformApplication.Current?.Services;
        if (services != null)
            return GetOrCreate(services);

        // A page created here is not stored in _cachedPage. Only the service-provider path fills
        // the cache.
        return CreatePageWithDefaultConstructor();
    }

    public override Element GetOrCreate(IServiceProvider? services)
    {
        if (_cacheInstance && _cachedPage != null) return _cachedPage;

        // A null provider sends the call to the parameterless overload. That overload falls back
        // to the constructor rather than calling back with null, so the two cannot recurse
        // endlessly.
        if (services == null)
            return GetOrCreate();

        // A registration that does not produce a Page becomes null through "as", and the
        // parameterless constructor is used instead.
        var resolvedPage = services.GetService(_pageType) as Page;
        if (resolvedPage == null) resolvedPage = CreatePageWithDefaultConstructor();

        // Once cached, this page is reused even if the container registers the page as transient.
        if (_cacheInstance) _cachedPage = resolvedPage;

        return resolvedPage;
    }

    private Page CreatePageWithDefaultConstructor()
    {
        try
        {
            // The "as" cast gives null when the type is not a Page. A type without a parameterless
            // constructor makes Activator throw, and both cases end in the catch below.
            return Activator.CreateInstance(_pageType) as Page
                   ?? throw new InvalidOperationException(
                       $"Could not create page {_pageType.Name}. " +
                       "Register it in the DI container or ensure it has a parameterless constructor.");
        }
        catch (Exception ex)
        {
            // The InvalidOperationException thrown just above is also caught here and rewrapped. The
            // original exception is not kept as InnerException, only its message.
            throw new InvalidOperationException(
                $"Error creating page {_pageType.Name}: {ex.Message}. " +
                "Register it in the DI container or ensure it has a parameterless constructor.");
        }
    }
}
