// Stand-in for Enterprise Library's Data Access Block (Database, DatabaseFactory): only the
// members that Solvivia.Framework.Data calls, written from those callers, on ADO.NET's
// provider factories.
using System;
using System.Configuration;
using System.Data;
using System.Data.Common;
using Microsoft.Practices.EnterpriseLibrary.Common.Configuration;

namespace Microsoft.Practices.EnterpriseLibrary.Data
{
    public static class DatabaseFactory
    {
        /// <summary>The named entry of the source's connectionStrings section, on its providerName's factory.</summary>
        public static Database CreateDatabase(string name, IConfigurationSource source)
        {
            ConnectionStringsSection section = (ConnectionStringsSection)source.GetSection("connectionStrings");
            ConnectionStringSettings settings = section == null ? null : section.ConnectionStrings[name];
            if (settings == null)
            {
                throw new ConfigurationErrorsException("No connection string named '" + name + "'.");
            }
            // Always builds the plain Database on the provider's factory; in Enterprise Library,
            // Database is abstract and the factory picks a subclass by provider, such as
            // SqlDatabase for System.Data.SqlClient.
            return new Database(settings.ConnectionString, DbProviderFactories.GetFactory(settings.ProviderName));
        }
    }

    /// <summary>
    /// Commands run without a transaction open and close a connection of their own; commands
    /// with a transaction run on the transaction's connection.
    /// </summary>
    public class Database
    {
        private readonly string m_connectionString;
        private readonly DbProviderFactory m_factory;

        public Database(string connectionString, DbProviderFactory factory)
        {
            m_connectionString = connectionString;
            m_factory = factory;
        }

        public DbConnection CreateConnection()
        {
            DbConnection connection = m_factory.CreateConnection();
            connection.ConnectionString = m_connectionString;
            return connection;
        }

        public DbCommand GetSqlStringCommand(string query)
        {
            DbCommand command = m_factory.CreateCommand();
            command.CommandType = CommandType.Text;
            command.CommandText = query;
            return command;
        }

        public void AddInParameter(DbCommand command, string name, DbType dbType, object value)
        {
            DbParameter parameter = command.CreateParameter();
            parameter.ParameterName = name;
            parameter.DbType = dbType;
            parameter.Direction = ParameterDirection.Input;
            parameter.Value = value ?? DBNull.Value;
            command.Parameters.Add(parameter);
        }

        public DbDataAdapter GetDataAdapter()
        {
            return m_factory.CreateDataAdapter();
        }

        public int ExecuteNonQuery(DbCommand command)
        {
            return OnOwnConnection(command, command.ExecuteNonQuery);
        }

        public int ExecuteNonQuery(DbCommand command, DbTransaction transaction)
        {
            return OnTransaction(command, transaction).ExecuteNonQuery();
        }

        public object ExecuteScalar(DbCommand command)
        {
            return OnOwnConnection(command, command.ExecuteScalar);
        }

        public object ExecuteScalar(DbCommand command, DbTransaction transaction)
        {
            return OnTransaction(command, transaction).ExecuteScalar();
        }

        public object ExecuteScalar(CommandType commandType, string commandText)
        {
            return ExecuteScalar(GetCommand(commandType, commandText));
        }

        public DataSet ExecuteDataSet(DbCommand command)
        {
            return OnOwnConnection(command, () => Fill(command));
        }

        public DataSet ExecuteDataSet(DbCommand command, DbTransaction transaction)
        {
            return Fill(OnTransaction(command, transaction));
        }

        public DataSet ExecuteDataSet(CommandType commandType, string commandText)
        {
            return ExecuteDataSet(GetCommand(commandType, commandText));
        }

        private DbCommand GetCommand(CommandType commandType, string commandText)
        {
            DbCommand command = GetSqlStringCommand(commandText);
            command.CommandType = commandType;
            return command;
        }

        private DataSet Fill(DbCommand command)
        {
            DataSet dataSet = new DataSet();
            using (DbDataAdapter adapter = GetDataAdapter())
            {
                adapter.SelectCommand = command;
                adapter.Fill(dataSet);
            }
            return dataSet;
        }

        /// <summary>Runs execute on a new connection that is opened for it and closed after it.</summary>
        private T OnOwnConnection<T>(DbCommand command, Func<T> execute)
        {
            using (DbConnection connection = CreateConnection())
            {
                command.Connection = connection;
                connection.Open();
                return execute();
            }
        }

        private static DbCommand OnTransaction(DbCommand command, DbTransaction transaction)
        {
            command.Connection = transaction.Connection;
            command.Transaction = transaction;
            return command;
        }
    }
}
