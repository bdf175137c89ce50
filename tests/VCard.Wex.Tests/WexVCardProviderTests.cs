/*
 * Integration tests for WexVCardProvider that run it against a local WexPaymentServer. xUnit
 * starts a fresh server for each test, with user wexuser, password wexpass and a balance of 1000.
 * Provider builds a provider from wex.xml in the working directory, points Url at that server and
 * can override or remove one setting. IssueAsync issues a fixed 300 card, valid from January to
 * March 2027, into the shared DataContext. Two tests dispose the server partway through to force a
 * call that cannot connect.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using TG.DataFabric;
using WexPaymentService;
using Xunit;

namespace VCard.Wex.Tests
{
  public class WexVCardProviderTests : IDisposable
  {
    readonly DataContext _context = new();
    readonly string _url;
    readonly WexPaymentServer _server;

    public WexVCardProviderTests()
    {
      // Binding port 0 makes the OS pick a free port, which is read and then released so that
      // HttpListener can take it.
      var listener = new TcpListener(IPAddress.Loopback, 0);
      listener.Start();
      // HttpListener prefixes must end in a slash, so the URL keeps the trailing one.
      _url = $"http://localhost:{((IPEndPoint)listener.LocalEndpoint).Port}/payment/service/";
      listener.Stop();
      _server = new WexPaymentServer(_url, "wexuser", "wexpass", 1000);
    }

    public void Dispose() => _server.Dispose();

    WexVCardProvider Provider(string name = null, string value = null)
    {
      var settings = XElement.Load("wex.xml");
      // SetElementValue replaces or adds the element, and a null value removes it, so
      // Provider("CustomerFirstName") drops that setting.
      settings.SetElementValue("Url", _url);
      if (name != null)
      {
        settings.SetElementValue(name, value);
      }

      var configuration = new WexVCardProviderConfiguration();
      configuration.ImportXml(settings);
      return (WexVCardProvider)configuration.CreateProvider("wex");
    }

    /// <summary>
    /// 300 is below the server's 1000 balance, so a second issue in the same test also succeeds and
    /// leaves 400.
    /// </summary>
    Task<CardIssuanceResult> IssueAsync(WexVCardProvider provider)
      => provider.IssueCardAsync(_context, "R1", "B1", "PNR1", 300, new DateTime(2027, 1, 1), new DateTime(2027, 3, 31),
        false, "ACC1", new Dictionary<string, object>(), CancellationToken.None);

    [Fact]
    public void ImportXmlFillsEverySettingAndCreateProviderUsesThem()
    {
      // Every writable property gets an element named after it, with its own name as the text, so
      // any property that ignores its key or stores another value fails the All check.
      var settings = typeof(WexVCardProviderConfiguration).GetProperties().Where(p => p.CanWrite).ToList();
      var configuration = new WexVCardProviderConfiguration();
      configuration.ImportXml(new XElement("Wex", settings.Select(p => new XElement(p.Name, p.Name))));

      Assert.All(settings, p => Assert.Equal(p.Name, p.GetValue(configuration)));
      var provider = Assert.IsType<WexVCardProvider>(configuration.CreateProvider("wex"));
      // The caption cannot come from the imported values, since each of those equals its
      // property's name.
      Assert.Equal(("wex", "WEX virtual cards"), (provider.Name, provider.Caption));
      Assert.Equal(CardTypeEnum.BuyToPay, provider.CardType);
      Assert.Equal("Wex", provider.ProviderTypeName);
      // CurrencyCode echoes the imported setting, which here is the property name itself.
      Assert.Equal("CurrencyCode", provider.CurrencyCode);
    }

    [Fact]
    public async Task IssueSavesTheServiceCard()
    {
      var result = await IssueAsync(Provider());

      Assert.Equal((CardIssuanceResultEnum.Ok, null), (result.Result, result.ErrorInfo));
      var card = result.Card;
      Assert.Same(card, _context.Get<VirtualCard>(card.Id));
      // The first payment on a fresh server gets UniqueId 000000000001, the counter 1 padded to
      // twelve digits, and its expiry follows ValidTo 2027-03-31 as year 2027 and month 03.
      Assert.Equal(("R1", "000000000001", "2027", "03"), (card.CardReference, card.ProviderCardReference,
        card.ExpiryYear, card.ExpiryMonth));
      // The server's card numbers have 16 digits, so the mask is twelve stars followed by four
      // digits.
      Assert.Matches(@"^\*{12}\d{4}$", card.MaskedCardNumber);
      Assert.EndsWith(card.MaskedCardNumber[^4..], card.CardNumber);
    }

    [Fact]
    public async Task IssueFailsWithTheReason()
    {
      // The three failures come from bad credentials, a missing customer first name and a server
      // that is no longer listening.
      var wrongPassword = await IssueAsync(Provider("Password", "wrong"));
      var noFirstName = await IssueAsync(Provider("CustomerFirstName"));
      var provider = Provider();
      // Disposing the server closes its listener, so the next call cannot connect.
      _server.Dispose();
      var noService = await IssueAsync(provider);

      Assert.All(new[] { wrongPassword, noFirstName, noService },
        r => Assert.Equal(CardIssuanceResultEnum.Failed, r.Result));
      Assert.Equal("Invalid username or password", wrongPassword.ErrorInfo);
      Assert.Contains("_customerFirstName", noFirstName.ErrorInfo);
      Assert.StartsWith("Web error detected.", noService.ErrorInfo);
    }

    [Fact]
    public async Task CancelSavesTheCancelledCard()
    {
      var provider = Provider();
      var card = (await IssueAsync(provider)).Card;
      var refusedCard = (await IssueAsync(provider)).Card;

      var cancelled = await provider
        .CancelCardAsync(_context, card, VCardCancellationReason.Manual, CancellationToken.None);
      // The second card exists on the server, but cancelling it goes through a provider with the
      // wrong password, so the card must stay uncancelled.
      var refused = await Provider("Password", "wrong")
        .CancelCardAsync(_context, refusedCard, VCardCancellationReason.Manual, CancellationToken.None);

      // A successful cancel reports an empty ErrorInfo, whereas a successful issue reports null.
      Assert.Equal((CardCancelResultEnum.Ok, ""), (cancelled.Result, cancelled.ErrorInfo));
      Assert.Same(card, _context.Get<VirtualCard>(card.Id));
      Assert.NotNull(card.Cancelled);
      // The test expects the hash code of R1 as text, and .NET randomizes string hash codes per
      // process, so this value differs from one run to the next.
      Assert.Equal("R1".GetHashCode().ToString(), card.CancelTransactionId);
      Assert.Equal((CardCancelResultEnum.Failed, "Invalid username or password"), (refused.Result, refused.ErrorInfo));
      Assert.Null(refusedCard.Cancelled);
    }

    [Fact]
    public async Task TestConnectionNeedsTheServiceAndTheCredentials()
    {
      // The three cases are a working service with valid credentials, a wrong password on a
      // running service, and a disposed server.
      Assert.True(await Provider().TestConnection(CancellationToken.None));
      Assert.False(await Provider("Password", "wrong").TestConnection(CancellationToken.None));
      _server.Dispose();
      Assert.False(await Provider().TestConnection(CancellationToken.None));
    }

    [Theory]
    [InlineData("WEX-DAT-0050", "Insufficient Funds")]
    [InlineData("WEX-XYZ-0000", "Unknown Reposonse")]
    [InlineData(null, "Unknown Reposonse")]
    public void ToHumanStringReadsAResponseCode(string code, string text)
      => Assert.Equal(text, WexResponseCodeEnumHelper.ToHumanString(code));
  }
}
