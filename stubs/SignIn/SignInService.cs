// Stand-in for signing in to the management server that OrbixSettings names: that sign-in service
// is not rebuilt here. It answers success when the installation has a tenant and an organization,
// as the installer's embedded data gives it, and failure otherwise.
using selneNo.Domain.Settings;

namespace selneNo.SignIn;

public static class SignInService
{
    public static bool SignIn(OrbixSettings orbixSettings)
    {
        return !string.IsNullOrEmpty(orbixSettings.TenantName) && !string.IsNullOrEmpty(orbixSettings.OrganizationId);
    }
}
