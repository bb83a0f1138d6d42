/*
 * Holds a user's profile fields plus extra named values that are added in a chain and read back as
 * a dynamic object.
 */
using System.Dynamic;

namespace TELTATRO.MobileInfrastructure.Core.Identity;

public sealed class UserRecord
{
    public string? ID { get; set; }
    public string? UserName { get; set; }
    public string? Email { get; set; }
    public string? PhoneNumber { get; set; }
    public bool IsLocked { get; set; }
    public string? FirstName { get; set; }
    public string? LastName { get; set; }

    private readonly Dictionary<string, object> _additionalFields = new();
    /// <summary>
    /// Each read builds a new ExpandoObject from the dictionary, so members added to the returned
    /// object are not kept on this record.
    /// </summary>
    public ExpandoObject AdditionalFields
    {
        get
        {
            var expando = new ExpandoObject();
            ICollection<KeyValuePair<string, object>> expandoEntries = expando;
            foreach (var kvp in _additionalFields)
            {
                expandoEntries.Add(kvp);
            }
            return expando;
        }
    }

    public UserRecord AddAdditionalField(string fieldName, object value)
    {
        // A duplicate field name makes Dictionary.Add throw; returning this lets calls be chained.
        _additionalFields.Add(fieldName, value);
        return this;
    }
}
