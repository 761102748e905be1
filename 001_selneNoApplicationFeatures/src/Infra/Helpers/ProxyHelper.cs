using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Options;
using selneNo.Domain.Settings;

namespace selneNo.Infra.Helpers;

/// <summary>
/// Reads the upstream proxy settings, whose user and password the installer's EncryptProxy stored
/// encrypted.
/// </summary>
public class ProxyHelper(IOptions<ProxySettings> proxySettings)
{
    private readonly ProxySettings _proxySettings = proxySettings.Value;

    public bool IsProxyEnabled() => _proxySettings.Enabled;

    public ProxySettings GetProxySettings()
    {
        return new ProxySettings
        {
            Enabled = _proxySettings.Enabled,
            Host = _proxySettings.Host,
            Port = _proxySettings.Port,
            Username = Decrypt(_proxySettings.Username),
            Password = Decrypt(_proxySettings.Password)
        };
    }

    /// <summary>
    /// The payload is Base64 of JSON with iv, value and mac. The mac is rebuilt as EncryptProxy
    /// builds it and must match; the key is EncryptProxy's key file. An empty value stays empty.
    /// </summary>
    private static string Decrypt(string payload)
    {
        if (string.IsNullOrEmpty(payload))
        {
            return payload;
        }

        var key = File.ReadAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows),
            "System32", "config", "systemprofile", "AppData", "Roaming", "TORRELIO", "data"));
        var fields = JsonSerializer.Deserialize<Dictionary<string, string>>(Convert.FromBase64String(payload))!;
        var mac = Convert.ToHexStringLower(HMACSHA256.HashData(Encoding.UTF8.GetBytes(key), Encoding.UTF8.GetBytes(fields["iv"] + fields["value"])));
        if (mac != fields["mac"])
        {
            throw new CryptographicException("The proxy credentials' mac does not match.");
        }

        using var aes = Aes.Create();
        aes.Key = Convert.FromBase64String(key);
        return Encoding.UTF8.GetString(aes.DecryptCbc(Convert.FromBase64String(fields["value"]), Convert.FromBase64String(fields["iv"])));
    }
}
