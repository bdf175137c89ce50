/*
 * Defines the XML-serialized request and response shapes for the WEX payment SOAP service, plus a
 * binding that sends them. PaymentServiceSoapBinding passes createPayment and closePayment through
 * a SoapClient to Url, with Namespace used for both the serialized request and the deserialized
 * response, so both must match the service. A createPayment carries credentials, amount, validity
 * dates and a Customer with its Address; its response returns the card number, check digit and
 * expiry as strings. A closePayment names a payment by UniqueId.
 */
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using System.Xml.Serialization;
using SimpleSOAPClient;
using SimpleSOAPClient.Logging;

namespace webservices.Wex
{
  public class PaymentServiceSoapBinding
  {
    public const string Namespace = "http://www.wexeurope.com/payment/service";

    /// <summary>
    /// This default endpoint is used unless Url is set before a call.
    /// </summary>
    public string Url { get; set; } = "http://demo.universal-api.wexeurope.com/payment/service";

    public Task<createPaymentResponse> CreatePaymentAsync(SoapClient client, createPayment request, SoapCallInfo info,
      XElement[] headers, CancellationToken ct)
      => client.SendAsync<createPaymentResponse>(Url, Namespace, "createPayment", request, info, headers, ct);

    public Task<closePaymentResponse> ClosePaymentAsync(SoapClient client, closePayment request, SoapCallInfo info,
      XElement[] headers, CancellationToken ct)
      => client.SendAsync<closePaymentResponse>(Url, Namespace, "closePayment", request, info, headers, ct);
  }

  /// <summary>
  /// XmlSerializer uses the class name as the root element name, so renaming this class changes the
  /// operation element that is sent.
  /// </summary>
  public class createPayment
  {
    public string Username { get; set; }

    public string Password { get; set; }

    public string Product { get; set; }

    public string PlatformId { get; set; }

    public string OrgID { get; set; }

    public string Scheme { get; set; }

    public decimal Amount { get; set; }

    /// <summary>
    /// XmlIgnore keeps this flag out of the XML itself; by XmlSerializer's Specified convention,
    /// Amount is written only while this is true, so leaving it false sends no amount at all.
    /// </summary>
    [XmlIgnore]
    public bool AmountSpecified { get; set; }

    public string Currency { get; set; }

    public string ReferenceInformation { get; set; }

    /// <summary>
    /// Both validity dates are plain strings, so the caller decides their text format.
    /// </summary>
    public string ValidFrom { get; set; }

    public string ValidTo { get; set; }

    public string MID { get; set; }

    public bool MultiClear { get; set; }

    /// <summary>
    /// As with AmountSpecified, MultiClear is written only while this flag is true.
    /// </summary>
    [XmlIgnore]
    public bool MultiClearSpecified { get; set; }

    public string GdsCardType { get; set; }

    public Customer Customer { get; set; }
  }

  public class Customer
  {
    public string Title { get; set; }

    public string FirstName { get; set; }

    public string LastName { get; set; }

    public string DateOfBirth { get; set; }

    public string Email { get; set; }

    public string Msisdn { get; set; }

    public Address Address { get; set; }
  }

  public class Address
  {
    /// <summary>
    /// On an array, XmlElement writes each line as a repeated AddressLine element directly under
    /// Address, with no wrapping element.
    /// </summary>
    [XmlElement]
    public string[] AddressLine { get; set; }

    public string Town { get; set; }

    public string Postcode { get; set; }

    public string Country { get; set; }
  }

  /// <summary>
  /// Every field is a string, so expiry parts and codes are not checked as numbers when
  /// deserialized.
  /// </summary>
  public class createPaymentResponse
  {
    public string ResponseCode { get; set; }

    public string Description { get; set; }

    public string UniqueId { get; set; }

    public string CardAccountNumber { get; set; }

    public string CheckDigit { get; set; }

    public string ExpiryYear { get; set; }

    public string ExpiryMonth { get; set; }
  }

  public class closePayment
  {
    public string Username { get; set; }

    public string Password { get; set; }

    public string Product { get; set; }

    public string PlatformId { get; set; }

    public string OrgID { get; set; }

    public string RequestReference { get; set; }

    public string UniqueId { get; set; }
  }

  public class closePaymentResponse
  {
    public string ResponseCode { get; set; }

    public string Description { get; set; }

    public string UniqueId { get; set; }

    public string RequestReference { get; set; }
  }
}
