/*
 * Log severity levels, where Debug is 0 and sits below Info through Critical.
 */
namespace TELTATRO.MobileInfrastructure.Core.Logging.Model;

public enum MobileAppLogLevel
{
    Info = 1,
    Warning = 2,
    Error = 3,
    Critical = 4,
    Debug = 0
}
