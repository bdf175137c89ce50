/*
 * Holds the provider's settings: defaults set in the constructor, a display order and grouping for
 * each property, and an XML import hook. The hook copies a value into the property whose name
 * matches the key. WexVCardProvider reads all of these once, in its constructor.
 */
using System.ComponentModel.DataAnnotations;
using System.Xml.Serialization;
using TG.Helpers;
using VCard.Configuration;

namespace VCard.Wex
{
  public class WexVCardProviderConfiguration : VCardProviderConfiguration
  {
    /// <summary>
    /// The base constructor receives the provider type's full name and a caption. Url, CardType and
    /// GdsCardType start with defaults; every other property starts null, and the provider treats
    /// null customer fields as unset and replaces them with fallbacks.
    /// </summary>
    public WexVCardProviderConfiguration()
      : base(typeof(WexVCardProvider).GetFullName(), "WEX virtual cards")
    {
      Url = "http://demo.universal-api.wexeurope.com/payment/service";
      CardType = "Mastercard";
      GdsCardType = "CA";
    }

    /// <summary>
    /// Order sets the display sequence of the properties; the general settings take positions 1 to
    /// 9.
    /// </summary>
    [Display(Order = 1)]
    public string Url { get; set; }

    [Display(Order = 2)]
    public string UserName { get; set; }

    [Display(Order = 3)]
    public string Password { get; set; }

    [Display(Order = 4)]
    public string Product { get; set; }

    [Display(Order = 5)]
    public string PlatformId { get; set; }

    [Display(Order = 6)]
    public string ISOA3CountryCode { get; set; }

    [Display(Order = 7)]
    public string CurrencyCode { get; set; }

    /// <summary>
    /// This text is parsed into the provider's CardType and also sent as the request's scheme. An
    /// unparsable value changes only the parsed side, which falls back to BuyToPay.
    /// </summary>
    [Display(Order = 8)]
    public string CardType { get; set; }

    [Display(Order = 9)]
    public string GdsCardType { get; set; }

    // Credit template data
    [Display(Order = 10, GroupName = "Credit")]
    public string OrgId { get; set; }

    /// <summary>
    /// The customer details form the Prepaid group at positions 20 to 30, after the Credit group's
    /// OrgId at 10.
    /// </summary>
    [Display(Order = 20, GroupName = "Prepaid")]
    public string CustomerTitle { get; set; }

    [Display(Order = 21, GroupName = "Prepaid")]
    public string CustomerFirstName { get; set; }
    [Display(Order = 22, GroupName = "Prepaid")]
    public string CustomerLastName { get; set; }
    [Display(Order = 23, GroupName = "Prepaid")]
    public string CustomerMobile { get; set; }
    [Display(Order = 24, GroupName = "Prepaid")]

    public string CustomerEmail { get; set; }
    [Display(Order = 25, GroupName = "Prepaid")]
    public string CustomerDateOfBirth { get; set; }
    [Display(Order = 26, GroupName = "Prepaid")]
    public string CustomerHouse { get; set; }
    [Display(Order = 27, GroupName = "Prepaid")]
    public string CustomerStreet { get; set; }
    [Display(Order = 28, GroupName = "Prepaid")]
    public string CustomerCity { get; set; }
    [Display(Order = 29, GroupName = "Prepaid")]

    public string CustomerPostcode { get; set; }
    [Display(Order = 30, GroupName = "Prepaid")]
    public string CustomerCountry { get; set; }

    /// <summary>
    /// The key is matched against property names through nameof, so renaming a property also
    /// renames its import key. Matching is exact and case-sensitive, and unknown keys are ignored
    /// without error. Every property is a string, so values are stored without conversion.
    /// </summary>
    protected override void ApplyXmlImport(string key, string value)
    {
      switch (key)
      {
        case nameof(Url):
          Url = value;
          break;
        case nameof(UserName):
          UserName = value;
          break;
        case nameof(Password):
          Password = value;
          break;
        case nameof(Product):
          Product = value;
          break;
        case nameof(PlatformId):
          PlatformId = value;
          break;
        case nameof(OrgId):
          OrgId = value;
          break;
        case nameof(ISOA3CountryCode):
          ISOA3CountryCode = value;
          break;
        case nameof(CurrencyCode):
          CurrencyCode = value;
          break;
        case nameof(CardType):
          CardType = value;
          break;
        case nameof(GdsCardType):
          GdsCardType = value;
          break;
        case nameof(CustomerTitle):
          CustomerTitle = value;
          break;
        case nameof(CustomerFirstName):
          CustomerFirstName = value;
          break;
        case nameof(CustomerLastName):
          CustomerLastName = value;
          break;
        case nameof(CustomerMobile):
          CustomerMobile = value;
          break;
        case nameof(CustomerEmail):
          CustomerEmail = value;
          break;
        case nameof(CustomerDateOfBirth):
          CustomerDateOfBirth = value;
          break;
        case nameof(CustomerHouse):
          CustomerHouse = value;
          break;
        case nameof(CustomerStreet):
          CustomerStreet = value;
          break;
        case nameof(CustomerCity):
          CustomerCity = value;
          break;
        case nameof(CustomerPostcode):
          CustomerPostcode = value;
          break;
        case nameof(CustomerCountry):
          CustomerCountry = value;
          break;
        }
    }
  }
}
