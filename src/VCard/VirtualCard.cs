/*
 * VirtualCard holds one issued card. New sets all of its fields at once, and SaveAsync persists it
 * into a DataContext, which supplies its Id. Only the two cancellation properties can be set from
 * outside after creation. VirtualCardSecrets copies the number, the CVC and a combined month/year
 * expiry out of a card.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using TG.DataFabric;

namespace VCard
{
  public class VirtualCard
  {
    /// <summary>
    /// This is zero until the card is first saved; after that it holds whatever number the context
    /// returned.
    /// </summary>
    public long Id { get; private set; }

    public string CardReference { get; private set; }

    public decimal Amount { get; private set; }

    public DateTime ValidFrom { get; private set; }

    public DateTime ValidTo { get; private set; }

    public string CardNumber { get; private set; }

    public string Cvc { get; private set; }

    public string ExpiryYear { get; private set; }

    public string ExpiryMonth { get; private set; }

    public string AccountId { get; private set; }

    public string BookingId { get; private set; }

    public string Pnr { get; private set; }

    public string ProviderCardReference { get; private set; }

    public string HolderName { get; private set; }

    public VCardProviderBase Provider { get; private set; }

    public DateTime? Cancelled { get; set; }

    public string CancelTransactionId { get; set; }

    /// <summary>
    /// Shows only the last four digits, e.g. 5123456789012346 becomes twelve stars followed by
    /// 2346; a number of four or fewer characters is returned unmasked, and a null CardNumber
    /// throws.
    /// </summary>
    public string MaskedCardNumber
      => CardNumber.Length <= 4 ? CardNumber : new string('*', CardNumber.Length - 4) + CardNumber[^4..];

    public static VirtualCard New(string cardReference, decimal amount, DateTime validFrom, DateTime validTo,
      string cardNumber, string cvc, string expiryYear, string expiryMonth, string accountId, string bookingId,
      string pnr, string providerCardReference, string holderName, VCardProviderBase provider)
      => new()
      {
        CardReference = cardReference,
        Amount = amount,
        ValidFrom = validFrom,
        ValidTo = validTo,
        CardNumber = cardNumber,
        Cvc = cvc,
        ExpiryYear = expiryYear,
        ExpiryMonth = expiryMonth,
        AccountId = accountId,
        BookingId = bookingId,
        Pnr = pnr,
        ProviderCardReference = providerCardReference,
        HolderName = holderName,
        Provider = provider,
      };

    /// <summary>
    /// When forceInsert is true, 0 is passed to context.Save instead of the current Id, and Id
    /// becomes whatever Save returns. The work is synchronous, so the returned task is already
    /// complete.
    /// </summary>
    public Task SaveAsync(DataContext context, bool forceInsert, CancellationToken ct)
    {
      Id = context.Save(forceInsert ? 0 : Id, this);
      return Task.CompletedTask;
    }
  }

  public class VirtualCardSecrets
  {
    /// <summary>
    /// Values are copied once here, so later changes to the card are not reflected.
    /// </summary>
    public VirtualCardSecrets(VirtualCard card)
    {
      CardNumber = card.CardNumber;
      Cvc = card.Cvc;
      // The expiry is the month, then a slash, then the year, e.g. 03/2027 for ExpiryMonth 03 and
      // ExpiryYear 2027.
      Expiry = $"{card.ExpiryMonth}/{card.ExpiryYear}";
    }

    public string CardNumber { get; }

    public string Cvc { get; }

    public string Expiry { get; }
  }
}
