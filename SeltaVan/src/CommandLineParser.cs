using Newtonsoft.Json;
using System;

namespace SeltaVan
{
    /// <summary>
    /// Reads the agent's command line: either a PritaVioSEM:// or PritaVioWebAgent:// link whose
    /// payload is Base64(JSON(Options)), or typed options.
    /// </summary>
    internal class CommandLineParser
    {
        private static readonly string[] Schemes = { "PritaVioSEM://", "PritaVioWebAgent://" };

        /// <summary>
        /// The first element is the program itself and is skipped.
        /// </summary>
        public Options ParseArguments(string[] args)
        {
            var options = new Options();
            for (int i = 1; i < args.Length; i++)
            {
                string arg = args[i];
                string link = Array.Find(Schemes, s => arg.StartsWith(s, StringComparison.OrdinalIgnoreCase));
                // A link ends parsing: switches before it are dropped unless the payload is empty,
                // and switches after it are ignored.
                if (link != null)
                {
                    // Browsers may add a trailing slash or escape the padding of the payload.
                    string payload = Uri.UnescapeDataString(arg.Substring(link.Length)).TrimEnd('/');
                    // A payload that deserializes to null falls back to the options gathered from
                    // earlier arguments.
                    return JsonConvert.DeserializeObject<Options>(Util.Base64Decode(payload)) ?? options;
                }
                // The value is the next argument, or null at the end. Switches that take a value
                // skip it with i++.
                string value = i + 1 < args.Length ? args[i + 1] : null;
                // Leading dashes and slashes are stripped and case is ignored, so -Server,
                // --server and /server are alike. Unknown switches are ignored, and their value is
                // then read as the next switch.
                switch (arg.TrimStart('-', '/').ToLowerInvariant())
                {
                    case "h":
                    case "?":
                    case "help":
                        options.Help = true;
                        break;
                    case "v":
                    case "version":
                        options.Version = true;
                        break;
                    case "legacymode":
                        options.LegacyMode = true;
                        break;
                    case "agentlessmode":
                        options.AgentlessMode = true;
                        break;
                    case "action":
                        // Enum.TryParse also accepts numbers, so IsDefined turns a number outside
                        // Action, such as "99", into Action.Unknown.
                        options.Action = Enum.TryParse(value, true, out Action action) && Enum.IsDefined(typeof(Action), action) ? action : Action.Unknown;
                        i++;
                        break;
                    case "server":
                        options.Server = value;
                        i++;
                        break;
                    case "teamid":
                        options.TeamId = value;
                        i++;
                        break;
                    case "gtoservice":
                        options.GTOService = value;
                        i++;
                        break;
                    case "loglevel":
                        // Takes a name or a number. Unlike action, a number is not checked against
                        // the defined levels, and unparseable text gives 0.
                        options.LogLevel = Enum.TryParse(value, true, out LogLevel logLevel) ? logLevel : 0;
                        i++;
                        break;
                    case "logfile":
                        options.LogFile = value;
                        i++;
                        break;
                    case "useragent":
                        options.UserAgent = value;
                        i++;
                        break;
                    case "title":
                        options.Title = value;
                        i++;
                        break;
                }
            }
            return options;
        }

        public void ShowHelp()
        {
            // Verbatim interpolated string: the line breaks and spacing below print exactly as
            // written.
            Console.WriteLine($@"{Util.GetAppTitle()} {Util.GetAppVersion()}

Usage: {Util.GetAssemblyName()} [options]
       {Util.GetAssemblyName()} PritaVioSEM://<Base64(JSON(options))>

  --action <action>      Connect, Disconnect, Status, Install, SetLogLevel, ClearLogs, ExportLogs, UI
  --server <host[:port]> gateway to connect to
  --teamid <id>          team (logon) id
  --gtoservice <host>    service that takes over when the gateway is busy
  --loglevel <level>     Fatal, Error, Warn, Info, Debug (or 0-5)
  --logfile <file.zip>   where ExportLogs writes the logs
  --useragent <text>     user agent of the browser that started the session
  --title <text>         title of the browser's page
  --legacymode           report status the legacy way
  --agentlessmode        do not start the access agents
  --help                 show this help
  --version              show the version");
        }

        public void ShowVersion()
        {
            Console.WriteLine($"{Util.GetAppTitle()} {Util.GetAppVersion()}");
        }
    }
}
