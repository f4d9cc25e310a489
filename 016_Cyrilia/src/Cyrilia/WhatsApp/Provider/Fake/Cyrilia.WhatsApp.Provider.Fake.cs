namespace Cyrilia.WhatsApp.Provider.Fake
{
    using System;
    using System.Threading;
    using System.Threading.Tasks;
    using Cyrilia.WhatsApp.Provider.Abstractions;

    public sealed class AlwaysEnabledProviderFeatureSource : IProviderFeatureSource
    {
        /// <summary>
        /// featureCode is ignored, so the answer is true for any code, null included, unless the
        /// token is already cancelled, in which case the call throws instead.
        /// </summary>
        public ValueTask<bool> HasFeatureAsync(string featureCode, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            return new ValueTask<bool>(true);
        }
    }

    public sealed class AlwaysReadyProviderReadiness : IProviderReadiness
    {
        /// <summary>
        /// The answer is true on every call, and only an already-cancelled token changes the
        /// outcome, by throwing.
        /// </summary>
        public ValueTask<bool> IsReadyAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            return new ValueTask<bool>(true);
        }
    }

    public sealed class FakeWhatsAppProvider : IWhatsAppProvider, IWhatsAppProviderTextSender, IWhatsAppProviderExtendedSender
    {
        /// <summary>
        /// Called with device id, recipient and text. Both text sends and file sends use it as a
        /// fallback, and file sends pass the caption, or the file name if the caption is null, as
        /// the third argument.
        /// </summary>
        public Func<
            string,
            string,
            string,
            ProviderSendResult
        > Behavior { get; set; }

        /// <summary>
        /// Consulted first by the request-based text send, and a null return from it falls through
        /// to Behavior.
        /// </summary>
        public Func<
            ProviderTextSendRequest,
            ProviderSendResult
        > TextBehavior { get; set; }

        /// <summary>
        /// Only SendVCardAsync consults this delegate, and Behavior is never used for vCards.
        /// </summary>
        public Func<
            ProviderVCardSendRequest,
            ProviderSendResult
        > VCardBehavior { get; set; }

        public Task<ProviderSendResult> SendTextAsync(
            string deviceId,
            string recipient,
            string text,
            CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // A null delegate and a null delegate result both yield the default success, whose id
            // is a GUID in "N" format: 32 hex digits with no hyphens.
            return Task.FromResult(
                Behavior?.Invoke(
                    deviceId,
                    recipient,
                    text
                ) ?? new ProviderSendResult(
                    true,
                    ProviderResultClass.Success,
                    Guid.NewGuid()
                        .ToString("N")
                )
            );
        }

        public Task<ProviderSendResult> SendTextAsync(
            ProviderTextSendRequest request,
            CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // The order is TextBehavior, then Behavior with the request's fields, then the default
            // success, so setting only Behavior also drives group sends.
            return Task.FromResult(
                TextBehavior?.Invoke(request)
                ?? Behavior?.Invoke(
                    request.DeviceId,
                    request.Recipient,
                    request.Text
                )
                ?? new ProviderSendResult(
                    true,
                    ProviderResultClass.Success,
                    Guid.NewGuid()
                        .ToString("N")
                )
            );
        }

        public Task<ProviderSendResult> SendGroupTextAsync(
            string deviceId,
            string groupId,
            string text,
            string referenceId,
            int priority,
            string replyMessageId,
            CancellationToken cancellationToken)
        {
            // Wraps the arguments as a group-kind request, so cancellation and the choice of
            // delegate come from the request-based overload.
            return SendTextAsync(
                new ProviderTextSendRequest(
                    deviceId,
                    ProviderRecipientKind.Group,
                    groupId,
                    text,
                    referenceId,
                    priority,
                    replyMessageId
                ),
                cancellationToken
            );
        }

        public Task<ProviderSendResult> SendFileAsync(
            ProviderFileSendRequest request,
            CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // For example, a file with a null caption and name "a.pdf" passes "a.pdf" as the text
            // argument to Behavior.
            return Task.FromResult(
                Behavior?.Invoke(
                    request.DeviceId,
                    request.Recipient,
                    request.Caption ?? request.FileName
                ) ?? new ProviderSendResult(
                    true,
                    ProviderResultClass.Success,
                    Guid.NewGuid()
                        .ToString("N")
                )
            );
        }

        public Task<ProviderSendResult> SendStickerAsync(
            ProviderFileSendRequest request,
            CancellationToken cancellationToken)
        {
            // Stickers get the same Behavior call and default result as files.
            return SendFileAsync(request, cancellationToken);
        }

        public Task<ProviderSendResult> SendVCardAsync(
            ProviderVCardSendRequest request,
            CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            return Task.FromResult(
                VCardBehavior?.Invoke(request)
                ?? new ProviderSendResult(
                    true,
                    ProviderResultClass.Success,
                    Guid.NewGuid()
                        .ToString("N")
                )
            );
        }
    }
}
