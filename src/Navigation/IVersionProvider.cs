/*
 * Exposes one method that returns a version as a string.
 */
namespace TELTATRO.MobileInfrastructure.Navigation;

public interface IVersionProvider
{
    string GetVersion();
}
