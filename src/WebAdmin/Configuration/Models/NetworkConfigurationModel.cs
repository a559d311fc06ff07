/*
 * Holds the network settings: TCP, SSL and UDT port lists, UDP discovery, and an overridden host
 * name. Each port entry carries a deletion flag and works out whether it is bound to the loopback
 * address.
 */
using System.ComponentModel.DataAnnotations;
using System.Collections.Generic;

namespace WebAdmin.Configuration.Models
{
    public class NetworkConfigurationModel
    {
        /// <summary>
        /// IsLocalhost matches only this exact string, so "localhost" or "::1" do not count.
        /// </summary>
        public const string LOCALHOST = "127.0.0.1";
        public List<Port> TcpPorts { get; set; }
        public List<SslPort> SslPorts { get; set; }
        public List<Port> UdtPorts { get; set; }

        public required bool UdpDiscoveryService { get; set; }

        [Display(Name = "Overridden host name")]
        public string OverriddenHostName { get; set; }
    }

    /// <summary>
    /// Shared by the TCP and UDT lists. Port numbers from 1 through 65535 are accepted.
    /// </summary>
    public class Port
    {
        [Required]
        [Display(Name = "Port")]
        [Range(1, 65535,
            ErrorMessage = "Invalid port number")]
        public int PortNumber { get; set; }

        [Display(Name = "Bind address")]
        public string BindTo { get; set; }

        public bool IsDeleted { get; set; }

        /// <summary>
        /// Uses ordinal string equality. A null BindTo gives false.
        /// </summary>
        public bool IsLocalhost { get { return BindTo == NetworkConfigurationModel.LOCALHOST; } }
    }

    /// <summary>
    /// Same as Port, with the path and password of a PFX certificate added.
    /// </summary>
    public class SslPort
    {
        [Required]
        [Display(Name = "Port")]
        [Range(1, 65535,
            ErrorMessage = "Invalid port number")]
        public int PortNumber { get; set; }

        [Display(Name = "Bind address")]
        public string BindTo { get; set; }

        [Display(Name = "Pfx Certificate")]
        public string PfxCertificate { get; set; }

        [Display(Name = "Pfx Password")]
        public string PfxPassword { get; set; }

        public bool IsDeleted { get; set; }

        /// <summary>
        /// Same exact-string check as Port.IsLocalhost.
        /// </summary>
        public bool IsLocalhost { get { return BindTo == NetworkConfigurationModel.LOCALHOST; } }
    }
}
