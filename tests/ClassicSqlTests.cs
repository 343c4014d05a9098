/*
 * xUnit checks of HybridDatabase's plain-SQL calls: row counts and scalars, DataTable and DataSet
 * reads, writing a DataTable's changes back, SQL transactions, connection release and wrapping of
 * failed statements. Each test builds its own named table through CreateTable and checks the
 * contents through Count or a reread.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Linq;
using Solvivia.Framework.Data.Exceptions;
using Xunit;

namespace Solvivia.Framework.Data.Tests
{
    public class ClassicSqlTests
    {
        /// <summary>
        /// xUnit creates a new instance for every test, so each test gets a fresh HybridDatabase on
        /// the default alias.
        /// </summary>
        private readonly HybridDatabase db = DbFactory.CreateDatabase();

        /// <summary>A new table with the rows 1..rows named n1, n2, ...</summary>
        private void CreateTable(string table, int rows)
        {
            db.ExecuteNonQuery(db.GetSqlStringCommand("CREATE TABLE " + table + " (Id INT PRIMARY KEY, Name NVARCHAR(50))"));
            for (int id = 1; id <= rows; id++)
            {
                DbCommand insert = db.GetSqlStringCommand("INSERT INTO " + table + " (Id, Name) VALUES (@id, @name)");
                db.AddInParameter(insert, "@id", DbType.Int32, id);
                db.AddInParameter(insert, "@name", DbType.String, "n" + id);
                // Each insert must report exactly one affected row; with rows = 0 only the empty
                // table is created, as the transaction test needs.
                Assert.Equal(1, db.ExecuteNonQuery(insert));
            }
        }

        private long Count(string table, SolviviaTransaction trans = null)
        {
            string query = "SELECT COUNT(*) FROM " + table;
            // With a transaction, the count runs on a command bound to it, so uncommitted rows are
            // counted; Convert.ToInt64 takes whichever integer type COUNT(*) comes back as.
            return Convert.ToInt64(trans == null ? db.ExecuteScalar(CommandType.Text, query) : db.ExecuteScalar(db.GetSqlStringCommand(query, trans)));
        }

        [Fact]
        public void CommandsReturnRowCountsAndScalars()
        {
            CreateTable("Commands", 3);

            // Ids 2 and 3 match, so 2 rows change while COUNT stays 3; the parameterised select
            // then reads id 2's new name.
            Assert.Equal(2, db.ExecuteNonQuery(db.GetSqlStringCommand("UPDATE Commands SET Name = 'x' WHERE Id > 1")));
            Assert.Equal(3, Count("Commands"));
            DbCommand select = db.GetSqlStringCommand("SELECT Name FROM Commands WHERE Id = @id");
            db.AddInParameter(select, "@id", DbType.Int32, 2);
            Assert.Equal("x", db.ExecuteScalar(select));
        }

        [Fact]
        public void TablesAndDataSetsHoldTheRows()
        {
            CreateTable("Reading", 2);
            DbCommand select = db.GetSqlStringCommand("SELECT Id, Name FROM Reading ORDER BY Id");

            DataTable table = db.ExecuteDatatable(select, "reading");
            Assert.Equal("reading", table.TableName);
            Assert.Equal(new object[] { "n1", "n2" }, table.Rows.Cast<DataRow>().Select(r => r["Name"]));
            Assert.Equal(2, db.ExecuteDatatable(select).Rows.Count);
            Assert.Equal("n2", db.ExecuteDataSet(select).Tables[0].Rows[1]["Name"]);
            Assert.Equal(2, db.ExecuteDataset(CommandType.Text, "SELECT * FROM Reading").Tables[0].Rows.Count);
        }

        [Fact]
        public void UpdateDatatableWritesAddedEditedAndDeletedRows()
        {
            CreateTable("Writing", 3);
            DataTable table = db.ExecuteDatatable(db.GetSqlStringCommand("SELECT Id, Name FROM Writing"));
            table.Select("Id = 1")[0]["Name"] = "edited";
            table.Select("Id = 2")[0].Delete();
            table.Rows.Add(4, "added");

            // One UpdateDatatable call must store the edit of id 1, the delete of id 2 and the new
            // id 4, so the reread holds ids 1, 3 and 4.
            db.UpdateDatatable(table);

            DataTable stored = db.ExecuteDatatable(db.GetSqlStringCommand("SELECT Id, Name FROM Writing ORDER BY Id"));
            Assert.Equal(new[] { "1 edited", "3 n3", "4 added" }, stored.Rows.Cast<DataRow>().Select(r => r["Id"] + " " + r["Name"]));
            // A DataTable that did not come from ExecuteDatatable is refused, and the exact
            // message text is part of the checked behaviour.
            InvalidOperationException ex = Assert.Throws<InvalidOperationException>(() => db.UpdateDatatable(new DataTable()));
            Assert.Equal("Update işlemi için önce SELECT yapılmalı", ex.Message);
        }

        [Fact]
        public void SqlTransactionCommitKeepsAndRollbackDrops()
        {
            CreateTable("Trans", 0);
            // Pass one inserts ids 1 and 11 and commits. Pass two sees those 2 rows plus ids 2 and
            // 12, counting 3 and then 4, and rolls back, leaving 2.
            foreach (bool commit in new[] { true, false })
            {
                SolviviaTransaction trans = db.BeginTransaction(TransactionType.SqlTransaction);
                Assert.Equal(1, db.ExecuteNonQuery(db.GetSqlStringCommand("INSERT INTO Trans (Id, Name) VALUES (" + (commit ? 1 : 2) + ", 't')", trans)));
                Assert.Equal(commit ? 1 : 3, Count("Trans", trans));
                DbCommand select = db.GetSqlStringCommand("SELECT Id, Name FROM Trans", trans);
                Assert.Equal(commit ? 1 : 3, db.ExecuteDataSet(select).Tables[0].Rows.Count);
                DataTable table = db.ExecuteDatatable(select);
                table.Rows.Add(commit ? 11 : 12, "u");
                // The table was read on a transaction-bound command, and its added row must land
                // in that transaction, counted with it and undone by its rollback.
                db.UpdateDatatable(table);
                Assert.Equal(commit ? 2 : 4, Count("Trans", trans));
                if (commit) trans.Commit(); else trans.Rollback();
            }
            Assert.Equal(2, Count("Trans"));

            // The server ends the transaction, so the commit fails and must say so.
            SolviviaTransaction ended = db.BeginTransaction(TransactionType.SqlTransaction);
            db.ExecuteNonQuery(db.GetSqlStringCommand("INSERT INTO Trans (Id, Name) VALUES (3, 't')", ended));
            db.ExecuteNonQuery(db.GetSqlStringCommand("ROLLBACK", ended));
            Assert.ThrowsAny<Exception>(() => ended.Commit());
            // The rollback took id 3 with it, so only ids 1 and 11 remain.
            Assert.Equal(2, Count("Trans"));
        }

        [Fact]
        public void CommandsGiveBackTheConnectionGetSqlStringCommandOpened()
        {
            // SmallPool allows one pooled connection, so any connection left open blocks the next.
            HybridDatabase small = DbFactory.CreateDatabase("SmallPool");
            const string query = "SELECT 1";

            // -1 is ADO.NET's row count for a statement other than INSERT, UPDATE or DELETE.
            Assert.Equal(-1, small.ExecuteNonQuery(small.GetSqlStringCommand(query)));
            Assert.Equal(1L, Convert.ToInt64(small.ExecuteScalar(small.GetSqlStringCommand(query))));
            Assert.Equal(1, small.ExecuteDatatable(small.GetSqlStringCommand(query)).Rows.Count);
            Assert.Equal(1, small.ExecuteDataSet(small.GetSqlStringCommand(query)).Tables[0].Rows.Count);
        }

        [Fact]
        public void FailingStatementThrowsSolviviaDbExceptionWithItsQuery()
        {
            const string query = "INSERT INTO NoSuchTable (Id) VALUES (1)";

            SolviviaDbException ex = Assert.Throws<SolviviaDbException>(() => db.ExecuteNonQuery(db.GetSqlStringCommand(query)));

            // The exception records that it came from the classic SQL path and carries the failing
            // command's text.
            Assert.Equal(DbExceptionSource.ClassicSql, ex.ExceptionSource);
            Assert.Equal(query, ex.Query);
        }
    }
}
