/*
 * Builds HybridDatabase instances and caches one for each pair of connection alias and assembly.
 * Each CreateDatabase overload fills in what the caller left out and ends in the three-argument
 * overload. The missing pieces are the default database from the dataConfiguration section, the
 * calling assembly, or the system configuration source. That overload returns a cached instance
 * when there is one. Otherwise it pairs an NHibernate provider, configured with the assembly's
 * mappings, with an Enterprise Library Database for the same alias, then caches the pair. The
 * cache is a static two-level dictionary guarded by a single lock object.
 */
using System;
using System.Collections.Generic;

using System.Configuration;
using Solvivia.Framework.Data.Resources.Lang;
using System.Reflection;

using Microsoft.Practices.EnterpriseLibrary.Data;
using Microsoft.Practices.EnterpriseLibrary.Common.Configuration;
using Microsoft.Practices.EnterpriseLibrary.Data.Configuration;

using Solvivia.Framework.Data.NHibernate;

namespace Solvivia.Framework.Data
{
    public class DbFactory
    {
        #region factory cache

        /// <summary>
        /// The outer key is the alias, compared case-insensitively, so "Main" and "main" share an
        /// entry. The inner key is the assembly full name, compared with the default ordinal
        /// comparer.
        /// </summary>
        private static Dictionary<string, Dictionary<string, HybridDatabase>> sm_factoryCache;
        private static object sm_syncObject = new object();

        private static Dictionary<string, Dictionary<string, HybridDatabase>> FactoryCache
        {
            get
            {
                // Double-checked creation: the second test inside the lock stops two threads that
                // both saw null from each creating a dictionary.
                if (sm_factoryCache == null)
                {
                    lock (sm_syncObject)
                    {
                        if (sm_factoryCache == null)
                        {
                            sm_factoryCache = new Dictionary<string, Dictionary<string, HybridDatabase>>(StringComparer.InvariantCultureIgnoreCase);
                        }
                    }
                }

                return sm_factoryCache;
            }
        }

        #endregion

        #region Public methods...
        /// <summary>
        /// The calling assembly is taken in each public overload itself; from inside the overload
        /// it forwards to, the caller would be this library's own assembly.
        /// </summary>
        public static HybridDatabase CreateDatabase()
        {
            return CreateDatabase(Assembly.GetCallingAssembly());
        }

        public static HybridDatabase CreateDatabase(Assembly assembly)
        {
            DatabaseSettings settings 
                = ConfigurationManager.GetSection("dataConfiguration") as DatabaseSettings;

            // Null when the dataConfiguration section is missing or is not a DatabaseSettings.
            if (settings == null)
            {
                throw new ConfigurationErrorsException(DataResources.Config_NoDefaultConnString);
            }

            string alias = settings.DefaultDatabase;
            
            return CreateDatabase(alias, assembly);
        }

        public static HybridDatabase CreateDatabase(string alias)
        {
            return CreateDatabase(alias, Assembly.GetCallingAssembly());
        }

        public static HybridDatabase CreateDatabase(string alias, Assembly assembly)
        {
            return CreateDatabase(alias, assembly, new SystemConfigurationSource());
        }

        public static HybridDatabase CreateDatabase(string alias, IConfigurationSource source)
        {
            return CreateDatabase(alias, Assembly.GetCallingAssembly(), source);
        }

        public static HybridDatabase CreateDatabase(string alias, Assembly assembly, IConfigurationSource source)
        {
            bool foundInCache;
            // The key uses the full name, so two versions of one assembly get separate cache
            // entries.
            HybridDatabase result = CheckCache(alias, assembly.FullName, out foundInCache);

            if (foundInCache)
            {
                return result;
            }

            NHibernateDbProvider nHibernateDbProvider = new NHibernateDbProvider(
                NHibernateConfig.CreateConfig(alias, assembly,source)
            );

            // Built from the same alias and source as the NHibernate configuration, so both halves
            // read the same named connection string.
            Database sqlDatabase = DatabaseFactory.CreateDatabase(alias, source);

            result = new HybridDatabase(sqlDatabase, nHibernateDbProvider);

            AddToFactoryCache(alias, assembly, result);

            return result;
        }

        private static void AddToFactoryCache(string alias, Assembly assembly, HybridDatabase result)
        {
            lock (sm_syncObject)
            {
                if (!FactoryCache.ContainsKey(alias))
                {
                    FactoryCache.Add(alias, new Dictionary<string, HybridDatabase>());
                }

                // Two callers that missed the cache together both get here; the later one is kept.
                FactoryCache[alias][assembly.FullName] = result;
            }
        }

        /// <summary>
        /// The lookup runs under the same lock as AddToFactoryCache. foundInCache is true only when
        /// a non-null instance was stored for both keys.
        /// </summary>
        private static HybridDatabase CheckCache(string alias, string assemblyName, out bool foundInCache)
        {
            HybridDatabase result = null;
            lock (sm_syncObject)
            {
                if (FactoryCache.ContainsKey(alias))
                {
                    FactoryCache[alias].TryGetValue(assemblyName, out result);
                }
            }
            foundInCache = result != null;
            return result;
        }
        #endregion 
    }
}
