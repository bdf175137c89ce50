/*
 * Declares the outcome types that providers return: enums for card type, issue and cancel results
 * and the cancellation reason, and two immutable result classes that pair a result with error
 * text, with the issue result also carrying the card.
 */
namespace VCard
{
  public enum CardTypeEnum
  {
    BuyToPay,
  }

  public enum CardIssuanceResultEnum
  {
    Failed,
    Ok,
  }

  public enum CardCancelResultEnum
  {
    Failed,
    Ok,
  }

  public enum VCardCancellationReason
  {
    Manual,
  }

  public class CardIssuanceResult
  {
    public CardIssuanceResult(CardIssuanceResultEnum result, string errorInfo, VirtualCard card)
    {
      Result = result;
      ErrorInfo = errorInfo;
      Card = card;
    }

    public CardIssuanceResultEnum Result { get; }

    public string ErrorInfo { get; }

    public VirtualCard Card { get; }
  }

  public class CardCancelResult
  {
    public CardCancelResult(CardCancelResultEnum result, string errorInfo)
    {
      Result = result;
      ErrorInfo = errorInfo;
    }

    public CardCancelResultEnum Result { get; }

    public string ErrorInfo { get; }
  }
}
