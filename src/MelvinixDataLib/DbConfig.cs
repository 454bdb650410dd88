/*
 * Where Melvinix's database is: the connection string named "Melvinix" in the .config file of the
 * program that hosts the window.
 */
using System;
using System.Configuration;

namespace MelvinixDataLib
{
    public static class DbConfig
    {
        public const string ConnectionName = "Melvinix";

        /// <summary>
        /// Throws when the host's .config file names no such connection, which the window shows as
        /// "No database connection".
        /// </summary>
        public static string MainConnectionString
        {
            get
            {
                ConnectionStringSettings setting = ConfigurationManager.ConnectionStrings[ConnectionName];
                if (setting == null || string.IsNullOrWhiteSpace(setting.ConnectionString))
                    throw new InvalidOperationException("The program's .config file has no \"" + ConnectionName + "\" connection string.");
                return setting.ConnectionString;
            }
        }
    }
}
