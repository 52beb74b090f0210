using System.Collections.Generic;

namespace SeltaVan
{
    public class PortMapping
    {
        public string name { get; set; }

        public List<Service.Service> services { get; set; }

        public override string ToString()
        {
            return $"name:[{name}] services:[{(services != null ? string.Join(", ", services) : "")}]";
        }
    }

    public class Local
    {
        public string address { get; set; }

        public int port { get; set; }

        public override string ToString()
        {
            return $"{address}:{port}";
        }
    }

    /// <summary>
    /// Compares by value, so a requested remote finds the tunnel already open to it.
    /// </summary>
    public class Remote
    {
        public string address { get; set; }

        public int port { get; set; }

        public override bool Equals(object obj)
        {
            // Addresses compare ordinally and case-sensitively, so host names that differ only in
            // case are different remotes.
            return obj is Remote remote && address == remote.address && port == remote.port;
        }

        public override int GetHashCode()
        {
            // A null address hashes as the empty string, which keeps the hash consistent with
            // Equals for two null addresses.
            return (address ?? "").GetHashCode() ^ port;
        }

        public override string ToString()
        {
            return $"{address}:{port}";
        }
    }
}

namespace SeltaVan.Service
{
    public class Service
    {
        public Local local { get; set; }

        public Remote remote { get; set; }

        public override string ToString()
        {
            return $"local:[{local}] remote:[{remote}]";
        }
    }
}
