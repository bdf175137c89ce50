/*
 * Runs a console loop that loads a WEX provider configuration from the XML file named by the first
 * argument, builds the provider from it, then reads commands from standard input one line at a
 * time. RunAsync splits each line on spaces and dispatches it to a connection test, a card issue
 * or a cancellation, and Main prints the text it returns. All commands share one DataContext, so a
 * card issued earlier in the session can later be cancelled by the Id printed for it. The loop
 * ends on end of input, the word quit, or a cancelled shutdown token.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Serilog;
using TG.DataFabric;
using TG.Messaging.Systemd;
using VCard.Wex;

namespace VCard.Example
{
  public static class Program
  {
    const string Usage = "usage: test | issue REFERENCE BOOKING PNR AMOUNT FROM TO MULTIUSE ACCOUNT | cancel CARD_ID | quit";

    public static async Task Main(string[] args)
    {
      Log.Logger = new LoggerConfiguration().MinimumLevel.Debug().WriteTo.Console().CreateLogger();
      var configuration = new WexVCardProviderConfiguration();
      // The settings file must be given as the first argument; without it, indexing args throws
      // before the loop starts.
      configuration.ImportXml(XElement.Load(args[0]));
      // CreateProvider builds whatever type the configuration names, so this cast holds only if
      // that type is WexVCardProvider.
      var provider = (WexVCardProvider)configuration.CreateProvider("wex");
      var context = new DataContext();
      string line;
      while (!ShutdownToken.Token.IsCancellationRequested && (line = Console.ReadLine()) != null && line != "quit")
      {
        try
        {
          // RemoveEmptyEntries drops repeated spaces, so the word counts checked in RunAsync match
          // the visible words.
          Console.WriteLine(await RunAsync(provider, context, line.Split(' ', StringSplitOptions.RemoveEmptyEntries),
            ShutdownToken.Token).ConfigureAwait(false));
        }
        catch (FormatException)
        {
          // Malformed numbers, booleans or dates raise FormatException and print the usage; other
          // exceptions are not caught here and end Main.
          Console.WriteLine(Usage);
        }
      }
    }

    static async Task<string> RunAsync(WexVCardProvider provider, DataContext context, string[] words,
      CancellationToken ct)
    {
      // A blank line yields no words, so the switch sees null and falls through to the usage text.
      switch (words.Length > 0 ? words[0] : null)
      {
        case "test" when words.Length == 1:
          return await provider.TestConnection(ct).ConfigureAwait(false) ? "Connection works" : "Connection failed";
        // Nine words are the command plus eight arguments in usage order, e.g. issue R1 B1 PNR1
        // 300 2027-01-01 2027-03-31 false ACC1.
        case "issue" when words.Length == 9:
          var issued = await provider.IssueCardAsync(context, words[1], words[2], words[3],
            decimal.Parse(words[4], CultureInfo.InvariantCulture), Date(words[5]), Date(words[6]), bool.Parse(words[7]),
            words[8], new Dictionary<string, object>(), ct).ConfigureAwait(false);
          var card = issued.Card;
          // Card details are read only in the Ok branch; any other result prints its name and
          // error text.
          return issued.Result == CardIssuanceResultEnum.Ok
            ? $"Ok: card {card.Id} {card.MaskedCardNumber} expires {card.ExpiryMonth}/{card.ExpiryYear}"
            : $"{issued.Result}: {issued.ErrorInfo}";
        case "cancel" when words.Length == 2:
          var id = long.Parse(words[1], CultureInfo.InvariantCulture);
          // Only cards saved in this run's context are found, and an unknown Id answers without
          // calling the provider.
          if (context.Get<VirtualCard>(id) is not { } found)
          {
            return $"No card {id}";
          }

          var cancelled = await provider.CancelCardAsync(context, found, VCardCancellationReason.Manual, ct)
            .ConfigureAwait(false);
          return $"{cancelled.Result}: {cancelled.ErrorInfo}";
        default:
          return Usage;
      }
    }

    /// <summary>
    /// Dates must match yyyy-MM-dd exactly, e.g. 2027-03-31; anything else throws FormatException,
    /// which prints the usage.
    /// </summary>
    static DateTime Date(string text) => DateTime.ParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture);
  }
}
