/*
 * Checks DbFactory configuration cases that need a configuration file of their own. Each case runs
 * in a child AppDomain whose config file is written to a temporary file. Results come back to the
 * test through the child domain's data slots, and exceptions come back through DoCallBack.
 */
using System;
using System.Configuration;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using NHibernate;
using Xunit;

namespace Solvivia.Framework.Data.Tests
{
    /// <summary>Cases that need a config file of their own run in a child AppDomain.</summary>
    public class ConfigFileTests
    {
        /// <summary>
        /// Wraps the fragment in a configuration root element. The child domain shares the current
        /// base directory so it can load the test assemblies. The check runs before the finally
        /// block, because the domain's data is gone once it is unloaded. If the callback throws,
        /// the exception reaches the caller, and the domain and file are still cleaned up.
        /// </summary>
        private static void RunWithConfig(string configuration, CrossAppDomainDelegate callback, Action<AppDomain> check)
        {
            string file = Path.GetTempFileName();
            File.WriteAllText(file, "<configuration>" + configuration + "</configuration>");
            AppDomain domain = AppDomain.CreateDomain("config", null,
                new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = file });
            try
            {
                domain.DoCallBack(callback);
                check(domain);
            }
            finally
            {
                AppDomain.Unload(domain);
                File.Delete(file);
            }
        }

        [Fact]
        public void NHibernateSideDecryptsAnEncryptedConnectionString()
        {
            // Reuses the test's own Main connection string, so the child connects to the same
            // database, only in encrypted form.
            string plain = ConfigurationManager.ConnectionStrings["Main"].ConnectionString;
            // CurrentUser scope works because the child domain runs in the same process under the
            // same user, so it can unprotect this blob.
            string encrypted = Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(plain), null, DataProtectionScope.CurrentUser));

            RunWithConfig(
                "<appSettings><add key=\"connStringEncrypted\" value=\"true\" /></appSettings>" +
                "<connectionStrings><add name=\"Encrypted\" connectionString=\"" + encrypted + "\" providerName=\"System.Data.SqlClient\" /></connectionStrings>",
                ReadThroughEncryptedAlias,
                domain => Assert.Equal("read", domain.GetData("result")));
        }

        /// <summary>
        /// Runs inside the child domain, so it hands the result back through SetData rather than
        /// through a captured variable.
        /// </summary>
        private static void ReadThroughEncryptedAlias()
        {
            using (ISession session = DbFactory.CreateDatabase("Encrypted").OpenSession())
            {
                AppDomain.CurrentDomain.SetData("result", session.CreateSQLQuery("SELECT 'read'").UniqueResult());
            }
        }

        [Fact]
        public void DefaultDatabaseWithoutDataConfigurationThrows()
        {
            ConfigurationErrorsException ex = Assert.Throws<ConfigurationErrorsException>(
                () => RunWithConfig("", () => DbFactory.CreateDatabase(), domain => { }));

            Assert.Equal("DataConfiguration içinde varsayılan database alias'ı belirlenmemiş", ex.Message);
        }
    }
}
