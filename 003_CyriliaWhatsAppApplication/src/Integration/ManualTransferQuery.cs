/*
 * Optional filters for a manual transfer lookup; every parameter defaults to null.
 */
namespace Cyrilia.WhatsApp.Application.Integration;

public sealed record ManualTransferQuery(
    DateTime? BeforeBusinessDate = null,
    long? BeforeTransferId = null,
    long? ExactTransferId = null);
