/*
 * Tests HybridDatabase entity and SQL operations against a real Item table. The table is created
 * once and kept between tests, so each test uses its own Id range. StoredName reads rows with
 * plain SQL, outside NHibernate, to show what actually reached the table.
 */
using System;
using System.Linq;
using NHibernate;
using Solvivia.Framework.Data.Exceptions;
using Xunit;

namespace Solvivia.Framework.Data.Tests
{
    public class EntityTests
    {
        /// <summary>
        /// Returns the cached default instance, so every test shares one database object.
        /// </summary>
        private readonly HybridDatabase db = DbFactory.CreateDatabase();

        /// <summary>
        /// xUnit builds a new instance for every test. IF NOT EXISTS lets this run each time
        /// without failing.
        /// </summary>
        public EntityTests()
        {
            db.ExecuteNonQuery(db.GetSqlStringCommand("CREATE TABLE IF NOT EXISTS Item (Id INT PRIMARY KEY, Name NVARCHAR(50) NOT NULL)"));
        }

        private string StoredName(int id)
        {
            // Returns null when no row matches, so deleted or rolled-back ids read as null.
            return db.ExecuteScalar(System.Data.CommandType.Text, "SELECT Name FROM Item WHERE Id = " + id) as string;
        }

        [Fact]
        public void SaveLoadUpdateRefreshAndDelete()
        {
            db.Save(new Item { Id = 1, Name = "saved" });
            Item item = db.LoadEntityByID<Item>(1);
            Assert.Equal("saved", item.Name);

            item.Name = "updated";
            db.Update(item);
            Assert.Equal("updated", StoredName(1));

            // Changes the row behind NHibernate's back, so only Refresh can bring outside into the
            // entity.
            db.ExecuteNonQuery(db.GetSqlStringCommand("UPDATE Item SET Name = 'outside' WHERE Id = 1"));
            db.Refresh(item);
            Assert.Equal("outside", item.Name);

            db.DeleteDbEntity(item);
            // A missing id gives null rather than an exception.
            Assert.Null(db.LoadEntityByID<Item>(1));
        }

        [Fact]
        public void SaveOfAnExistingRowUpdatesAndUpdateOfAMissingRowSaves()
        {
            db.Save(new Item { Id = 2, Name = "first" });
            // Saving id 2 a second time overwrites the row instead of failing on the primary key.
            db.Save(new Item { Id = 2, Name = "second" });
            Assert.Equal("second", StoredName(2));

            db.Update(new Item { Id = 3, Name = "inserted" });
            Assert.Equal("inserted", StoredName(3));

            SolviviaTransaction trans = db.BeginTransaction(TransactionType.HibernateTransaction);
            db.Update(new Item { Id = 4, Name = "in transaction" }, trans);
            trans.Commit();
            Assert.Equal("in transaction", StoredName(4));
        }

        [Fact]
        public void SelectBindsPositionalParameters()
        {
            db.Save(new Item { Id = 10, Name = "selected" });
            db.Save(new Item { Id = 11, Name = "selected" });
            db.Save(new Item { Id = 12, Name = "other" });

            // Parameters are bound in order: selected goes to Name, and 10 goes to the Id bound,
            // giving ids 10 and 11.
            Assert.Equal(new[] { 10, 11 }, db.Select<Item>("SELECT * FROM Item WHERE Name = ? AND Id >= ? ORDER BY Id", "selected", 10).Select(i => i.Id));
            Assert.Equal(12, db.SelectSingle<Item>("SELECT * FROM Item WHERE Name = ?", "other").Id);
            // No match gives null rather than an exception.
            Assert.Null(db.SelectSingle<Item>("SELECT * FROM Item WHERE Name = ?", "none"));
        }

        [Fact]
        public void HibernateTransactionCommitKeepsAndRollbackDrops()
        {
            db.Save(new Item { Id = 20, Name = "before" });
            SolviviaTransaction trans = db.BeginTransaction(TransactionType.HibernateTransaction);
            db.Save(new Item { Id = 21, Name = "kept" }, trans);
            db.Update(new Item { Id = 20, Name = "after" }, trans);
            trans.Commit();

            trans = db.BeginTransaction(TransactionType.HibernateTransaction);
            db.Save(new Item { Id = 22, Name = "dropped" }, trans);
            db.DeleteDbEntity(db.LoadEntityByID<Item>(21), trans);
            // Rollback drops both the insert of 22 and the delete of 21, while the committed
            // changes to 20 and 21 stay.
            trans.Rollback();

            Assert.Equal(new[] { "after", "kept", null }, new[] { StoredName(20), StoredName(21), StoredName(22) });
        }

        [Fact]
        public void OpenSessionReadsEntitiesThatGetTheirSessionAndLoadedValues()
        {
            db.Save(new Item { Id = 30, Name = "loaded" });

            using (ISession session = db.OpenSession())
            {
                Item item = session.Get<Item>(30);

                Assert.Equal("loaded", item.Name);
                // The entity got this exact session when NHibernate loaded it.
                Assert.Same(session, item.ResxSession);
                Assert.Equal("loaded", item.LoadedValues["Name"]);
            }
            Assert.NotNull(db.LoadEntityByID<Item>(30).ResxSession);
        }

        [Fact]
        public void FailingEntityCallThrowsSolviviaDbExceptionWithTheGeneratedSql()
        {
            // Renaming the table makes NHibernate's generated SELECT fail. The finally block
            // renames it back so later tests still find Item.
            db.ExecuteNonQuery(db.GetSqlStringCommand("ALTER TABLE Item RENAME TO ItemAway"));
            try
            {
                SolviviaDbException ex = Assert.Throws<SolviviaDbException>(() => db.LoadEntityByID<Item>(1));

                Assert.Equal(DbExceptionSource.NHibernate, ex.ExceptionSource);
                // The exception carries the SQL NHibernate produced, with its positional
                // placeholder, not the id value.
                Assert.Equal("SELECT item0_.Id as id1_0_0_, item0_.Name as name2_0_0_ FROM Item item0_ WHERE item0_.Id=?", ex.Query);
            }
            finally
            {
                db.ExecuteNonQuery(db.GetSqlStringCommand("ALTER TABLE ItemAway RENAME TO Item"));
            }
        }
    }
}
