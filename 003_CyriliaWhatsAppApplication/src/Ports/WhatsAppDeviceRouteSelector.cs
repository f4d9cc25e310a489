/*
 * Carry a route request by operation, branch and recipient type, the resolved device and session
 * to send from, and a stored route row.
 */
using System;

namespace Cyrilia.WhatsApp.Application.Ports
{
    public sealed record WhatsAppDeviceRouteRequest(string OperationCode,string? BranchReference,Domain.Messaging.RecipientType RecipientType);

    public sealed record WhatsAppDeviceRouteResolution(long WhatsAppDeviceId,long DeviceRouteId,string ProviderSessionId,string SenderAddress,string OperationCode,string BranchScope,int Priority);

    public sealed record WhatsAppDeviceRouteRow(long DeviceRouteId,Guid ProviderSessionId,string SessionName,string SenderAddress,string OperationCode,string BranchScope,byte DestinationType,int Priority,bool IsEnabled,bool IsConnected,byte[] RowVersion)
    {
        /// <summary>
        /// IsEnabled is checked first, so a disabled route shows its disabled label even when
        /// connected.
        /// </summary>
        public string AvailabilityText => !IsEnabled ? "معطّل" : IsConnected ? "متصل" : "غير متصل";
    }
}
