namespace SeltaVan
{
    /// <summary>
    /// What the agent is asked to do. It comes from the command line, or as Base64(JSON) in a link,
    /// through the agent's pipe or in the path of a browser request.
    /// </summary>
    public class Options
    {
        public Action Action { get; set; }

        public string Server { get; set; }

        public string TeamId { get; set; }

        public string GTOService { get; set; }

        public LogLevel LogLevel { get; set; }

        public string LogFile { get; set; }

        public PortMapping PortMapping { get; set; }

        public string PipeName { get; set; }

        public bool LegacyMode { get; set; }

        public bool AgentlessMode { get; set; }

        public string UserAgent { get; set; }

        public string Title { get; set; }

        public bool Help { get; set; }

        public bool Version { get; set; }

        /// <summary>
        /// Converts to string representation
        /// </summary>
        /// <returns>Options string</returns>
        public override string ToString()
        {
            return $"Action:[{Action}] Server:[{Server}] TeamId:[{TeamId}] GTOService:[{GTOService}] LogLevel:[{LogLevel}] LogFile:[{LogFile}] PortMapping:[{PortMapping}] PipeName:[{PipeName}] LegacyMode:[{LegacyMode}] AgentlessMode:[{AgentlessMode}] UserAgent:[{UserAgent}] Title:[{Title}]";
        }
    }
}
