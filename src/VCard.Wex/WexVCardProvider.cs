/*
 * Issues and closes virtual payment cards through a SOAP payment service. The constructor copies
 * every setting from the provider configuration into read-only fields. Each operation then builds
 * a fresh SOAP client and binding, fills a request from those fields, and sends it with call
 * metadata whose sequence number comes from a shared counter. Issuing sends createPayment with
 * fallback customer details, saves a new VirtualCard when the success code comes back, and turns
 * exceptions into readable text through GetErrorFromException. Cancelling sends closePayment
 * through WexCancel, after which CancelCardAsync stamps and saves the card, and TestConnection
 * reuses closePayment with fixed identifiers as a probe.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using Serilog;
using Serilog.Events;
using SimpleSOAPClient;
using SimpleSOAPClient.Exceptions;
using SimpleSOAPClient.Helpers;
using SimpleSOAPClient.Logging;
using SimpleSOAPClient.Logging.TgMetrics;
using TG.DataFabric;
using TG.Helpers;
using TG.Messaging.Systemd;
using VCard.Configuration;
using WebLog.Archived;
using webservices.Wex;

namespace VCard.Wex
{
  /// <summary>
  /// Plugs into VCardProviderBase through the overrides below; OnIssueCardAsync and CancelCardAsync
  /// carry the two card operations.
  /// </summary>
  public class WexVCardProvider : VCardProviderBase
  {
    /// <summary>
    /// Credentials, product and platform identifiers go into every request body, for both
    /// createPayment and closePayment.
    /// </summary>
    readonly string _userName; 
    readonly string _password; 
    readonly string _product;
    readonly string _platformId;

    // Credit template data
    readonly string _orgId;

    // Prepaid template data
    readonly string _countryCode;
    /// <summary>
    /// Serves both as the provider's CurrencyCode property and as the Currency of each
    /// createPayment request.
    /// </summary>
    readonly string _currencyCode;
    readonly string _customerTitle;
    readonly string _customerFirstName;
    readonly string _customerLastName;
    readonly string _customerMobile;
    readonly string _customerEmail;
    readonly string _customerDateOfBirth;
    readonly string _customerHouse;
    readonly string _customerStreet;
    readonly string _customerCity;
    readonly string _customerPostcode;
    readonly string _customerCountry;
    /// <summary>
    /// Sent as-is in createPayment; nothing here checks its value.
    /// </summary>
    readonly string _gdsCardType;
    /// <summary>
    /// Used twice: parsed into the CardType property, and sent unparsed as the request's Scheme.
    /// </summary>
    readonly string _cardType;

    // Error codes indicate that we have troubles related to business side, not software or communications.
    // Usually it means that balance has not enough funds or card account has old status.
    // Those cases are common for GDS booking service and usually they could be resolved by supporting team.
    readonly string[] _warnErrorCodes = new[] { "WEX-DAT-0050" };

    /// <summary>
    /// Pre-incremented before each SOAP call and passed as Sequence, so the first call of an
    /// instance carries 1. TestConnection, OnIssueCardAsync and WexCancel all advance the same
    /// counter.
    /// </summary>
    int _callCount = 0;
    /// <summary>
    /// When null, each call uses the Url that a freshly constructed binding carries by default.
    /// </summary>
    readonly string _url;

    /// <summary>
    /// The `as` cast yields null for any other configuration type, and the next line then throws
    /// NullReferenceException. So only a WexVCardProviderConfiguration can build this provider.
    /// </summary>
    public WexVCardProvider(string name, string caption, VCardProviderConfiguration configuration)
      : base(name, caption, configuration)
    {
      var conf = configuration as WexVCardProviderConfiguration;
      _product = conf.Product;
      _url = conf.Url;
      _userName = conf.UserName;
      _password = conf.Password;
      _platformId = conf.PlatformId;
      _orgId = conf.OrgId;
      _countryCode = conf.ISOA3CountryCode;
      _currencyCode = conf.CurrencyCode;
      _customerTitle = conf.CustomerTitle;
      _customerFirstName = conf.CustomerFirstName;
      _customerLastName = conf.CustomerLastName;
      _customerMobile = conf.CustomerMobile;
      _customerEmail = conf.CustomerEmail;
      _customerDateOfBirth = conf.CustomerDateOfBirth;
      _customerHouse = conf.CustomerHouse;
      _customerStreet = conf.CustomerStreet;
      _customerCity = conf.CustomerCity;
      _customerPostcode = conf.CustomerPostcode;
      _customerCountry = conf.CustomerCountry;
      _gdsCardType = conf.GdsCardType;
      _cardType = conf.CardType;
    }

    /// <summary>
    /// Falls back to BuyToPay when the configured text is null or names no CardTypeEnum member; the
    /// parse is case-sensitive.
    /// </summary>
    public override CardTypeEnum CardType
      => Enum.TryParse(_cardType, out CardTypeEnum enumVal) ? enumVal : CardTypeEnum.BuyToPay;

    public override string ProviderTypeName => "Wex";

    public override string CurrencyCode => _currencyCode;

    /// <summary>
    /// Every client gets the web-log and metric loggers. A file logger is added only when the
    /// process was started with one of the listed switches, matched exactly, so "-V" or "--Verbose"
    /// does not enable it.
    /// </summary>
    private static SoapClient CreateSoapClient()
    {
      var soapClient = new SoapClient()
        .WithLogger(new WebLogger(new TgWebLogSoapSettings()))
        .WithLogger(new SoapCallTgMetricLogger());

      if (Environment.GetCommandLineArgs().Any(
        a => string.Equals(a, "-v") || string.Equals(a, "--verbose") || string.Equals(a, "-c") || string.Equals(a,
          "--console")))
      {
        soapClient.AddLogger(new SoapCallFileLogger("SoapTrace"));
      }

      return soapClient;
    }

    /// <summary>
    /// Returns true only when the service answers the success code. Any other code, a null
    /// response, or any exception (including cancellation through ct) yields false, and the
    /// exception is dropped.
    /// </summary>
    public async Task<bool> TestConnection(CancellationToken ct)
    {
      try
      {
        using var soapClient = CreateSoapClient();
        var binding = new PaymentServiceSoapBinding
        {
          Url = _url ?? new PaymentServiceSoapBinding().Url
        };

        // These fixed identifiers stand for no real card; only the response code is examined.
        var reference = "11111";
        var uniqueId = "000000000000";
        var request = new closePayment
        {
          RequestReference = reference,
          Product = _product,
          PlatformId = _platformId,
          OrgID = _orgId,
          Username = _userName,
          Password = _password,
          UniqueId = uniqueId,
        };
        // Even this probe advances _callCount, so later calls carry higher sequence numbers.
        var response = await binding.ClosePaymentAsync(soapClient, request, new()
        {
          FunctionName = "ClosePayment",
          SessionId = null,
          MessageId = null,
          Sequence = ++_callCount,
          CallContextId = CallDataContext.ContextId
        }, null, ct).ConfigureAwait(false);
        var resp = response?.ResponseCode;
        if (resp == "WEX-DAT-0000")
        {
          return true;
        }
      }
      catch (Exception)
      {
      }

      return false;
    }

    /// <summary>
    /// Returns Failed with no card unless the service answers the success code. Otherwise the error
    /// info is either the response description or the translated exception text.
    /// </summary>
    protected override async Task<CardIssuanceResult> OnIssueCardAsync(DataContext context, string reference,
      string bookingId, string pnr, decimal amount, DateTime validFrom, DateTime validTo,
      bool multiuse, string accountId, Dictionary<string, object> paymentRegistrationParameters, CancellationToken ct)
    {
      var ret = CardIssuanceResultEnum.Failed;
      VirtualCard card = null;

      string errorInfo = null;
      ILogger log = null;

      try
      {
        log = Log.Logger.ForContext(GetType());
        using var soapClient = CreateSoapClient();
        var binding = new PaymentServiceSoapBinding
        {
          Url = _url ?? new PaymentServiceSoapBinding().Url
        };
        // Dates go out as year-month-day text with dashes, and the time of day is dropped.
        var validFromString = $"{validFrom:yyyy-MM-dd}";
        var validToString = $"{validTo:yyyy-MM-dd}";
        // Customer fields use fixed fallbacks when not configured. Country tries the configured
        // customer country first, then ISOA3CountryCode, then "N/A".
        var request = new createPayment
        {
          Scheme = _cardType,
          AmountSpecified = true,
          Amount = amount,
          Currency = _currencyCode,
          OrgID = _orgId,
          ReferenceInformation = reference,
          ValidFrom = validFromString,
          ValidTo = validToString,
          MID = "Priterel",
          MultiClearSpecified = true,
          MultiClear = multiuse,

          Product = _product,
          PlatformId = _platformId,
          Username = _userName,
          Password = _password,
          GdsCardType = _gdsCardType,

          Customer = new Customer
          {
            Address = new Address
            {
              AddressLine = new[]
              {
                _customerHouse ?? "N/A ",
                _customerStreet ?? "N/A"
              },
              Town = _customerCity ?? "N/A",
              Postcode = _customerPostcode ?? "H000000",
              Country = _customerCountry ?? _countryCode ?? "N/A",
            },
            Email = _customerEmail ?? "VccUser@vcc.example",
            DateOfBirth = _customerDateOfBirth ?? new DateTime(1980, 01, 01).Date.ToString("yyyy-MM-dd"),
            FirstName = _customerFirstName ?? "VccUser",
            LastName = _customerLastName ?? "Priterel",
            Msisdn = _customerMobile,
            Title = _customerTitle,
          },
        };

        // These checks run after the request is built and before it is sent. The `?.` forms skip
        // the check entirely when title, mobile or country is null.
        _userName.NotNull();
        _password.NotNull();
        _product.NotNull();
        _platformId.NotNull();
        _customerTitle?.NotNull();
        _customerFirstName.NotNull();
        _customerLastName.NotNull();
        _customerMobile?.NotNull();
        _customerEmail.NotNull();
        _customerDateOfBirth.NotNull();
        _customerHouse.NotNull();
        _customerStreet.NotNull();
        _customerCity.NotNull();
        _customerPostcode.NotNull();
        _customerCountry?.NotNull();

        // Only amount, currency, dates and GDS card type are logged here; credentials and customer
        // details are left out of this line.
        log.Debug("Wex VCard request sent. Amount:{Amount} {Currency}; ValidFromString:{ValidFom}; ValidToString:{ValidTo}; GdsCardType:{GdsCardType}", amount, _currencyCode, validFromString, validToString, _gdsCardType);

        var response = await binding.CreatePaymentAsync(soapClient, request, new ()
        {
          FunctionName = "CreatePayment",
          SessionId = null,
          MessageId = null,
          Sequence = ++_callCount,
          CallContextId = CallDataContext.ContextId
        }, null, ct).ConfigureAwait(false);
        // A null response leaves responseCode null. That takes the failure branch, translates to
        // the default unknown text, and makes the description fall back to the no-answer message.
        var responseCode = response?.ResponseCode;
        var description = response?.Description ?? "No answer from WEX web-service.";

        if (responseCode == "WEX-DAT-0000")
        {
          // The account number falls back to empty text, but ExpiryYear, ExpiryMonth and UniqueId
          // are read directly. This works because the branch is reached only with a non-null
          // response, since a null response's code never equals the success code.
          card = VirtualCard.New(reference,
            amount,
            validFrom, validTo,
            response?.CardAccountNumber ?? string.Empty,
            response?.CheckDigit,
            response.ExpiryYear,
            response.ExpiryMonth,
            accountId,
            bookingId,
            pnr,
            response.UniqueId,
            "",
            this);

          // ret becomes Ok only after this save. If the save throws, the catch leaves ret as
          // Failed, yet the returned result still carries the created card.
          await card.SaveAsync(context, false, ct).ConfigureAwait(false);

          ret = CardIssuanceResultEnum.Ok;

          // The card's own values go into a destructured "Secrets" property, not into the message
          // template.
          log.ForContext("Secrets", new VirtualCardSecrets(card), true)
             .Information("Wex CreatePayment: UniqueId={UniqueId}; CardId={CardId}; Description={Description}",
                response.UniqueId, card.Id, description);
        }
        else
        {
          // Error codes indicate that we have troubles related to business side, not software or communications.
          // Usually it means that balance has not enough funds or card account has old status.
          // Those cases are common for GDS booking service and usually they could be resolved by supporting team.
          var logLvl = _warnErrorCodes.Any(c => c == responseCode) ? LogEventLevel.Warning : LogEventLevel.Error ;
          // The raw code is translated for the log only, while errorInfo keeps the service's own
          // description. For example, WEX-DAT-0050 is logged at Warning as "Insufficient Funds",
          // and other codes are logged at Error.
          var respInfo = WexResponseCodeEnumHelper.ToHumanString(responseCode);
          log.Write(logLvl, "Wex CreatePayment: Response={Response}; Description={Description}", respInfo, description);

          errorInfo = description; 
        }
      }
      catch (Exception exception)
      {
        // log is still null if the exception came before its assignment, so a logger is created
        // here.
        log = log ?? Log.Logger.ForContext(GetType());
        log.Error(exception, GetType().Name + ".OnIssueCard Error");
        errorInfo = GetErrorFromException(exception);
      }

      return new CardIssuanceResult(ret, errorInfo, card);
    }

    /// <summary>
    /// Maps an exception to a readable message by testing WebException, TimeoutException,
    /// IOException, InvalidOperationException and FaultException, in that order. Each is checked
    /// against the exception itself and then its direct inner exception only, and the first match
    /// wins. An AggregateException's InnerException is its first inner exception, so the aggregate
    /// branch is reached only when that first one matches none of these types.
    /// </summary>
    private static string GetErrorFromException(Exception exception)
    {
      ILogger log = Log.Logger.ForContext(typeof(WexVCardProvider));

      var webEx = exception as WebException ?? exception.InnerException as WebException;
      if (webEx != null)
      {
        log.Verbose(webEx, "Web exception");
        string err;
        // Each case picks a base text; for ProtocolError, the HTTP status may replace it with a
        // more specific one.
        switch (webEx.Status)
        {
          case WebExceptionStatus.Timeout:
            err = "Web access timeout expired.\r\n" + webEx.Message;
            break;
          case WebExceptionStatus.ProtocolError:
            err = "Web protocol error.\r\n" + webEx.Message;
            log.Warning(webEx, "Web protocol error");
            // Without an HttpWebResponse, the generic protocol-error text stays. Otherwise 504 or
            // 408 give "Timeout detected..." with, for example, "GatewayTimeout(504)"; 401 gives
            // the unauthorized text; and 500 gives "Protocol error." followed by
            // "InternalServerError(500)" and the status description.
            if (webEx.Response is HttpWebResponse resp)
            {
              if (resp.StatusCode == HttpStatusCode.GatewayTimeout || resp.StatusCode == HttpStatusCode.RequestTimeout)
              {
                err = $"Timeout detected.\nStatus:{webEx.Status}\n{resp.StatusCode}({(int) resp.StatusCode}): {resp.StatusDescription}";
              }
              else if (resp.StatusCode == HttpStatusCode.Unauthorized)
              {
                err = $"Detected unauthorized access error.\nStatus:{webEx.Status}\n{resp.StatusCode}({(int) resp.StatusCode}): {resp.StatusDescription}";
              }
              else
              {
                err = $"Protocol error.\n{resp.StatusCode}({(int) resp.StatusCode}): {resp.StatusDescription}";
              }
            }
            break;
          case WebExceptionStatus.SecureChannelFailure:
            err = "TLS error detected.";
            // Besides returning the message, both TLS-related statuses signal ShutdownToken.
            ShutdownToken.Signal();
            break;
          case WebExceptionStatus.NameResolutionFailure:
            err = "DNS error detected.";
            break;
          case WebExceptionStatus.TrustFailure:
            err = "TLS error detected. Server certificate cannot be validated.";
            ShutdownToken.Signal();
            break;
          default:
            // Unlisted statuses embed the whole exception text through its ToString, stack trace
            // included.
            err = $"Web error detected. Status:{webEx.Status}\r\n{webEx}";
            break;
        }

        return err;
      }

      var tx = exception as TimeoutException ?? exception.InnerException as TimeoutException;
      if (tx != null)
      {
        var err = "Timeout detected.\r\n" + tx.Message;
        // Timeout, IO and invalid-operation messages are also echoed to standard error; the web
        // and fault branches only log.
        Console.Error.WriteLine(err);
        return err;
      }
      var io = exception as IOException ?? exception.InnerException as IOException;
      if (io != null)
      {
        var err = "IO error detected.\r\n" + io.Message;
        Console.Error.WriteLine(err);
        return err;
      }

      var oe = exception as InvalidOperationException ?? exception.InnerException as InvalidOperationException;
      if (oe != null)
      {
        var err = "Invalid SOAP operation error detected.\r\n" + oe.Message;
        Console.Error.WriteLine(err);
        return err;
      }

      var fa = exception as FaultException ?? exception.InnerException as FaultException;
      if (fa != null)
      {
        log.Verbose(fa, "SOAP fault");
        // The fault's String member supplies the detail text.
        var err = "SOAP fault.\n" + fa.String;
        return err;
      }

      // Each inner exception adds its own message followed by its recursively mapped text. An
      // aggregate with two inner exceptions yields both pairs joined together, and one with none
      // yields an empty string.
      if (exception is AggregateException ae)
      {
        log.Verbose(ae, "AggregateException");
        var err = "";
        foreach (var ae2 in ae.InnerExceptions)
        {
          err += ae2.Message + "\r\n" + GetErrorFromException(ae2);
        }

        return err;
      }

      {
        // Anything unrecognised is logged at Error and returned as a request to report it,
        // followed by the exception message.
        log.Error(exception, "Unpredicted error");
        var err = " Please report this error to the developers. It requires intervention in the system code.\r\n" + exception.Message;
        return err;
      }
    }

    /// <summary>
    /// Sends closePayment for the card. On success it returns the request reference echoed by the
    /// service with an empty error; otherwise it returns null and the description. Exceptions are
    /// not caught here and reach the caller.
    /// </summary>
    public async Task<(string reference, string errorInfo)> WexCancel(VirtualCard card, VCardCancellationReason reason, CancellationToken ct)
    {
      // The request reference is the hash code of the card reference written as decimal text, so
      // it can be negative, for example "-1234".
      var reference = card.CardReference.GetHashCode().ToString();
      var uniqueId = card.ProviderCardReference;

      using var soapClient = CreateSoapClient();
      var binding = new PaymentServiceSoapBinding
      {
        Url = _url ?? new PaymentServiceSoapBinding().Url
      };
      var request = new closePayment
      {
        RequestReference = reference,
        Product = _product,
        PlatformId = _platformId,
        OrgID = _orgId,
        Username = _userName,
        Password = _password,
        UniqueId = uniqueId,
      };
      var response = await binding.ClosePaymentAsync(soapClient, request, new ()
      {
        FunctionName = "ClosePayment",
        SessionId = null,
        MessageId = null,
        Sequence = ++_callCount,
        CallContextId = CallDataContext.ContextId
      }, null, ct).ConfigureAwait(false);
      var responseCode = response?.ResponseCode;
      var description = response?.Description ?? "No answer from WEX web-service.";
      // Both values are replaced by what the response returns. If a success response has a null
      // RequestReference, the method still returns null, which CancelCardAsync treats as failure.
      uniqueId = response?.UniqueId;
      reference = response?.RequestReference;

      if (responseCode == "WEX-DAT-0000")
      {
        var errorInfo = "";
        ILogger logger = Log.Logger.ForContext(typeof(WexVCardProvider));
        logger.Information("WexVCardProvider.WexCancel Reference={Reference}; UniqueId={UniqueId}; CardId={CardId}; Description={Description}", reference, uniqueId, card.Id, description);
        return (reference, errorInfo);
      }

      return (null, description);
    }

    /// <summary>
    /// Returns Ok only when the close succeeds and the updated card saves. Any failure returns
    /// Failed with error text, and no exception escapes.
    /// </summary>
    public override async Task<CardCancelResult> CancelCardAsync(DataContext context, VirtualCard card,
      VCardCancellationReason reason, CancellationToken ct)
    {
      var ret = CardCancelResultEnum.Failed;

      string errorInfo = null;
      ILogger logger = Log.Logger.ForContext(typeof(WexVCardProvider));
      try
      {
        var (reference, error) = await WexCancel(card, reason, ct).ConfigureAwait(false);
        // Appending to a null string yields just the error, so errorInfo ends up as the
        // description on failure and empty on success.
        errorInfo += error;
        if (reference == null)
        {
          return new CardCancelResult(ret, errorInfo);
        }

        // The card is changed in memory before saving, so a failed save leaves these values set on
        // the object while the result reports Failed.
        card.Cancelled = DateTime.UtcNow;
        card.CancelTransactionId = reference;
        logger.Information("Wex: Card {CardNo} ({CardReference}, {ProviderCardReference}) is cancelled due error: {Error}. Cancel transaction id:{CancelTransactionId}",
          card.MaskedCardNumber, card.CardReference, card.ProviderCardReference, errorInfo, card.CancelTransactionId);

        try
        {
          await card.SaveAsync(context, false, ct).ConfigureAwait(false);
          ret = CardCancelResultEnum.Ok;
        }
        catch (Exception cse)
        {
          logger.Error(cse, "Card save error");
          errorInfo = cse.Message;
        }
      }
      catch (Exception cx)
      {
        logger.Error(cx, "WexVCardProvider.OnIssueCard Error");
        errorInfo = cx.Message;
      }

      return new CardCancelResult(ret, errorInfo);
    }

    /// <summary>
    /// Walks the inner-exception chain recursively, appending " --&gt; Type: message" for each
    /// level. For example, "X" with an IOException "a" wrapping a SocketException "b" gives "X
    /// --&gt; IOException: a --&gt; SocketException: b".
    /// </summary>
    internal static string AppendInnerExceptions(string err, Exception ex)
    {
      if (ex.InnerException != null)
      {
        err += " --> " + ex.InnerException.GetType().Name + ": " + ex.InnerException.Message;
        err = AppendInnerExceptions(err, ex.InnerException);
      }

      return err;
    }
  }
}
