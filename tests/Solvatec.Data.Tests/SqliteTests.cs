/*
 * Tests AbstractLiteConnectionDAO through ProductLiteDAO against a SQLite file in the temp
 * directory, and also tests how BusinessObjectDAO turns rows into Product objects. Each test
 * instance gets a new GUID-named file. Its constructor creates the Product table, and its Dispose
 * disposes the DAO before deleting the file. The tests cover parameter binding, reads through
 * scalar and reader calls, rollback and commit checked from a second DAO on the same file,
 * SQLiteException on bad SQL, and NULL columns that come back as null properties.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using Solvatec.Data.DAO;
using Xunit;

namespace Solvatec.Data.Tests
{
    public class Product
    {
        public int Id { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Nullable so that a NULL Price can be held, as BusinessObjectsComeFromRows expects.
        /// </summary>
        public double? Price { get; set; }
    }

    // A caller's own DAO, the way a program subclasses the library's base.
    public class ProductLiteDAO : AbstractLiteConnectionDAO
    {
        /// <summary>
        /// "Data Source=" followed by a path makes SQLite open that file, or create it if it is
        /// missing.
        /// </summary>
        public ProductLiteDAO(string file) : base("Data Source=" + file) { }
    }

    public class SqliteTests : IDisposable
    {
        private readonly string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db");
        private readonly ProductLiteDAO dao;

        public SqliteTests()
        {
            dao = new ProductLiteDAO(file);
            dao.ExecuteNonQuery("CREATE TABLE Product (Id INTEGER PRIMARY KEY, Name TEXT, Price REAL)");
        }

        public void Dispose()
        {
            // The DAO goes first so its connection lets go of the file before the delete.
            dao.Dispose();
            File.Delete(file);
        }

        private int Insert(int id, string name)
        {
            // Price is fixed at 2.5 in the SQL text; only id and name are bound.
            return dao.ExecuteNonQuery("INSERT INTO Product (Id, Name, Price) VALUES (@id, @name, 2.5)",
                new List<SQLiteParameter> { new SQLiteParameter("@id", id), new SQLiteParameter("@name", name) });
        }

        [Fact]
        public void InsertsAndReadsBackThroughScalarAndReader()
        {
            Assert.Equal(1, Insert(1, "Bolt"));
            Assert.Equal(1, Insert(2, "Nut"));

            // SQLite returns integers as 64-bit values, so COUNT(*) is compared with 2L.
            Assert.Equal(2L, dao.ExecuteScalar("SELECT COUNT(*) FROM Product"));
            Assert.Equal("Nut", dao.ExecuteScalar("SELECT Name FROM Product WHERE Id = @id",
                new List<SQLiteParameter> { new SQLiteParameter("@id", 2) }));
            using (SQLiteDataReader rdr = dao.ExecuteReader("SELECT Id, Name FROM Product ORDER BY Id"))
            {
                Assert.True(rdr.Read());
                Assert.Equal("Bolt", rdr.GetString(1));
                Assert.True(rdr.Read());
                // The INTEGER Id column likewise reads as Int64.
                Assert.Equal(2L, rdr.GetInt64(0));
                Assert.False(rdr.Read());
            }
        }

        [Fact]
        public void RollbackLeavesNoRowAndCommitKeepsIt()
        {
            dao.BeginTransaction();
            Insert(1, "Bolt");
            dao.RollBackTransaction();
            Assert.Equal(0L, dao.ExecuteScalar("SELECT COUNT(*) FROM Product"));

            dao.BeginTransaction();
            Insert(1, "Bolt");
            dao.CommitTransaction();
            using (ProductLiteDAO other = new ProductLiteDAO(file))
            {
                Assert.Equal(1L, other.ExecuteScalar("SELECT COUNT(*) FROM Product"));
            }
        }

        [Fact]
        public void BadSqlThrowsSQLiteException()
        {
            Assert.Throws<SQLiteException>(() => dao.ExecuteNonQuery("INSERT INTO Missing VALUES (1)"));
        }

        [Fact]
        public void BusinessObjectsComeFromRows()
        {
            Insert(1, "Bolt");
            dao.ExecuteNonQuery("INSERT INTO Product (Id, Name, Price) VALUES (2, NULL, NULL)");

            // Row 1 maps to Bolt at 2.5, while row 2's NULL Name and Price come back as null
            // properties.
            List<Product> all = BusinessObjectDAO<Product>.GetBusinessObjects(dao.ExecuteReader("SELECT * FROM Product ORDER BY Id"));
            Assert.Equal(2, all.Count);
            Assert.Equal(1, all[0].Id);
            Assert.Equal("Bolt", all[0].Name);
            Assert.Equal(2.5, all[0].Price);
            Assert.Null(all[1].Name);
            Assert.Null(all[1].Price);

            // The single-object lookups run on a separate connection built here; OpenAndReturn
            // opens it and hands it back for the command.
            using (SQLiteCommand cmd = new SQLiteCommand("SELECT * FROM Product WHERE Id = 2", new SQLiteConnection("Data Source=" + file).OpenAndReturn()))
            {
                Assert.Equal(2, BusinessObjectDAO<Product>.GetBusinessObject(cmd).Id);
                cmd.CommandText = "SELECT * FROM Product WHERE Id = 3";
                // No row matches Id 3, so the result is null rather than an empty Product.
                Assert.Null(BusinessObjectDAO<Product>.GetBusinessObject(cmd));
                // Disposing the command does not close its connection, so the connection is
                // disposed here.
                cmd.Connection.Dispose();
            }
        }
    }
}
