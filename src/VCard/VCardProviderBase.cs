/*
 * Abstract base for card providers that keeps the name and caption. Its public IssueCardAsync
 * forwards every argument unchanged to the subclass's OnIssueCardAsync, while cancellation is left
 * entirely abstract.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using TG.DataFabric;
using VCard.Configuration;

namespace VCard
{
  public abstract class VCardProviderBase
  {
    /// <summary>
    /// CreateProvider calls Activator with the arguments name, caption and configuration, so a
    /// derived provider needs a public constructor of exactly that shape.
    /// </summary>
    protected VCardProviderBase(string name, string caption, VCardProviderConfiguration configuration)
    {
      Name = name;
      Caption = caption;
    }

    public string Name { get; }

    public string Caption { get; }

    public abstract CardTypeEnum CardType { get; }

    public abstract string ProviderTypeName { get; }

    public abstract string CurrencyCode { get; }

    /// <summary>
    /// This method is not virtual, so issuing always goes through this entry point;
    /// paymentRegistrationParameters is not read here and is only passed on.
    /// </summary>
    public Task<CardIssuanceResult> IssueCardAsync(DataContext context, string reference, string bookingId,
      string pnr, decimal amount, DateTime validFrom, DateTime validTo, bool multiuse, string accountId,
      Dictionary<string, object> paymentRegistrationParameters, CancellationToken ct)
      => OnIssueCardAsync(context, reference, bookingId, pnr, amount, validFrom, validTo, multiuse, accountId,
        paymentRegistrationParameters, ct);

    protected abstract Task<CardIssuanceResult> OnIssueCardAsync(DataContext context, string reference,
      string bookingId, string pnr, decimal amount, DateTime validFrom, DateTime validTo, bool multiuse,
      string accountId, Dictionary<string, object> paymentRegistrationParameters, CancellationToken ct);

    public abstract Task<CardCancelResult> CancelCardAsync(DataContext context, VirtualCard card,
      VCardCancellationReason reason, CancellationToken ct);
  }
}
