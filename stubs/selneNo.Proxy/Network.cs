// Stand-in for the proxy engine's certificate settings. The stand-in decrypts no TLS, so it makes
// no certificates and trusts none: these are kept as plain settings and change nothing on the
// machine.
namespace selneNo.Proxy.Network;

public enum CertificateEngine
{
    DefaultWindows
}

public class CertificateManager
{
    public CertificateEngine CertificateEngine { get; set; }

    public bool SaveFakeCertificates { get; set; }

    public string? PfxPassword { get; set; }

    public string? PfxFilePath { get; set; }

    public bool RootCertificateTrustedAsAdmin { get; private set; }

    public void TrustRootCertificateAsAdmin(bool trust)
    {
        RootCertificateTrustedAsAdmin = trust;
    }
}
