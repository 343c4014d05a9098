/*
 * Test entity for HybridDatabase. It records what the base class passes in when NHibernate loads
 * it: the loaded property values from SetSession, and the session seen by InitializeResx.
 */
using System.Collections.Generic;
using NHibernate;

namespace Solvivia.Framework.Data.Tests
{
    /// <summary>The tests' entity; it keeps what SetSession and InitializeResx received.</summary>
    public class Item : BaseDbEntity
    {
        public virtual int Id { get; set; }
        public virtual string Name { get; set; }
        public virtual Dictionary<string, object> LoadedValues { get; protected set; }
        public virtual ISession ResxSession { get; protected set; }

        protected override void SetSession(ISession session, Dictionary<string, object> properties)
        {
            // Keeps the dictionary itself, so the test can read the loaded values by property
            // name.
            LoadedValues = properties;
            base.SetSession(session, properties);
        }

        protected override void InitializeResx(ISession session)
        {
            // Reads the base Session property rather than the argument, so the test shows the base
            // had stored the session by this point.
            ResxSession = Session;
        }
    }
}
