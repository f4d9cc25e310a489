/*
 * RequireAsync looks up the stamp's binding in the catalog by identity, schema and key. It throws
 * AccountWorkChangedException with code ACCOUNT_SOURCE_MISMATCH when no row comes back or when any
 * of those three fields differs.
 */
using Cyrilia.WhatsApp.Application.Ports;
using System.Threading;
using System.Threading.Tasks;
namespace Cyrilia.WhatsApp.Application.Accounts;
public static class AccountSourceBindingGuard
{
 /// <summary>
 /// The stamp's OperationId and OperationRevision are not checked here; only the binding is
 /// compared.
 /// </summary>
 public static async Task RequireAsync(IExchangeAccountCatalogReader source,AccountWorkStamp stamp,CancellationToken cancellationToken)
 {var b=stamp.Binding;var current=await source.ReadByKeyAsync(b.SourceIdentity,b.SourceSchema,b.SourceAccountKey,cancellationToken).ConfigureAwait(false);if(current is null||current.SourceIdentity!=b.SourceIdentity||current.SourceSchema!=b.SourceSchema||current.SourceAccountKey!=b.SourceAccountKey)throw new AccountWorkChangedException("ACCOUNT_SOURCE_MISMATCH");}
}
public sealed record AccountTemplateReviewItem(bool IsDocumentRule,string Name,int? Revision,byte Method,byte? Output);
/// <summary>
/// The code passed in becomes the exception's Message.
/// </summary>
public sealed class AccountWorkChangedException(string code):InvalidOperationException(code);
public sealed record AccountWorkStamp(AccountBindingStamp Binding,long? OperationId,long? OperationRevision);
/// <summary>
/// Members take the implicit values 0 to 3 in declaration order, so reordering them changes their
/// numbers.
/// </summary>
public enum AccountOperationAction : byte {Remove,Restore,Copy,Move}
public sealed record AccountOperationItem(long AccountOperationSettingId,string OperationCode,bool IsEnabled,bool ShowBalance,byte PhoneSelectionMode,byte DestinationPolicy,byte ContentMode,byte? RenderFormat,byte[] RowVersion);
