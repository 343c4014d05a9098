/*
 * Builds NHibernate Configurations from a named connection string and caches them by alias and
 * assembly. Public overloads read the connection string from ConfigurationManager or from an
 * Enterprise Library configuration source, and a missing entry throws
 * ConfigurationErrorsException. The private CreateConfig decrypts the string when the
 * connStringEncrypted app setting is true. It then sets dialect and driver from the provider name
 * and adds the assembly's mappings. Only SqlClient and OracleClient provider names are accepted;
 * any other name, or none, throws ConfigurationErrorsException. A configuration is put in the
 * cache only after it is fully built, so readers never get a half-filled one.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Reflection;
using Microsoft.Practices.EnterpriseLibrary.Common.Configuration;
using Microsoft.Practices.EnterpriseLibrary.Data;
using NHibernate.Cfg;
using Solvivia.Framework.Data.Resources.Lang;

namespace Solvivia.Framework.Data.NHibernate
{
    internal class NHibernateConfig
    {
        /// <summary>
        /// Keyed like the DbFactory cache: alias case-insensitively, then the assembly full name.
        /// </summary>
        private static Dictionary<string, Dictionary<string, global::NHibernate.Cfg.Configuration>> sm_configCache;
        private static object sm_syncObject = new object();

        private static Dictionary<string, Dictionary<string, global::NHibernate.Cfg.Configuration>> ConfigCache
        {
            get
            {
                if (sm_configCache == null)
                {
                    lock (sm_syncObject)
                    {
                        if (sm_configCache == null)
                        {
                            sm_configCache = new Dictionary<string, Dictionary<string, global::NHibernate.Cfg.Configuration>>(StringComparer.InvariantCultureIgnoreCase);
                        }
                    }
                }

                return sm_configCache;
            }
        }

        #region Public methods...
        public static global::NHibernate.Cfg.Configuration CreateConfig(string alias)
        {
            // The calling assembly is taken here, since from inside the overload it forwards to
            // the caller would be this library's own assembly.
            return CreateConfig(alias, Assembly.GetCallingAssembly());
        }

        public static global::NHibernate.Cfg.Configuration CreateConfig(string alias, Assembly assembly, IConfigurationSource source)
        {
            ConnectionStringsSection connectStringSettings = (ConnectionStringsSection)source.GetSection("connectionStrings");

            // Looking up a name that the collection does not contain returns null, so an unknown
            // alias throws here.
            if (connectStringSettings.ConnectionStrings == null || connectStringSettings.ConnectionStrings[alias] == null)
            {
                throw new ConfigurationErrorsException(string.Format(DataResources.Config_NoConnectionStringForAlias, alias));

            }
            return CreateConfig(alias, assembly, connectStringSettings.ConnectionStrings[alias]);
        }

        public static global::NHibernate.Cfg.Configuration CreateConfig(string alias, Assembly assembly)
        {
            ConnectionStringSettings connectionStringSettings = ConfigurationManager.ConnectionStrings[alias];

            if (connectionStringSettings == null)
            {
                throw new ConfigurationErrorsException(string.Format(DataResources.Config_NoConnectionStringForAlias, alias));
            }

            return CreateConfig(alias, assembly, connectionStringSettings);
        }

        private static global::NHibernate.Cfg.Configuration CreateConfig(string alias, Assembly assembly, ConnectionStringSettings connectionStringSettings)
        {
            bool foundInCache;

            // On a miss, CheckCache returns a new, empty Configuration. It is filled below and
            // stored only once it is complete.
            global::NHibernate.Cfg.Configuration result = CheckCache(alias, assembly.FullName, out foundInCache);

            if (foundInCache)
            {
                return result;
            }

            bool encrypted = false;

            // A missing or unparsable setting leaves encrypted false. bool.TryParse ignores case,
            // so "True" counts as true but "yes" gives false.
            bool.TryParse(ConfigurationManager.AppSettings["connStringEncrypted"], out encrypted);

            string connString = connectionStringSettings.ConnectionString;

            if (encrypted)
            {
                // The connection string NHibernate uses is whatever
                // EncryptedConnectionString.ToString() returns for the configured value.
                connString = new EncryptedConnectionString(connectionStringSettings.ConnectionString).ToString();
            }

            result.Properties.Add("connection.connection_string", connString);

            if (!string.IsNullOrEmpty(connectionStringSettings.ProviderName))
            {
                string provider = connectionStringSettings.ProviderName;

                // Compared without regard to case, so "system.data.sqlclient" also selects the SQL
                // Server dialect and driver.
                if (provider.Equals("System.Data.SqlClient", StringComparison.InvariantCultureIgnoreCase))
                {
                    result.Properties.Add("dialect", "NHibernate.Dialect.MsSql2005Dialect");
                    result.Properties.Add("connection.driver_class", "NHibernate.Driver.SqlClientDriver");
                }
                else if (provider.Equals("System.Data.OracleClient", StringComparison.InvariantCultureIgnoreCase))
                {
                    result.Properties.Add("dialect", "NHibernate.Dialect.Oracle8iDialect");
                    result.Properties.Add("connection.driver_class", "NHibernate.Driver.OracleClientDriver");
                }
                else
                {
                    throw new ConfigurationErrorsException(string.Format(DataResources.Config_NHibernateUnknownDialect, connectionStringSettings.Name));
                }
            }
            else
            {
                throw new ConfigurationErrorsException(string.Format(DataResources.Config_NHibernateNoDialect, connectionStringSettings.Name));
            }

            result.Properties.Add("connection.provider", "NHibernate.Connection.DriverConnectionProvider");

            // Loads the NHibernate mapping files embedded as resources in the assembly; its
            // entities are the only ones this configuration can persist.
            result.AddAssembly(assembly);

            // Two threads that miss the cache together each build a configuration, and the one
            // that stores last is kept.
            lock (sm_syncObject)
            {
                ConfigCache[alias] = new Dictionary<string, global::NHibernate.Cfg.Configuration>();
                ConfigCache[alias].Add(assembly.FullName, result);
            }

            return result;
        }

        /// <summary>
        /// foundInCache is true only when an existing Configuration was found. Otherwise a new one
        /// is created; CreateConfig stores it once it is filled.
        /// </summary>
        private static global::NHibernate.Cfg.Configuration CheckCache(string alias, string assemblyName, out bool foundInCache)
        {
            foundInCache = false;

            global::NHibernate.Cfg.Configuration result = null;

            lock (sm_syncObject)
            {
                if (ConfigCache.ContainsKey(alias))
                {
                    ConfigCache[alias].TryGetValue(assemblyName, out result);
                }
            }

            if (result == null)
            {
                result = new global::NHibernate.Cfg.Configuration();
            }
            else
            {
                foundInCache = true;
            }

            return result;
        }
        #endregion 
    }
}
