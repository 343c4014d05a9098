/*
 * Builds one NHibernate session factory from a Configuration, in the constructor; a null config
 * throws ArgumentNullException. Each session it opens gets a new DefaultInterceptor, so entities
 * loaded through that session receive it by SetSession.
 */
using System;

using NHibernate;
using System.Data;

namespace Solvivia.Framework.Data.NHibernate
{
	internal class NHibernateDbProvider
	{
        private ISessionFactory m_sessionFactory;
        
        public NHibernateDbProvider(global::NHibernate.Cfg.Configuration config)
        {
            if(config == null)
            {
                throw new ArgumentNullException("config");
            }

            m_sessionFactory = config.BuildSessionFactory();
        }

        public ISession OpenNewSession()
        {
            return m_sessionFactory.OpenSession(new DefaultInterceptor());
        }

        public ISession OpenNewSession(IDbConnection connection)
        {
            // The cast throws InvalidCastException for an IDbConnection that is not a
            // DbConnection.
            return m_sessionFactory.OpenSession((System.Data.Common.DbConnection)connection, new DefaultInterceptor());
        }
    }
}
