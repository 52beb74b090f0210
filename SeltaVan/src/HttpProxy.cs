/*
 * Serves a loopback-only HTTP endpoint on a free port, so the gateway's web pages can read the
 * agent status as JSON and ask for a connect or disconnect. Init picks the port, works out the
 * gateway origin from the configured server, starts the listener and runs the accept loop on a
 * background task. Dispose clears the loop flag and stops the listener. Requests are handled one
 * at a time. The URL path, decoded from Base64 JSON into Options, picks between forwarding a
 * Connect or Disconnect command, refusing the request, or returning the status, which is also what
 * a request with no usable path gets.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace SeltaVan
{
  internal class HttpProxy
  {
    private static readonly string TAG = nameof(HttpProxy);
    /// <summary>
    /// Binding to port 0 makes the operating system assign any free port.
    /// </summary>
    private static readonly IPEndPoint DefaultLoopbackEndpoint = new IPEndPoint(IPAddress.Loopback, port: 0);

    private readonly Logger logger = Logger.Instance;

    private Context context;
    private HttpListener httpListener;
    /// <summary>
    /// Cancelling this token only keeps the task from starting; a loop already running is ended by
    /// keepListening and Stop.
    /// </summary>
    private CancellationTokenSource vpnProxyTask;
    /// <summary>
    /// Read by the accept loop on its background thread and cleared by Dispose.
    /// </summary>
    private bool keepListening = true;
    private string gatewayOrigin;

    public int LocalPort { get; private set; }

    public void Init(Context context)
    {
      this.context = context;
      // The port has to be known before the prefix is built and the listener started.
      LocalPort = GetPort();
      var prefix = $"http://{IPAddress.Loopback}:{LocalPort}/";
      // Only the pages of the gateway that the session logs on to may send commands and read the status.
      gatewayOrigin = new Uri($"https://{context.AppState.Options.Server}").GetLeftPart(UriPartial.Authority);

      httpListener = new HttpListener();
      // Add the prefixes.
      httpListener.Prefixes.Add(prefix);
      // Start the listener
      httpListener.Start();

      this.vpnProxyTask = new CancellationTokenSource();
      Task.Run(() => AcceptConnections(), vpnProxyTask.Token);
    }

    public void Dispose()
    {
      keepListening = false;
      // Stopping the listener ends the wait in GetContext, so the accept loop ends.
      httpListener.Stop();

      if (vpnProxyTask != null)
      {
        vpnProxyTask.Cancel();
        vpnProxyTask = null;
      }
    }

    /// <summary>
    /// Binds a throwaway TCP socket to loopback port 0, reads back the port it was given, and
    /// releases it when the socket is disposed, so the HttpListener can claim that port.
    /// </summary>
    private int GetPort()
    {
      using (var s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
      {
        s.Bind(DefaultLoopbackEndpoint);
        return ((IPEndPoint)s.LocalEndPoint).Port;
      }
    }

    private void AcceptConnections()
    {
      // A request that fails is logged, and the next one is served.
      while (keepListening)
      {
        try
        {
          // Blocks until a request arrives; once the listener is stopped this throws, the catch
          // below logs it, and the loop condition is checked again.
          var ctx = httpListener.GetContext();
          
          //HTTP request
          var request = ctx.Request;
          var response = ctx.Response;

          logger.LogDebug(TAG, "Received " + request.HttpMethod + " request for " + request.RawUrl);

          // A browser preflight gets 204 with the CORS headers that allow the real GET to follow.
          if (request.HttpMethod.Equals("OPTIONS", StringComparison.OrdinalIgnoreCase))
          {
            SendErrorResponse(response, HttpStatusCode.NoContent, "No content", preflight: true);
            continue; // Ignore preflight requests
          }

          if (!request.HttpMethod.Equals("GET", StringComparison.OrdinalIgnoreCase))
          {
            SendErrorResponse(response, HttpStatusCode.MethodNotAllowed, "Method not allowed");
            continue; // Ignore request
          }

          // The raw URL is searched, so the text anywhere in the path or query is enough to match.
          if (request.RawUrl.Contains("favicon.ico"))
          {
            SendErrorResponse(response, HttpStatusCode.NotFound, "File not found");
            continue; // Ignore request favicon.ico
          }

          //Actually get path
          var path = request.Url.GetComponents(UriComponents.Path, UriFormat.UriEscaped);
          // Drops a trailing slash so that it does not reach the Base64 decoder.
          if (path.EndsWith("/")) path = path.Substring(0, path.Length - 1);

          // Get the options
          Options options = null;
          if (!string.IsNullOrWhiteSpace(path))
          {
            try
            {
              // If decoding or parsing fails, or the JSON gives null (ToString then throws), the
              // exception is swallowed and options stays null, so the request is answered as a
              // status check.
              options = Newtonsoft.Json.JsonConvert.DeserializeObject<Options>(Util.Base64Decode(path));
              logger.LogInfo(TAG, options.ToString());
            }
            catch (Exception) { }
          }

          // validate action...
          if (options != null && options.Action != Action.Status)
          {
            // send message...
            var fromGateway = gatewayOrigin.Equals(request.Headers["Origin"], StringComparison.OrdinalIgnoreCase);
            // The hash input is the current user's account domain SID, a dash and the TeamId, so
            // the same user and team always give the same id.
            var appId = Util.GetHash(string.Format("{0}-{1}",
              WindowsIdentity.GetCurrent().User.AccountDomainSid, options.TeamId));
            // fromGateway needs an exact, case-insensitive Origin match; a missing header gives
            // null, which compares false. A Connect or Disconnect from another origin, and every
            // other non-Status action, falls to the default branch and gets 403.
            switch (options.Action)
            {
              case Action.Connect when fromGateway:
              case Action.Disconnect when fromGateway:
                // send the post message...
                AppService.PostMessage(appId, Util.Base64Encode(Newtonsoft.Json.JsonConvert.SerializeObject(options)));

                // return a success response and close connection
                SendErrorResponse(response, HttpStatusCode.NoContent, "Request accepted");
                break;
              default:
                // return a forbidden response and close connection
                SendErrorResponse(response, HttpStatusCode.Forbidden, "Request rejected");
                break;
            }
          } // no valid parameters - process as status check
          else
          {
            AvVpnServiceManager.Instance.RequestStats();

            //Write the response info
            var buffer = Encoding.UTF8.GetBytes(Newtonsoft.Json.JsonConvert.SerializeObject(context.AppState.AgentStatus));
            // Only the gateway origin is allowed to read this JSON in a browser.
            response.AppendHeader("Access-Control-Allow-Origin", gatewayOrigin);
            response.ContentType = "application/json";
            response.ContentLength64 = buffer.Length;
            response.StatusCode = (int)HttpStatusCode.OK;

            //Write http response
            response.OutputStream.Write(buffer, 0, buffer.Length);
            // Closing the output stream sends the response to the client.
            response.OutputStream.Close();
          }
        }
        catch (Exception e)
        {
          logger.LogError(TAG, e);
        }
      }
      // A second Stop after the loop ends; Dispose has normally stopped the listener already.
      httpListener.Stop();
    }

    /// <summary>
    /// Answers with an empty body for every reply except the status JSON, including the 204 answers
    /// that mean success. Each reply is logged at error level with its status code and text.
    /// </summary>
    private void SendErrorResponse(HttpListenerResponse response, HttpStatusCode statusCode, string statusResponse, bool preflight = false)
    {
      logger.LogError(TAG, $"{statusCode}: {statusResponse}");
      response.AppendHeader("Access-Control-Allow-Origin", gatewayOrigin);
      if (preflight)
      {
        response.AppendHeader("Access-Control-Allow-Methods", "GET, OPTIONS");
        // Lets a page on a public origin reach this loopback address under the browser's Private
        // Network Access checks.
        response.AppendHeader("Access-Control-Allow-Private-Network", "true");
        // The browser may reuse the preflight answer for 600 seconds.
        response.AppendHeader("Access-Control-Max-Age", "600");
      }
      response.ContentType = "application/json";
      response.ContentLength64 = 0;
      response.StatusCode = (int)statusCode;
      response.StatusDescription = statusResponse;
      response.OutputStream.Close();
    }
  }
}
