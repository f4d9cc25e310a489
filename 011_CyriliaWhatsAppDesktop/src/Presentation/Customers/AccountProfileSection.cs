namespace Cyrilia.WhatsApp.Desktop.Presentation.Customers;

/// <summary>The account profile exposes one predictable section at a time.</summary>
public enum AccountProfileSection
{
    /// <summary>
    /// Summary is zero, the section an unset field holds.
    /// </summary>
    Summary,
    Phones,
    Operations,
    Groups
}
