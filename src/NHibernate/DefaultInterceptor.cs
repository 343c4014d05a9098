/*
 * NHibernate interceptor that gives every loaded BaseDbEntity the session it was loaded in, plus
 * its loaded state as a map from property name to value. It does this by calling SetSession after
 * the base OnLoad. NHibernateDbProvider creates one per session, so m_session refers to a single
 * session.
 */
using System;
using System.Collections.Generic;

using NHibernate;
using NHibernate.Type;

namespace Solvivia.Framework.Data.NHibernate
{
    [Serializable]
    internal class DefaultInterceptor : EmptyInterceptor
	{
        private ISession m_session;

        public override void SetSession(ISession session)
        {
            m_session = session;
            base.SetSession(session);
        }

        public override bool OnLoad(object entity, object id, object[] state, string[] propertyNames, IType[] types)
        {
            bool result = base.OnLoad(entity, id, state, propertyNames, types);

            if (m_session != null)
            {
                if (entity is BaseDbEntity)
                {
                    Dictionary<string, object> properties = new Dictionary<string, object>();
                    for (int i = 0; i < propertyNames.Length; i++)
                    {
                        // propertyNames and state are parallel arrays with matching indexes; a
                        // repeated name would make Add throw ArgumentException.
                        properties.Add(propertyNames[i], state[i]);
                    }

                    (entity as BaseDbEntity).SetSession(m_session, properties);
                }
            }

            return result;
        }
	}
}
