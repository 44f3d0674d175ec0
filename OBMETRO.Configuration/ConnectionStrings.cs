/*
 * Looks up a named connection string and returns its text, failing loudly when it is unusable.
 */
using System.Configuration;

namespace OBMETRO.Configuration
{
    public class ConnectionStrings
    {
        public static string Get(string name)
        {
            ConnectionStringSettings settings = ConfigurationManager.ConnectionStrings[name];
            string connectionString = settings == null ? null : settings.ConnectionString;

            // A missing entry, an empty string and whitespace all raise the same exception, so
            // callers never receive null.
            if (string.IsNullOrWhiteSpace(connectionString))
            {
                throw new ConfigurationErrorsException(string.Format("ConnectionString \"{0}\" not present in web.config. ", name));
            }

            return connectionString;
        }
    }
}
