/*
 * Checks how DbFactory picks and caches HybridDatabase instances, and the exceptions it throws for
 * bad connection string entries. The entries come from the test project's own configuration file.
 */
using System.Configuration;
using Microsoft.Practices.EnterpriseLibrary.Common.Configuration;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Solvivia.Framework.Data.Tests
{
    public class ConfigTests
    {
        [Fact]
        public void EveryOverloadGivesTheCachedInstanceOfItsAliasAndAssembly()
        {
            HybridDatabase first = DbFactory.CreateDatabase();
            // Main with the DbFactory assembly is a different cache entry from the default, which
            // shows the assembly is part of the key.
            HybridDatabase other = DbFactory.CreateDatabase("Main", typeof(DbFactory).Assembly);

            Assert.NotSame(first, other);
            // The no-argument call matches Main with the test assembly, so those are the defaults.
            // The alias match ignores case, and the configuration source does not affect which
            // instance is returned.
            Assert.Same(first, DbFactory.CreateDatabase(typeof(Item).Assembly));
            Assert.Same(first, DbFactory.CreateDatabase("main"));
            Assert.Same(first, DbFactory.CreateDatabase("MAIN", typeof(Item).Assembly));
            Assert.Same(first, DbFactory.CreateDatabase("Main", new SystemConfigurationSource()));
            Assert.Same(other, DbFactory.CreateDatabase("main", typeof(DbFactory).Assembly, new SystemConfigurationSource()));
        }

        [Theory]
        [InlineData("Missing", "Config'de connectionStrings altında belirtilen alias'a ait <add> entry'si bulanamadı: Missing")]
        [InlineData("NoProvider", "Belirtilen connection string'ler için provider belirlenmemiş: NoProvider")]
        [InlineData("UnknownProvider", "Belirtilen connection string'ler için provider bilinmiyor: UnknownProvider")]
        public void ConfigErrorsThrowWithTheirResourceMessage(string alias, string message)
        {
            // A second call must throw the same, not find a half-built configuration in the cache.
            for (int call = 0; call < 2; call++)
            {
                // Missing has no entry, and the other two aliases exist in the test config with no
                // provider or an unknown one.
                ConfigurationErrorsException ex = Assert.Throws<ConfigurationErrorsException>(() => DbFactory.CreateDatabase(alias));

                Assert.Equal(message, ex.Message);
            }
        }
    }
}
