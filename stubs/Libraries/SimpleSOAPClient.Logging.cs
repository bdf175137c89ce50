// Stand-in for SimpleSOAPClient's call loggers and the TG metrics logger.
using System;
using System.IO;
using Serilog;

namespace SimpleSOAPClient.Logging
{
  public interface ISoapCallLogger
  {
    void Log(SoapCallInfo info, string request, string response, TimeSpan elapsed);
  }

  public class SoapCallInfo
  {
    public string FunctionName { get; set; }

    public string SessionId { get; set; }

    public string MessageId { get; set; }

    public int Sequence { get; set; }

    public string CallContextId { get; set; }
  }

  public class SoapCallFileLogger : ISoapCallLogger
  {
    readonly string _folder;

    public SoapCallFileLogger(string folder)
    {
      _folder = folder;
    }

    public void Log(SoapCallInfo info, string request, string response, TimeSpan elapsed)
    {
      Directory.CreateDirectory(_folder);
      var name = $"{DateTime.UtcNow:yyyyMMdd-HHmmss-fff}-{info.Sequence}-{info.FunctionName}.xml";
      File.WriteAllText(Path.Combine(_folder, name), request + Environment.NewLine + response);
    }
  }
}

namespace SimpleSOAPClient.Logging.TgMetrics
{
  public class SoapCallTgMetricLogger : ISoapCallLogger
  {
    public void Log(SoapCallInfo info, string request, string response, TimeSpan elapsed)
      => Serilog.Log.Debug("SOAP {Function} #{Sequence}: {Elapsed} ms", info.FunctionName, info.Sequence,
        (long)elapsed.TotalMilliseconds);
  }
}
