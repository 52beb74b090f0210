namespace SeltaVan
{
    /// <summary>
    /// Gateway reply bodies for Newtonsoft.Json. The lowercase property names are the JSON field
    /// names when serialized.
    /// </summary>
    public class APIVersion
    {
        public string version { get; set; }

        public override string ToString()
        {
            return $"version:[{version}]";
        }
    }

    /// <summary>
    /// The error body of a gateway reply.
    /// </summary>
    public class APIException
    {
        public string message { get; set; }

        public override string ToString()
        {
            return $"message:[{message}]";
        }
    }

    public class Agent
    {
        public string agentName { get; set; }

        public Versions versions { get; set; }

        public override string ToString()
        {
            return $"agentName:[{agentName}] versions:[{versions}]";
        }
    }

    public class Versions
    {
        public string windows { get; set; }

        public override string ToString()
        {
            return $"windows:[{windows}]";
        }
    }

    public class ConnectionState
    {
        public string realmName { get; set; }

        public DeviceVpn deviceVpn { get; set; }

        public override string ToString()
        {
            // deviceVpn may be missing from the reply. The null-conditional then prints an empty
            // value instead of throwing.
            return $"realmName:[{realmName}] deviceVpn:[{deviceVpn?.enabled}]";
        }
    }

    public class DeviceVpn
    {
        /// <summary>
        /// False when the reply omits the field.
        /// </summary>
        public bool enabled { get; set; }
    }

    public class LicenseState
    {
        public bool licensed { get; set; }

        public override string ToString()
        {
            return $"licensed:[{licensed}]";
        }
    }
}
