/*
 * Shared EventId constants for provider logging, each pairing a fixed number with its field name
 * through nameof, so log entries can be filtered by a stable id. The numbers sit in the 4300 range
 * and are grouped by area in steps of ten.
 */
using Microsoft.Extensions.Logging;

namespace Cyrilia.WhatsApp.Provider.Abstractions
{
    public static class ProviderLogEvents
    {
        /// <summary>
        /// 4300–4305 cover login and token refresh, each as started, rejected and succeeded.
        /// </summary>
        public static readonly EventId LoginStarted = new EventId(4300, nameof(LoginStarted));
        public static readonly EventId LoginRejected = new EventId(4301, nameof(LoginRejected));
        public static readonly EventId LoginSucceeded = new EventId(4302, nameof(LoginSucceeded));
        public static readonly EventId TokenRefreshStarted = new EventId(4303, nameof(TokenRefreshStarted));
        public static readonly EventId TokenRefreshRejected = new EventId(4304, nameof(TokenRefreshRejected));
        public static readonly EventId TokenRefreshSucceeded = new EventId(4305, nameof(TokenRefreshSucceeded));
        /// <summary>
        /// 4310–4312 cover session operations and discovery.
        /// </summary>
        public static readonly EventId SessionOperationCompleted = new EventId(4310, nameof(SessionOperationCompleted));
        public static readonly EventId SessionOperationFailed = new EventId(4311, nameof(SessionOperationFailed));
        public static readonly EventId SessionDiscoveryCompleted = new EventId(4312, nameof(SessionDiscoveryCompleted));
        /// <summary>
        /// 4320–4323 cover the incoming connection: state changes, failures, gaps and ended
        /// authentication.
        /// </summary>
        public static readonly EventId IncomingConnectionState = new EventId(4320, nameof(IncomingConnectionState));
        public static readonly EventId IncomingConnectionFailed = new EventId(4321, nameof(IncomingConnectionFailed));
        public static readonly EventId IncomingConnectionGap = new EventId(4322, nameof(IncomingConnectionGap));
        public static readonly EventId IncomingAuthenticationEnded = new EventId(4323, nameof(IncomingAuthenticationEnded));
        /// <summary>
        /// 4330–4337 trace an incoming message from receipt through rejection, duplicate or ignore,
        /// processing and acknowledgement, with a failure id for each of the last two. New ids must
        /// not reuse a number already taken here.
        /// </summary>
        public static readonly EventId IncomingMessageReceived = new EventId(4330, nameof(IncomingMessageReceived));
        public static readonly EventId IncomingMessageRejected = new EventId(4331, nameof(IncomingMessageRejected));
        public static readonly EventId IncomingMessageDuplicate = new EventId(4332, nameof(IncomingMessageDuplicate));
        public static readonly EventId IncomingMessageIgnored = new EventId(4333, nameof(IncomingMessageIgnored));
        public static readonly EventId IncomingMessageProcessed = new EventId(4334, nameof(IncomingMessageProcessed));
        public static readonly EventId IncomingMessageAcknowledged = new EventId(4335, nameof(IncomingMessageAcknowledged));
        public static readonly EventId IncomingMessageProcessingFailed = new EventId(4336, nameof(IncomingMessageProcessingFailed));
        public static readonly EventId IncomingMessageAcknowledgementFailed = new EventId(4337, nameof(IncomingMessageAcknowledgementFailed));
    }
}
