/*
 * Runs a Customer table through create, insert, load, query, update and delete, printing each
 * step. One HybridDatabase serves both raw SQL and the entity calls (Save, LoadEntityByID, Select,
 * Update, DeleteDbEntity) on the same table, so the CREATE TABLE has to come first.
 */
using System;
using System.Data;
using Solvivia.Framework.Data;

namespace Example
{
    public static class Program
    {
        public static void Main()
        {
            // The default alias comes from dataConfiguration; the mappings from this assembly.
            HybridDatabase db = DbFactory.CreateDatabase();
            db.ExecuteNonQuery(db.GetSqlStringCommand("CREATE TABLE IF NOT EXISTS Customer (Id INT PRIMARY KEY, Name NVARCHAR(100), City NVARCHAR(50))"));

            db.Save(new Customer { Id = 1, Name = "Ada", City = "London" });
            db.Save(new Customer { Id = 2, Name = "Grace", City = "New York" });
            db.Save(new Customer { Id = 3, Name = "Alan", City = "London" });

            Customer ada = db.LoadEntityByID<Customer>(1);
            Console.WriteLine("Loaded: " + ada);
            // The ? takes London as its value, so ids 1 and 3 print, in id order.
            foreach (Customer customer in db.Select<Customer>("SELECT * FROM Customer WHERE City = ? ORDER BY Id", "London"))
            {
                Console.WriteLine("In London: " + customer);
            }

            ada.City = "Cambridge";
            // Update writes back the changed city, which the reload of id 1 then shows.
            db.Update(ada);
            Console.WriteLine("Updated: " + db.LoadEntityByID<Customer>(1));

            for (int id = 1; id <= 3; id++)
            {
                db.DeleteDbEntity(db.LoadEntityByID<Customer>(id));
            }
            Console.WriteLine("Customers left: " + db.ExecuteScalar(CommandType.Text, "SELECT COUNT(*) FROM Customer"));
        }
    }
}
