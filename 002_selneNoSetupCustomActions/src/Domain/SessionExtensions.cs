/*
 * Named helpers that read and write Windows Installer session properties, including a log that
 * stores each message in its own property.
 */
using Microsoft.Deployment.WindowsInstaller;

namespace selneNo.Setup.CustomActions.Domain
{
    public static class SessionExtensions
    {
        /// <summary>
        /// Static, so one counter is shared by all sessions in the process, giving TEMP_LOG_PROP_0,
        /// TEMP_LOG_PROP_1 and so on across calls.
        /// </summary>
        private static int logCount = 0;

        public static string GetSetupExePath(this Session session)
        {
            return session["AI_SETUPEXEPATH"];
        }

        public static void LogThroughTemporaryPropertyCreation(this Session session, string message)
        {
            session[$"TEMP_LOG_PROP_{logCount++}"] = message;
        }

        public static void MarkCaAsExecuted(this Session session)
        {
            session["CA_ALREADY_EXECUTED"] = "True";
        }

        public static void SetTenant(this Session session, string tenant)
        {
            session["TENANTNAME"] = tenant;
        }

        public static void SetOrganizationId(this Session session, string orgId)
        {
            session["ORGANIZATIONNAME"] = orgId;
        }
    }
}
