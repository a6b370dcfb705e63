/*
 * Provides shared web helpers: the static constructor sets up the URL set and reads a config
 * switch that blocks internet access. DownloadXmlDocument fetches a document on a background task
 * through CreateWebRequest, which applies the system proxy with default credentials. Web failures
 * pass through HandleWebException before being rethrown. HasInternetConnectivity checks the same
 * block switch first.
 */
using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using DRAVEVIO.Robotics.RobotStudio.Diagnostics;
using System.Xml.Linq;
using System.Configuration;
using System.Diagnostics.CodeAnalysis;

namespace RobotStudio.API.Internal
{
  [ExcludeFromCodeCoverage]
  public static class WebHelper
  {
    public static RobotStudioUrl Url { get; private set; } 

    static WebHelper()
    {
      Url = new RobotStudioUrl();
      // Only the value "true", in any letter case, blocks access; a missing key or any other value
      // leaves it allowed.
      _blockInternetAccess = String.Equals(ConfigurationManager.AppSettings.Get("BlockInternetAccess"), "true", StringComparison.OrdinalIgnoreCase);
    }

    public static Task<XDocument> DownloadXmlDocument(string url)
    {
      return Task.Factory.StartNew(delegate()
        {
          try
          {
            using (var sr = new StreamReader(CreateWebRequest(url).GetResponse().GetResponseStream()))
            {
              string content = sr.ReadToEnd();
              try
              {
                // Parse errors are not WebExceptions, so they are logged here and skip
                // HandleWebException.
                return XDocument.Parse(content);
              }
              catch
              {
                if (String.IsNullOrEmpty(content))
                  content = "(empty)";
                // The logged snippet is kept short: for example, a 300-character body becomes its
                // first 250 characters plus "...".
                if (content.Length > 250)
                  content = content.Substring(0, 250)+"...";
                // Carriage returns are dropped and newlines become spaces, so the snippet stays on
                // one log line.
                content = content.Replace("\r", "").Replace("\n", " ");
                ApplicationLogger.LogError("DownloadXmlDocument() parse error: "+content);
                throw;
              }
            }
          }
          catch (WebException wex)
          {
            HandleWebException(wex);
            // Rethrowing after handling makes the returned task fault with the original exception.
            throw;
          }
        });
    }

    private static void HandleWebException(WebException wex)
    {
      // These transient statuses return before any data is added or anything is logged.
      if (wex.Status == WebExceptionStatus.NameResolutionFailure ||
          wex.Status == WebExceptionStatus.Timeout ||
          wex.Status == WebExceptionStatus.ConnectionClosed ||
          wex.Status == WebExceptionStatus.ConnectFailure ||
          wex.Status == WebExceptionStatus.ReceiveFailure)
      {
        // Ignore these exceptions as they can happen for many normal reasons and will just create noise.
        return;
      }

      // The status is attached to the exception's Data so it appears with the logged exception.
      wex.Data["WebExceptionStatus"] = wex.Status.ToString();
      var response = wex.Response as HttpWebResponse;
      if (response != null)
      {
        // Ignore exceptions for certain response codes as they are of little interest and add noise.
        if (response.StatusCode == HttpStatusCode.BadGateway ||
            response.StatusCode == HttpStatusCode.GatewayTimeout ||
            response.StatusCode == HttpStatusCode.ProxyAuthenticationRequired ||
            response.StatusCode == HttpStatusCode.Forbidden)
        {
          return;
        }

        wex.Data["ResponseStatusCode"] = response.StatusCode.ToString();
        wex.Data["StatusDescription"] = response.StatusDescription;
      }
      // Reached for any other status, whether or not an HTTP response is present.
      ApplicationLogger.LogException(wex, false);
    }

    public static WebRequest CreateWebRequest(string url)
    {
      var request = WebRequest.Create(url);
      var proxy = WebRequest.GetSystemWebProxy();
      proxy.Credentials = CredentialCache.DefaultCredentials;
      request.Proxy = proxy;
      var httpRequest = request as HttpWebRequest;
      if (httpRequest != null)
      {
        // Many external sites do not accept the empty User-Agent header that .NET creates by default.
        httpRequest.UserAgent = "Mozilla/4.0 (compatible; MSIE 5.01; Windows NT 5.0)";
      }
      return request;
    }

    public static bool HasInternetConnectivity
    {
      get
      {
        if (_blockInternetAccess)
          return false;

        try
        {
          Win32.InternetConnectionState defaultFlags = 0;
          // Only the return value is used; the connection flags are not read afterwards.
          return Win32.InternetGetConnectedState(ref defaultFlags, 0);
        }
        catch
        {
          // We assume we have connectivity if exception. 
          return true;
        }
      }
    }

    private static bool _blockInternetAccess;
  }
}
