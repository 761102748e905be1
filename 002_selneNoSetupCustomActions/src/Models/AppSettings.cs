/*
 * Plain mutable settings classes form one tree rooted at AppSettings, with GatewaySettings
 * grouping the server, Orbix and proxy sections and Logging holding a single default level string.
 */
namespace selneNo.Domain.Settings
{
    /// <summary>
    /// Each section property is null until assigned, so reading a deep path such as
    /// GatewaySettings.ProxySettings.Host needs every level along it to be set first.
    /// </summary>
    public class AppSettings
    {
        public Logging Logging { get; set; }
        public GatewaySettings GatewaySettings { get; set; }
    }
    public class Logging
    {
        public LogLevel LogLevel { get; set; }
    }
    public class LogLevel
    {
        public string Default { get; set; }
    }
    public class GatewaySettings
    {
        public ServerSettings ServerSettings { get; set; }
        public OrbixSettings OrbixSettings { get; set; }
        public ProxySettings ProxySettings { get; set; }
    }

    public class ServerSettings
    {
        /// <summary>
        /// Zero unless assigned, like CacheDiskSizeInGb, and the flags below start false.
        /// </summary>
        public int Port { get; set; }
        public bool ReuseSocket { get; set; }
        public bool EnableConnectionPool { get; set; }
        public bool EnableCache { get; set; }
        public int CacheDiskSizeInGb { get; set; }
        public bool UseAsSystemProxy { get; set; }
    }

    public class OrbixSettings
    {
        public string BaseUrl { get; set; }
        public string AgentName { get; set; }
        public string HostType { get; set; }
        public string WorkFolder { get; set; }
        public string TenantName { get; set; }
        public string OrganizationId { get; set; }

    }

    /// <summary>
    /// No member of this class checks its values, so an empty Host or a non-numeric Port is
    /// accepted here.
    /// </summary>
    public class ProxySettings
    {
        public bool Enabled { get; set; }
        public string Host { get; set; }
        /// <summary>
        /// Kept as text; the gateway parses it with int.Parse.
        /// </summary>
        public string Port { get; set; }
        /// <summary>
        /// Both credentials are held as plain strings in this class.
        /// </summary>
        public string Username { get; set; }
        public string Password { get; set; }
    }
}
