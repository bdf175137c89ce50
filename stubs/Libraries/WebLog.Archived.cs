// Stand-in for the web-log archive: writes each SOAP call to Serilog at Verbose.
using System;
using SimpleSOAPClient.Logging;

namespace WebLog.Archived
{
  public class TgWebLogSoapSettings
  {
  }

  public class WebLogger : ISoapCallLogger
  {
    public WebLogger(TgWebLogSoapSettings settings)
    {
    }

    public void Log(SoapCallInfo info, string request, string response, TimeSpan elapsed)
      => Serilog.Log.Verbose("SOAP {Function} request: {Request}; response: {Response}", info.FunctionName, request,
        response);
  }
}
