using System.ComponentModel.DataAnnotations;

namespace TELTATRO.MobileInfrastructure.Core.DeviceSetup;

/// <summary>
/// Model for storing device registration data.
/// Returned from the view model and stored in secure storage.
/// </summary>
public class LocalDeviceRegistration
{
    [Required]
    [Display(Name = "Company Code")]
    public string TenantCode { get; set; }

    [Required]
    [Display(Name = "Device Code")]
    public string DeviceCode { get; set; }

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Whitespace-only codes still count as valid here, even though AsDictionary trims them.
    /// </summary>
    public bool IsValid()
    {
        return !string.IsNullOrEmpty(TenantCode) && !string.IsNullOrEmpty(DeviceCode);
    }

    public IDictionary<string, string> AsDictionary()
    {
        // Codes are trimmed and nulls become "". CreatedAt uses the round-trip "O" format.
        return new Dictionary<string, string>
        {
            { "TenantCode", TenantCode?.Trim() ?? "" },
            { "DeviceCode", DeviceCode?.Trim() ?? "" },
            { "CreatedAt", CreatedAt.ToString("O") }
        };
    }
}
