// Stand-in for TELTATRO.Common.Identity, .SessionState and .Tenancy (the maker's library, served by
// no registry): the user, the session state contract that MauiUserSessionState implements, and
// the tenancy types it takes.
using TELTATRO.Common.Identity;
using TELTATRO.Common.Tenancy;

namespace TELTATRO.Common.Identity
{
    public class UserInfo
    {
        public string UserID { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Email { get; set; }
        public string Username { get; set; }
        public string[] Roles { get; set; }
    }
}

namespace TELTATRO.Common.Tenancy
{
    public class Tenant
    {
    }

    public class DataStoreConfiguration
    {
        public string Name { get; set; }
    }
}

namespace TELTATRO.Common.SessionState
{
    public interface IUserSessionState
    {
        Task<string> GetActiveTenantCode();
        Task<string> GetActiveDataStoreName();
        Task<string> GetActiveSecondaryDataStoreName();
        Task<string> GetUserPropertyValue(string keyName);
        Task<UserInfo> GetActiveUserInfo();
        Task SetActiveTenant(Tenant tenant);
        Task SetActiveTenant(string tenantCode);
        Task SetActiveDataStore(DataStoreConfiguration dataStoreConfiguration);
        Task SetActiveDataStore(string dataStoreName);
        Task SetActiveSecondaryDataStore(DataStoreConfiguration secondaryDataStore);
        Task SetActiveSecondaryDataStore(string secondaryDataStoreName);
        Task DeactivateSecondaryDataStore();
        Task SetUserPropertyValue(string keyName, string value);
        Task DeleteUserProperty(string keyName);
        Task SetActiveUserInfo(UserInfo userInfo);
    }
}
