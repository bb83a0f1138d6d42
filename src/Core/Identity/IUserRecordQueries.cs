/*
 * Looks up the currently authenticated user's record, which may be null.
 */
namespace TELTATRO.MobileInfrastructure.Core.Identity;

public interface IUserRecordQueries
{
    Task<UserRecord?> GetCurrentlyAuthenticatedUserRecord();
}
