/*
 * A saved connection profile with an id, a name, a proxy url, a country and a port. The
 * constructor fills in defaults.
 */
using System;

namespace USExitSwitch
{
    public class ProfileEntry
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string ProxyUrl { get; set; }
        public string Country { get; set; }
        public int Port { get; set; }

        public ProfileEntry()
        {
            // The "N" format gives 32 hex digits with no hyphens, and only the first 8 of them are
            // kept as the id.
            Id = Guid.NewGuid().ToString("N").Substring(0, 8);
            Name = "Profile";
            ProxyUrl = "";
            Country = "us";
            Port = 0;
        }
    }
}
