/*
 * Registers or unregisters the current device, reads its local registration and checks whether a
 * given device ID is active.
 */
namespace TELTATRO.MobileInfrastructure.Core.DeviceSetup;

public interface IDeviceRegistrationManager
{
    Task<bool> RegisterCurrentDevice(LocalDeviceRegistration localDeviceRegistration);

    Task<bool> UnregisterCurrentDevice();

    Task<LocalDeviceRegistration> GetLocalDeviceRegistration();

    Task<bool> IsDeviceActive(string deviceID);
}
