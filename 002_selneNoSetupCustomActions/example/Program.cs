using System;
using Microsoft.Deployment.WindowsInstaller;

namespace selneNo.Setup.CustomActions.Example
{
    /// <summary>
    /// Plays Windows Installer's part: calls the custom action named first with a session holding
    /// the NAME=VALUE properties that follow.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            var session = new Session();
            for (int i = 1; i < args.Length; i++)
            {
                var pair = args[i].Split(new[] { '=' }, 2);
                session[pair[0]] = pair.Length > 1 ? pair[1] : string.Empty;
            }

            var result = typeof(CustomActions).GetMethod(args[0]).Invoke(null, new object[] { session });

            Console.WriteLine($"Result: {result}");
            foreach (var property in session.Properties)
            {
                Console.WriteLine($"{property.Key}={property.Value}");
            }
            session.Messages.ForEach(message => Console.WriteLine($"Log: {message}"));
            return 0;
        }
    }
}
