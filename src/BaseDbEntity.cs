/*
 * Base class for entities that NHibernate persists, with Save, Update and Delete running against a
 * session passed in by the caller and flushing it at once. When the save or its flush raises an
 * NHibernate ADO or Hibernate exception, Save evicts the entity and retries as an update; Update
 * does the reverse and retries as a save. SetSession stores the session an entity was loaded in
 * and then calls the InitializeResx hook, which does nothing here.
 */
using System;
using System.Collections.Generic;

using NHibernate;

namespace Solvivia.Framework.Data
{
    [Serializable]
    public class BaseDbEntity
    {
        /// <summary>
        /// The session is not serialized, so after deserialization Session is null until SetSession
        /// runs again.
        /// </summary>
        [NonSerialized]
        protected ISession m_session;
        
        protected internal virtual void Save(ISession session)
        {
            try
            {
                session.Save(this);
                session.Flush();
            }
            catch (ADOException)
            {
                session.Evict(this);
                session.Update(this);
                session.Flush();
            }
            catch (HibernateException)
            {
                session.Evict(this);
                session.Update(this);
                session.Flush();
            }
        }

        protected internal virtual void Update(ISession session)
        {
            try
            {
                session.Update(this);
                session.Flush();
            }
            catch (ADOException)
            {
                session.Evict(this);
                session.Save(this);
                session.Flush();
            }
            catch (HibernateException)
            {
                session.Evict(this);
                session.Save(this);
                session.Flush();
            }
        }

        protected internal virtual void Delete(ISession session)
        {
            session.Delete(this);
            session.Flush();
        }

        /// <summary>
        /// The properties map of property names to loaded values is not used by this base method;
        /// overrides receive it.
        /// </summary>
        protected internal virtual void SetSession(ISession session, Dictionary<string, object> properties)
        {
            m_session = session;
			
			InitializeResx(session);
        }
		
		protected virtual void InitializeResx(ISession session)
		{
			
		}

        protected internal virtual ISession Session
        {
            get { return m_session; }
        }
    }
}
