// Stand-in for the SimpleSOAPClient library: posts SOAP 1.1 envelopes with HttpWebRequest.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using System.Xml.Serialization;
using SimpleSOAPClient.Exceptions;
using SimpleSOAPClient.Helpers;
using SimpleSOAPClient.Logging;

namespace SimpleSOAPClient
{
  public class SoapClient : IDisposable
  {
    readonly List<ISoapCallLogger> _loggers = new();

    public SoapClient WithLogger(ISoapCallLogger logger)
    {
      AddLogger(logger);
      return this;
    }

    public void AddLogger(ISoapCallLogger logger) => _loggers.Add(logger);

    public async Task<TResponse> SendAsync<TResponse>(string url, string ns, string action, object request,
      SoapCallInfo info, XElement[] headers, CancellationToken ct)
    {
      var envelope = XmlHelpers.ToEnvelope(request.ToXElement(ns), headers).ToString();
      string answer = null;
      var watch = Stopwatch.StartNew();
      var web = WebRequest.CreateHttp(url);
      web.Method = "POST";
      web.ContentType = "text/xml; charset=utf-8";
      web.Headers["SOAPAction"] = action;
      using var abort = ct.Register(web.Abort);
      try
      {
        using (var stream = await web.GetRequestStreamAsync().ConfigureAwait(false))
        {
          await stream.WriteAsync(Encoding.UTF8.GetBytes(envelope), ct).ConfigureAwait(false);
        }

        using var response = await web.GetResponseAsync().ConfigureAwait(false);
        answer = await ReadAsync(response, ct).ConfigureAwait(false);
      }
      catch (WebException ex) when (ex.Response?.ContentType?.StartsWith("text/xml") == true)
      {
        answer = await ReadAsync(ex.Response, ct).ConfigureAwait(false);
      }
      finally
      {
        foreach (var logger in _loggers)
        {
          logger.Log(info, envelope, answer, watch.Elapsed);
        }
      }

      var body = XmlHelpers.FromEnvelope(XElement.Parse(answer));
      if (body.Name == XmlHelpers.Soap + "Fault")
      {
        throw new FaultException((string)body.Element("faultcode"), (string)body.Element("faultstring"));
      }

      return body.ToObject<TResponse>(ns);
    }

    static async Task<string> ReadAsync(WebResponse response, CancellationToken ct)
    {
      using var reader = new StreamReader(response.GetResponseStream());
      return await reader.ReadToEndAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// In this stub, Dispose does nothing, unlike the library's SoapClient, which disposes the
    /// HttpClient it sends through.
    /// </summary>
    public void Dispose()
    {
    }
  }
}

namespace SimpleSOAPClient.Exceptions
{
  public class FaultException : Exception
  {
    public FaultException(string code, string text)
      : base(text)
    {
      Code = code;
      String = text;
    }

    public string Code { get; }

    public string String { get; }
  }
}

namespace SimpleSOAPClient.Helpers
{
  public static class XmlHelpers
  {
    public static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";

    public static XElement ToXElement(this object value, string ns)
    {
      var document = new XDocument();
      using (var writer = document.CreateWriter())
      {
        new XmlSerializer(value.GetType(), ns).Serialize(writer, value);
      }

      return document.Root;
    }

    public static T ToObject<T>(this XElement element, string ns)
    {
      using var reader = element.CreateReader();
      return (T)new XmlSerializer(typeof(T), ns).Deserialize(reader);
    }

    public static XElement ToEnvelope(XElement body, XElement[] headers)
      => new(Soap + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", Soap),
        headers == null ? null : new XElement(Soap + "Header", headers), new XElement(Soap + "Body", body));

    public static XElement FromEnvelope(XElement envelope) => envelope.Element(Soap + "Body").Elements().First();
  }
}
