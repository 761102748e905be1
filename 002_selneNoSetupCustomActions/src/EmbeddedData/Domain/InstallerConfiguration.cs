/*
 * Holds the configuration embedded in a setup executable, converts it to and from JSON with
 * Newtonsoft, and formats it for log lines.
 */
using System;
using Newtonsoft.Json;

namespace selneNo.Setup.CustomActions.EmbeddedData.Domain
{
    public class InstallerConfiguration
    {
        public string InstallationId { get; set; }

        public string Tenant { get; set; }

        /// <summary>
        /// A JSON value that is not a GUID makes FromJson throw; a missing one leaves Guid.Empty.
        /// </summary>
        public Guid OrganizationId { get; set; }

        public string GatewayAddress { get; set; }

        public string ToJson() => JsonConvert.SerializeObject(this);

        public static InstallerConfiguration FromJson(string json)
        {
            return JsonConvert.DeserializeObject<InstallerConfiguration>(json);
        }

        public override string ToString()
        {
            return $"InstId: '{this.InstallationId}', " +
                $"OrgId: '{this.OrganizationId}', " +
                $"Tenant: '{this.Tenant}', " +
                $"Gateway: '{this.GatewayAddress}'.";
        }
    }
}
