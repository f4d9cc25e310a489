/*
 * Holds a provider's customer details as an immutable record whose identity fields may be null.
 */
using System.Collections.Generic;

namespace Cyrilia.WhatsApp.Provider.Abstractions;

/// <summary>
/// Record equality compares the two lists by reference, not by their contents.
/// </summary>
public sealed record ProviderCustomerInfo(
    long? CustomerId,
    string? MobileNumber,
    string? CompanyName,
    string? FullName,
    IReadOnlyList<string> MobileAccounts,
    IReadOnlyList<string> SubscriptionFeatures);
