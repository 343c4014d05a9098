/*
 * Exception type for database errors, recording whether the error came through NHibernate or
 * classic SQL and the query that failed, plus two further fields, UygulamaID and EkBilgi. The
 * serialization constructor reads the same four keys that GetObjectData writes, so these fields
 * survive serialization.
 */
using System;
using System.Runtime.Serialization;
using System.Security.Permissions;

namespace Solvivia.Framework.Data.Exceptions
{
    [Serializable()]
    public class SolviviaDbException : ApplicationException
    {
        public SolviviaDbException() : base() { }
        public SolviviaDbException(string message) : base(message) { }
        public SolviviaDbException(string message, Exception inner) : base(message, inner) { }

        protected SolviviaDbException(
        SerializationInfo info,
        StreamingContext context)
            : base(info, context)
        {
            // Keys must match those written in GetObjectData; a missing key makes the
            // SerializationInfo getters throw SerializationException.
            ExceptionSource = (DbExceptionSource)info.GetValue("ExceptionSource", typeof(DbExceptionSource));
            Query = info.GetString("Query");
            UygulamaID = info.GetInt32("UygulamaID");
            EkBilgi = info.GetString("EkBilgi");
        }

        [SecurityPermission(SecurityAction.Demand, SerializationFormatter = true)]
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("ExceptionSource", ExceptionSource);
            info.AddValue("Query", Query);
            info.AddValue("UygulamaID", UygulamaID);
            info.AddValue("EkBilgi", EkBilgi);
        }

        public DbExceptionSource ExceptionSource { get; set; }
        public string Query { get; set; }
        public int UygulamaID { get; set; }
        public string EkBilgi { get; set; }
    }

    /// <summary>
    /// HybridDatabase.HandleException sets NHibernate for NHibernate ADOException and ClassicSql
    /// for ADO.NET DbException.
    /// </summary>
    public enum DbExceptionSource
    { 
        NHibernate,
        ClassicSql
    }
}
