/*
 * Gives one object two ways into a database: ADO.NET commands run through an Enterprise Library
 * Database, and entity persistence through NHibernate sessions from a provider built for the same
 * alias. Every public method sends failures to HandleException, which rethrows NHibernate and
 * ADO.NET errors as SolviviaDbException with the query attached and rethrows anything else.
 * Methods without a SolviviaTransaction open a session or connection for that one call and close
 * it. Overloads that take one use its session, or its connection and transaction, and leave commit
 * and rollback to the caller. ExecuteDatatable records each table's select command so
 * UpdateDatatable can write changes back later.
 */
using System;
using System.Collections.Generic;

using NHibernate;
using NHibernate.Criterion;

using Microsoft.Practices.EnterpriseLibrary.Data;

using System.Data;
using System.Data.SqlClient;
using System.Data.OracleClient;
using System.Data.Common;
using System.Data.OleDb;
using System.Runtime.CompilerServices;
using Solvivia.Framework.Data.Exceptions;
using Solvivia.Framework.Data.NHibernate;

namespace Solvivia.Framework.Data
{
    /// <summary>
    /// Wraps an Enterprise Library Database for classic SQL and an NHibernate session factory for
    /// entities. Database errors come back as SolviviaDbException carrying the query.
    /// </summary>
    public class HybridDatabase
	{
        internal Database m_sqlDatabase;
        internal NHibernateDbProvider m_nHibernateDbProvider;

        /// <summary>
        /// Maps each DataTable to the command that filled it, so UpdateDatatable can derive insert,
        /// update and delete commands. An entry goes when its table is collected.
        /// </summary>
        private ConditionalWeakTable<DataTable, DbCommand> m_selectCommandCache = new ConditionalWeakTable<DataTable, DbCommand>(); 
	
        /// <summary>
        /// Static, so one object is shared by every instance and exposed through SyncObject; no
        /// method of this class locks it.
        /// </summary>
        private static object sm_syncObject = new object();

        public static object SyncObject
        {
            get { return HybridDatabase.sm_syncObject; }
        }

        /// <summary>
        /// Leaves both the Database and the NHibernate provider null; a subclass using this
        /// constructor has to set them before any call.
        /// </summary>
        protected HybridDatabase()
        {
        }

        internal HybridDatabase(Database sqlDatabase, NHibernateDbProvider nHibernate)
            : this()
        {
            m_sqlDatabase = sqlDatabase;
            m_nHibernateDbProvider = nHibernate;
        }

        #region sql database commands

        /// <summary>
        /// Returns a command on its own open connection. The execute methods below close that
        /// connection and run the command on a connection of their own.
        /// </summary>
        public DbCommand GetSqlStringCommand(string query)
        {
            DbCommand cmd = null;
            try
            {
                cmd = m_sqlDatabase.GetSqlStringCommand(query);
                cmd.Connection = m_sqlDatabase.CreateConnection();

                if (cmd.Connection.State != ConnectionState.Open)
                {
                    cmd.Connection.Open();
                }
            }
            catch (Exception ex)
            {
                HandleException(ex, query);
            }

            return cmd;
        }

        /// <summary>
        /// The command takes the transaction's connection and ADO.NET transaction. For a
        /// transaction from BeginTransaction(HibernateTransaction) both are null, and the execute
        /// methods then run the command outside any transaction on a connection of their own.
        /// </summary>
        public DbCommand GetSqlStringCommand(string query, SolviviaTransaction trans)
        {
            DbCommand cmd = null;
            try
            {
                cmd = m_sqlDatabase.GetSqlStringCommand(query);

                // A null trans raises NullReferenceException here, which HandleException rethrows
                // unchanged because it is not a database exception.
                cmd.Connection = trans.SqlConnection;
                cmd.Transaction = trans.SqlTransaction;
            }
            catch (Exception ex)
            {
                HandleException(ex, query);
            }

            return cmd;
        }

        public virtual void AddInParameter(DbCommand cmd, string name, DbType type, object value)
        {
            try
            {
                m_sqlDatabase.AddInParameter(cmd, name, type, value);
            }
            catch (Exception ex)
            {
                HandleException(ex, cmd.CommandText);
            }
        }

        public virtual int ExecuteNonQuery(DbCommand command)
        {
            try
            {
                // With a transaction, the command runs on that transaction's connection, which
                // stays open. Without one, the connection GetSqlStringCommand opened is closed and
                // Database runs the command on a connection it opens and closes itself.
                if (command.Transaction != null)
                {
                    return m_sqlDatabase.ExecuteNonQuery(command, command.Transaction);
                }
                else
                {
                    CloseOwnConnection(command);
                    return m_sqlDatabase.ExecuteNonQuery(command);
                }
            }
            catch (Exception ex)
            {
                HandleException(ex, command.CommandText);
            }

            // HandleException always throws, so this return is reached on no path; it exists
            // because C# requires every path of a non-void method to return.
            return -1;
        }

        public virtual object ExecuteScalar(CommandType commandType, string query)
        {
            try
            {
                // This overload builds its own command from the text, so it never takes part in a
                // SolviviaTransaction.
                return m_sqlDatabase.ExecuteScalar(commandType, query);
            }
            catch (Exception ex)
            {
                HandleException(ex, query);
            }

            return null;
        }

        public virtual object ExecuteScalar(DbCommand cmd)
        {
            try
            {
                if (cmd.Transaction != null)
                {
                    return m_sqlDatabase.ExecuteScalar(cmd, cmd.Transaction);
                }
                else
                {
                    CloseOwnConnection(cmd);
                    return m_sqlDatabase.ExecuteScalar(cmd);
                }
            }
            catch (Exception ex)
            {
                HandleException(ex, cmd.CommandText);
                throw;
            }
        }

        public virtual DataTable ExecuteDatatable(DbCommand selectCommand)
        {
            try
            {
                // A SolviviaDbException thrown by the inner overload reaches HandleException's
                // last branch and is rethrown as it is, so it is not wrapped twice.
                return ExecuteDatatable(selectCommand, string.Empty);
            }
            catch (Exception ex)
            {
                HandleException(ex, selectCommand.CommandText);
            }

            return null;
        }

        public virtual DataTable ExecuteDatatable(DbCommand selectCommand, string dataTableName)
        {
            // An empty name gives a table with an empty TableName, which UpdateDatatable later
            // replaces.
            DataTable dataTable = new DataTable(dataTableName);

            try
            {
                using (DbDataAdapter adapter = m_sqlDatabase.GetDataAdapter())
                {
                    // Outside a transaction, a fresh connection replaces the one the command had,
                    // which is closed first. Fill opens it if it is closed. In a transaction the
                    // command keeps the transaction's connection, which stays open.
                    bool ownConnection = selectCommand.Transaction == null;
                    if (ownConnection)
                    {
                        CloseOwnConnection(selectCommand);
                        selectCommand.Connection = m_sqlDatabase.CreateConnection();
                    }

                    adapter.SelectCommand = selectCommand;

                    adapter.Fill(dataTable);
                    if (ownConnection)
                    {
                        selectCommand.Connection.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                HandleException(ex, selectCommand.CommandText);
            }

            // Reached only after a successful fill, since HandleException always throws. The table
            // is new on each call, so this Add never meets a key that is already present.
            m_selectCommandCache.Add(dataTable, selectCommand);

            return dataTable;
        }

        /// <summary>
        /// Same transaction rule as ExecuteNonQuery: run in the command's transaction when it has
        /// one, otherwise on a connection owned by Database.
        /// </summary>
        public virtual DataSet ExecuteDataSet(DbCommand command)
        {
            try
            {
                if (command.Transaction != null)
                {
                    return m_sqlDatabase.ExecuteDataSet(command, command.Transaction);
                }
                else
                {
                    CloseOwnConnection(command);
                    return m_sqlDatabase.ExecuteDataSet(command);
                }
            }
            catch (Exception ex)
            {
                HandleException(ex, command.CommandText);
            }

            return null;
        }

        /// <summary>
        /// Runs on a connection Database opens for the call, never inside a SolviviaTransaction.
        /// </summary>
        public virtual DataSet ExecuteDataset(CommandType type, string commandText)
        {
            try
            {
                return m_sqlDatabase.ExecuteDataSet(type, commandText);
            }
            catch(Exception ex)
            {
                HandleException(ex, commandText);
            }

            return null;
        }

        /// <summary>
        /// Only a table returned by ExecuteDatatable on this same instance, and not yet collected,
        /// has a recorded select command. Any other table throws InvalidOperationException before
        /// the database is touched.
        /// </summary>
        public virtual void UpdateDatatable(DataTable dataTable)
        {
            DbCommand selectCommand;
            if(!m_selectCommandCache.TryGetValue(dataTable, out selectCommand))
            {
                throw new InvalidOperationException(
                    Resources.Lang.DataResources.HybridDb_NoSelectForUpdate
                );
            }

            try
            {
                if (string.IsNullOrEmpty(dataTable.TableName))
                {
                    // This renames the caller's own table object, and the caller will see the new
                    // name afterwards.
                    dataTable.TableName = "temp";
                }

                using (DbDataAdapter adapter = m_sqlDatabase.GetDataAdapter())
                {
                    // A table filled in a transaction is written back on the transaction's connection.
                    if (selectCommand.Transaction == null)
                    {
                        // The connection ExecuteDatatable used was closed after filling, so a
                        // fresh one is attached; the adapter opens and closes it around Update.
                        selectCommand.Connection = m_sqlDatabase.CreateConnection();
                    }

                    // The builder attaches to the adapter and derives commands from its select
                    // command. Update and delete commands need the select to return a primary key
                    // or unique column, or the builder throws InvalidOperationException, which
                    // passes through HandleException unchanged.
                    DbCommandBuilder builder = GetCommandBuilder(adapter);

                    // SelectCommand has to be set before the Get...Command calls, because the
                    // builder reads the table schema through it.
                    adapter.SelectCommand = selectCommand;
                    adapter.InsertCommand = builder.GetInsertCommand();
                    adapter.UpdateCommand = builder.GetUpdateCommand();
                    adapter.DeleteCommand = builder.GetDeleteCommand();

                    // Sends one command per changed row: an insert for Added rows, an update for
                    // Modified rows and a delete for Deleted rows.
                    adapter.Update(dataTable);
                }
            }
            catch (Exception ex)
            {
                HandleException(ex, selectCommand.CommandText);
            }
        }

        /// <summary>
        /// Picks the builder that matches the adapter type the Database returned. OLE DB, SQL
        /// Server and Oracle client adapters are handled; any other type throws
        /// InvalidOperationException with an empty message.
        /// </summary>
        private DbCommandBuilder GetCommandBuilder(DbDataAdapter adapter)
        {
            if (adapter is OleDbDataAdapter)
            {
                return new OleDbCommandBuilder((OleDbDataAdapter)adapter);
            }
            else if (adapter is SqlDataAdapter)
            {
                return new SqlCommandBuilder((SqlDataAdapter)adapter);
            }
            else if (adapter is OracleDataAdapter)
            {
                return new OracleCommandBuilder((OracleDataAdapter)adapter);
            }
            else
            {
                throw new InvalidOperationException("");
            }
        }

        /// <summary>
        /// Closes the connection GetSqlStringCommand opened, before Database runs the command on a
        /// connection of its own.
        /// </summary>
        private static void CloseOwnConnection(DbCommand command)
        {
            if (command.Connection != null)
            {
                command.Connection.Close();
            }
        }
        #endregion

        #region Hibernate methods
        /// <summary>
        /// The session lives only for this call. Because of finally, it is closed even when
        /// HandleException throws.
        /// </summary>
        public void Save(BaseDbEntity entity)
        {
            ISession session = OpenSession();

            try
            {
                entity.Save(session);
            }
            catch (Exception ex)
            {
                HandleException(ex, "");
            }
            finally
            {
                session.Close();
            }
        }

        public void Save(BaseDbEntity entity, SolviviaTransaction trans)
        {
            try
            {
                // Needs a transaction from BeginTransaction(HibernateTransaction). For a
                // SqlTransaction, m_session is null and the entity's session.Save call throws
                // NullReferenceException.
                entity.Save(trans.m_session);
            }
            catch (Exception ex)
            {
                HandleException(ex, "");
            }
        }

        public void Update(BaseDbEntity entity)
        {
            ISession session = OpenSession();

            try
            {
                entity.Update(session);
            }
            catch (Exception ex)
            {
                HandleException(ex, "");
            }
            finally
            {
                session.Close();
            }
        }

        public void Update(BaseDbEntity entity, SolviviaTransaction trans)
        {
            try
            {
                entity.Update(trans.m_session);
            }
            catch (Exception ex)
            {
                HandleException(ex, "");
            }
        }
        
        public void DeleteDbEntity(BaseDbEntity entity)
        {
            ISession session = OpenSession();

            try
            {
                entity.Delete(session);
            }
            catch (Exception ex)
            {
                HandleException(ex, "");
            }
            finally
            {
                session.Close();
            }
        }

        public void DeleteDbEntity(BaseDbEntity entity, SolviviaTransaction trans)
        {
            try
            {
                entity.Delete(trans.m_session);
            }
            catch (Exception ex)
            {
                HandleException(ex, "");
            }
        }

        /// <summary>
        /// The default branch covers TransactionType.SqlTransaction and any other value. Both kinds
        /// begin at ReadUncommitted isolation in the SolviviaTransaction constructors.
        /// </summary>
        public SolviviaTransaction BeginTransaction(TransactionType type)
        {
            try
            {
                switch (type)
                {
                    case TransactionType.HibernateTransaction:
                        {
                            return new SolviviaTransaction(OpenSession());
                        }
                    default:
                        {
                            return new SolviviaTransaction(m_sqlDatabase.CreateConnection());
                        }
                }
            }
            catch (Exception ex)
            {
                HandleException(ex, "");
            }

            return null;
        }

        /// <summary>
        /// NHibernate Get returns null when no row has this id. The session is closed before the
        /// caller gets the entity, so lazy associations on it can no longer be loaded.
        /// </summary>
        public T LoadEntityByID<T>(object id) where T:BaseDbEntity
        {
            ISession session = OpenSession();

            try
            {
                return session.Get<T>(id);
            }
            catch (Exception ex)
            {
                HandleException(ex, "");
                throw;
            }
            finally
            {
                session.Close();
            }
        }

        public void Refresh(BaseDbEntity entity)
        {
            ISession session = OpenSession();

            try
            {
                // Reloads the entity's current database state into the object, using a session
                // that lasts only for this call.
                session.Refresh(entity);
            }
            catch (Exception ex)
            {
                HandleException(ex, "");
            }
            finally
            {
                session.Close();
            }
        }

        /// <summary>
        /// Runs native SQL, maps each row to T and binds parameters by position from index 0. For
        /// example, Select&lt;T&gt;("... where a = ? and b = ?", 5, "x") binds 5 to index 0 and "x"
        /// to index 1.
        /// </summary>
        public IList<T> Select<T>(string selectCommand, params object[] parameters) where T : BaseDbEntity
        {
            ISession session = OpenSession();

            try
            {
                IQuery query = session.CreateSQLQuery(selectCommand).AddEntity(typeof(T));

                for (int index = 0; index < parameters.Length; index++)
                {
                    query = query.SetParameter(index, parameters[index]);
                }

                // List materialises every row before the finally block closes the session.
                return query.List<T>();
            }
            catch (Exception ex)
            {
                HandleException(ex, selectCommand);

                throw ex;
            }
            finally
            {
                session.Close();
            }

        }

        /// <summary>
        /// All matching rows are fetched; the first is returned, or null when the query returns
        /// none.
        /// </summary>
        public T SelectSingle<T>(string selectCommand, params object[] parameters) where T : BaseDbEntity
        {
            IList<T> list = Select<T>(selectCommand, parameters);

            if (list.Count > 0)
                return list[0];
            else
                return default(T);
        }

        #endregion

        public ISession OpenSession()
        {
            try
            {
                return m_nHibernateDbProvider.OpenNewSession();
            }
            catch (Exception ex)
            {
                HandleException(ex, "");
            }
         
            return null;
        }

        private ISession OpenSession(IDbConnection connection)
        {
            try
            {
                if (connection.State != ConnectionState.Open)
                {
                    connection.Open();
                }

                return m_nHibernateDbProvider.OpenNewSession(connection);
            }
            catch (Exception ex)
            {
                HandleException(ex, "");
            }

            return null;
        }

        /// <summary>
        /// Always throws. For an NHibernate ADOException, the message and cause come from its inner
        /// exception, and Query is the SQL NHibernate recorded, falling back to commandText. The
        /// entity methods pass "", so Query there is the recorded SQL or "". A DbException gets
        /// commandText as Query. Anything else is rethrown as it is.
        /// </summary>
        private void HandleException(Exception ex, string commandText)
        {
            if (ex is global::NHibernate.ADOException)
            {
                SolviviaDbException uex = new SolviviaDbException(ex.InnerException.Message, ex.InnerException);
                uex.Query = ((ex as global::NHibernate.ADOException).SqlString == null ? commandText : (ex as global::NHibernate.ADOException).SqlString.ToString());
                uex.ExceptionSource = DbExceptionSource.NHibernate;
                throw uex;
            }
            else if (ex is DbException)
            {
                SolviviaDbException uex = new SolviviaDbException(ex.Message, ex);
                uex.Query = commandText;
                uex.ExceptionSource = DbExceptionSource.ClassicSql;
                throw uex;
            }
            else
            {
                throw ex;
            }
        }
    }

    /// <summary>
    /// Holds either an NHibernate session with its transaction or an open ADO.NET connection with
    /// its transaction, depending on which constructor ran; the other pair stays null. Commit and
    /// Rollback try the NHibernate transaction first.
    /// </summary>
    public class SolviviaTransaction
    {
        internal ISession m_session;
        private ITransaction m_transaction;

        private DbConnection m_sqlConnection;
        private DbTransaction m_sqlTransaction;

        internal SolviviaTransaction(ISession session)
        {
            m_session = session;
            // ReadUncommitted lets reads in this transaction see rows other transactions have
            // changed but not yet committed.
            m_transaction = session.BeginTransaction(IsolationLevel.ReadUncommitted);
        }

        internal SolviviaTransaction(DbConnection connection)
        {
            m_sqlConnection = connection;

            // An ADO.NET connection must be open before BeginTransaction can be called on it.
            if (connection.State != ConnectionState.Open)
            {
                connection.Open();
            }

            m_sqlTransaction = connection.BeginTransaction(IsolationLevel.ReadUncommitted);
        }

        /// <summary>
        /// A failed commit throws; exceptions from rollback are caught and discarded. Neither method
        /// closes the session or the connection.
        /// </summary>
        public void Commit()
        {
            try
            {
                if (m_transaction != null)
                {
                    m_transaction.Commit();
                }
                else if (m_sqlTransaction != null)
                {
                    m_sqlTransaction.Commit();
                }
            }
            catch
            {
                throw;
            }
        }

        public void Rollback()
        {
            try
            {
                if (m_transaction != null)
                {
                    m_transaction.Rollback();
                }
                else if (m_sqlTransaction != null)
                {
                    m_sqlTransaction.Rollback();
                }
            }
            catch
            {
            }
        }

        internal DbTransaction SqlTransaction
        {
            get { return m_sqlTransaction;}
            set { m_sqlTransaction = value; }
        }

        /// <summary>
        /// Null for a Hibernate-type transaction; GetSqlStringCommand copies this and
        /// SqlTransaction onto commands.
        /// </summary>
        internal DbConnection SqlConnection
        {
            get { return m_sqlConnection; }
            set { m_sqlConnection = value; }
        }
    }

    /// <summary>
    /// Any value other than HibernateTransaction gets an ADO.NET connection transaction from
    /// BeginTransaction.
    /// </summary>
    public enum TransactionType
    { 
        HibernateTransaction,
        SqlTransaction
    }
}
