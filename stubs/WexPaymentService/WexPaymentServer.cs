// Stand-in for WEX's payment SOAP service: createPayment and closePayment over HttpListener on localhost.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using SimpleSOAPClient.Helpers;
using VCard.Wex;
using webservices.Wex;

namespace WexPaymentService
{
  public class WexPaymentServer : IDisposable
  {
    const string Successful = "WEX-DAT-0000";

    readonly HttpListener _listener = new();
    readonly string _userName;
    readonly string _password;
    readonly Dictionary<string, decimal> _openPayments = new();
    decimal _balance;
    long _lastId;

    public WexPaymentServer(string prefix, string userName, string password, decimal balance)
    {
      _userName = userName;
      _password = password;
      _balance = balance;
      _listener.Prefixes.Add(prefix);
      _listener.Start();
      _ = Task.Run(ServeAsync);
    }

    public static void Main(string[] args)
    {
      var balance = args.Length > 3 ? decimal.Parse(args[3], CultureInfo.InvariantCulture) : 1000m;
      using var server = new WexPaymentServer(args[0], args[1], args[2], balance);
      Console.WriteLine($"WEX payment service stand-in on {args[0]}, balance {balance}; Ctrl+C stops it.");
      Thread.Sleep(Timeout.Infinite);
    }

    async Task ServeAsync()
    {
      while (_listener.IsListening)
      {
        HttpListenerContext context;
        try
        {
          context = await _listener.GetContextAsync().ConfigureAwait(false);
        }
        catch (Exception)
        {
          return;
        }

        XElement answer;
        try
        {
          var request = XmlHelpers.FromEnvelope(XElement.Load(context.Request.InputStream));
          object response = request.Name.LocalName switch
          {
            nameof(createPayment) => Create(request.ToObject<createPayment>(PaymentServiceSoapBinding.Namespace)),
            nameof(closePayment) => Close(request.ToObject<closePayment>(PaymentServiceSoapBinding.Namespace)),
            _ => throw new InvalidOperationException($"Unknown operation {request.Name}"),
          };
          answer = response.ToXElement(PaymentServiceSoapBinding.Namespace);
        }
        catch (Exception ex)
        {
          context.Response.StatusCode = 500;
          answer = new XElement(XmlHelpers.Soap + "Fault", new XElement("faultcode", "soap:Client"),
            new XElement("faultstring", ex.GetBaseException().Message));
        }

        context.Response.ContentType = "text/xml; charset=utf-8";
        XmlHelpers.ToEnvelope(answer, null).Save(context.Response.OutputStream);
        context.Response.Close();
      }
    }

    createPaymentResponse Create(createPayment request)
    {
      var response = new createPaymentResponse();
      response.ResponseCode = Check(request.Username, request.Password, request.AmountSpecified && request.Currency != null);
      if (response.ResponseCode == Successful && request.Amount > _balance)
      {
        response.ResponseCode = "WEX-DAT-0050";
      }

      if (response.ResponseCode == Successful)
      {
        var validTo = DateTime.ParseExact(request.ValidTo, "yyyy-MM-dd", CultureInfo.InvariantCulture);
        response.UniqueId = (++_lastId).ToString("D12");
        response.CardAccountNumber = CardNumber();
        response.CheckDigit = Random.Shared.Next(100, 1000).ToString();
        response.ExpiryYear = validTo.Year.ToString();
        response.ExpiryMonth = validTo.Month.ToString("00");
        _openPayments[response.UniqueId] = request.Amount;
        _balance -= request.Amount;
      }

      response.Description = WexResponseCodeEnumHelper.ToHumanString(response.ResponseCode);
      return response;
    }

    closePaymentResponse Close(closePayment request)
    {
      var response = new closePaymentResponse { UniqueId = request.UniqueId, RequestReference = request.RequestReference };
      response.ResponseCode = Check(request.Username, request.Password, request.UniqueId != null);
      if (response.ResponseCode == Successful && _openPayments.Remove(request.UniqueId, out var amount))
      {
        _balance += amount;
      }

      response.Description = WexResponseCodeEnumHelper.ToHumanString(response.ResponseCode);
      return response;
    }

    string Check(string userName, string password, bool complete)
      => userName != _userName || password != _password ? "WEX-SEC-0010" : complete ? Successful : "WEX-DAT-0080";

    static string CardNumber()
    {
      var digits = "5" + string.Concat(Enumerable.Range(0, 14).Select(_ => Random.Shared.Next(10)));
      var sum = digits.Reverse().Select((c, i) => (c - '0') * (i % 2 == 0 ? 2 : 1)).Sum(d => d > 9 ? d - 9 : d);
      return digits + (10 - sum % 10) % 10;
    }

    public void Dispose() => _listener.Close();
  }
}
