// Stand-in for Windows Installer's Session: a real session exists only inside a running Windows
// Installer, so this one keeps the properties and log messages in memory.
using System.Collections.Generic;

namespace Microsoft.Deployment.WindowsInstaller
{
    public class Session
    {
        private readonly Dictionary<string, string> _properties = new Dictionary<string, string>();

        public IReadOnlyDictionary<string, string> Properties => _properties;

        public List<string> Messages { get; } = new List<string>();

        /// <summary>
        /// A property never set reads as the empty string, as in Windows Installer.
        /// </summary>
        public string this[string property]
        {
            get => _properties.TryGetValue(property, out var value) ? value : string.Empty;
            set => _properties[property] = value;
        }

        public void Log(string msg)
        {
            Messages.Add(msg);
        }
    }
}
