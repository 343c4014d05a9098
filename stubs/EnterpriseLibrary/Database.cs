// Stand-in for Enterprise Library's Data Access Block (Database, DatabaseFactory): only the
// members that Solvivia.Framework.Data calls, written from those callers, on ADO.NET's
// provider factories.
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
            parameter.Value = value ?? System.DBNull.Value;
            command.Parameters.Add(parameter);
        }

        public DbDataAdapter GetDataAdapter()
        {
            return m_factory.CreateDataAdapter();
        }

        public int ExecuteNonQuery(DbCommand command)
        {
            using (DbConnection connection = Open(command))
            {
                return command.ExecuteNonQuery();
            }
        }

        public int ExecuteNonQuery(DbCommand command, DbTransaction transaction)
        {
            OnTransaction(command, transaction);
            return command.ExecuteNonQuery();
        }

        public object ExecuteScalar(DbCommand command)
        {
            using (DbConnection connection = Open(command))
            {
                return command.ExecuteScalar();
            }
        }

        public object ExecuteScalar(DbCommand command, DbTransaction transaction)
        {
            OnTransaction(command, transaction);
            return command.ExecuteScalar();
        }

        public object ExecuteScalar(CommandType commandType, string commandText)
        {
            return ExecuteScalar(GetCommand(commandType, commandText));
        }

        public DataSet ExecuteDataSet(DbCommand command)
        {
            DataSet dataSet = new DataSet();
            using (DbConnection connection = Open(command))
            using (DbDataAdapter adapter = GetDataAdapter())
            {
                adapter.SelectCommand = command;
                adapter.Fill(dataSet);
            }
            return dataSet;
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

        private DbConnection Open(DbCommand command)
        {
            command.Connection = CreateConnection();
            command.Connection.Open();
            return command.Connection;
        }

        private static void OnTransaction(DbCommand command, DbTransaction transaction)
        {
            command.Connection = transaction.Connection;
            command.Transaction = transaction;
        }
    }
}
