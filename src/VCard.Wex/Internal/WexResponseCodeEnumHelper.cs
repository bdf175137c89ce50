/*
 * Translates the service's response codes, which arrive as strings with dashes, into short
 * readable texts. The string overload turns each dash into an underscore so the text matches an
 * enum member name. It parses that name and passes the member to the enum overload, whose switch
 * holds the texts. Anything that fails to parse falls back to Unknown and so gets the default
 * text.
 */
using System;

namespace VCard.Wex
{
  /// <summary>
  /// Member names mirror the service codes with underscores in place of dashes, so a response
  /// string can be matched to a member by name. Declaration order fixes the numeric values, with
  /// Unknown as zero and WEX_SEC_0010 as one.
  /// </summary>
  public enum WexResponseCodeEnum
  {
    /// <summary>
    /// Unknown has no case of its own in the switch below, so it gets the default text.
    /// </summary>
    Unknown,
    WEX_SEC_0010,
    WEX_SEC_0020,
    WEX_SEC_0030,
    WEX_SEC_0040,
    WEX_SEC_0050,
    WEX_DAT_0000,
    WEX_DAT_0010,
    WEX_DAT_0011,
    WEX_DAT_0020,
    WEX_DAT_0030,
    WEX_DAT_0050,
    WEX_DAT_0060,
    WEX_DAT_0061,
    WEX_DAT_0070,
    WEX_DAT_0071,
    WEX_DAT_0072,
    WEX_DAT_0080,
    WEX_DAT_0081,
    WEX_DAT_0082,
    WEX_DAT_0083,
    WEX_DAT_0090,
    WEX_DAT_0100,
    WEX_DAT_0999,        // Failed.
    WEX_SYS_0999,
    WEX_SYS_0010,
    WEX_SYS_0020,
    WEX_SYS_0030,
  }

  public static class WexResponseCodeEnumHelper
  {
    /// <summary>
    /// Parsing is by name and case-sensitive, and it also accepts numeric text: "5" yields
    /// WEX_SEC_0050, the fifth member after Unknown. For example, "WEX-DAT-0050" becomes
    /// "WEX_DAT_0050" and gives "Insufficient Funds", while "wex-dat-0050", an empty string or null
    /// fail to parse and give the default text.
    /// </summary>
    public static string ToHumanString(string response)
    {
      // The null-conditional stops a null response from throwing here; TryParse then receives null
      // and returns false.
      if (Enum.TryParse(response?.Replace('-', '_'), out WexResponseCodeEnum responseEnum))
        return ToHumanString(responseEnum);

      return ToHumanString(WexResponseCodeEnum.Unknown);
    }

    /// <summary>
    /// Every named member except Unknown has its own text. Unknown, and any numeric value outside
    /// the declared members, reach the default branch.
    /// </summary>
    public static string ToHumanString(WexResponseCodeEnum response)
    {
      switch (response)
      {
        case WexResponseCodeEnum.WEX_SEC_0010:
          return "Invalid username or password";
        case WexResponseCodeEnum.WEX_SEC_0020:
          return "User not authenticated";
        case WexResponseCodeEnum.WEX_SEC_0030:
          return "No Privilege";
        case WexResponseCodeEnum.WEX_SEC_0040:
          return "User not authorised to access the specified account";
        case WexResponseCodeEnum.WEX_SEC_0050:
          return "Security Error, action not allowed";
        case WexResponseCodeEnum.WEX_DAT_0000:
          return "Successful";
        case WexResponseCodeEnum.WEX_DAT_0010:
          return "Not Found";
        case WexResponseCodeEnum.WEX_DAT_0011:
          return "No Available Cards";
        case WexResponseCodeEnum.WEX_DAT_0020:
          return "No such account level or card level user found";
        case WexResponseCodeEnum.WEX_DAT_0030:
          return "User inactive or currently locked";
        case WexResponseCodeEnum.WEX_DAT_0050:
          return "Insufficient Funds";
        case WexResponseCodeEnum.WEX_DAT_0060:
          return "Account not active";
        case WexResponseCodeEnum.WEX_DAT_0061:
          return "Card not active";
        case WexResponseCodeEnum.WEX_DAT_0070:
          return "Order declined due to declined payment";
        case WexResponseCodeEnum.WEX_DAT_0071:
          return "Order declined due to void payment";
        case WexResponseCodeEnum.WEX_DAT_0072:
          return "Order declined due to payment error";
        case WexResponseCodeEnum.WEX_DAT_0080:
          return "Mandatory parameter omitted";
        case WexResponseCodeEnum.WEX_DAT_0081:
          return "Field length exceeded";
        case WexResponseCodeEnum.WEX_DAT_0082:
          return "Field value restrictions violated";
        case WexResponseCodeEnum.WEX_DAT_0083:
          return "Failed Credit Limit Update";
        case WexResponseCodeEnum.WEX_DAT_0090:
          return "Awaiting Approval";
        case WexResponseCodeEnum.WEX_DAT_0100:
          return "Invalid Organisation";
        case WexResponseCodeEnum.WEX_DAT_0999:
          return "Failed";
        case WexResponseCodeEnum.WEX_SYS_0999:
          return "Unspecified Error";
        case WexResponseCodeEnum.WEX_SYS_0010:
          return "Incomplete configuration";
        case WexResponseCodeEnum.WEX_SYS_0020:
          return "Not Yet Implemented";
        case WexResponseCodeEnum.WEX_SYS_0030:
          return "Unavailable At This Time";
        default:
          return "Unknown Reposonse";
      }
    }
  }
}
