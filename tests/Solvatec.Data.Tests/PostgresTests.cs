/*
 * Integration tests run PostgresConnectionDAO, through a small subclass, against a live PostgreSQL
 * server. xUnit builds a new PostgresTests for each test, so the constructor creates a randomly
 * named table and Dispose drops it, which keeps tests apart on one shared database. The tests
 * cover parameterized inserts, reads through both scalar and reader calls, and rollback against
 * commit, where the commit is checked from a second connection. They also check that a failing
 * statement raises PostgresException.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Npgsql;
using Solvatec.Data.DAO;
using Xunit;

namespace Solvatec.Data.Tests
{
    public class ProductPostgresDAO : PostgresConnectionDAO
    {
        // The server comes from the SOLVATEC_PG setting; the default is this machine's cluster.
        public static readonly string ConnectionString = Environment.GetEnvironmentVariable("SOLVATEC_PG")
            ?? "Host=localhost;Username=solvatec;Password=solvatec;Database=solvatec";

        public ProductPostgresDAO() : base(ConnectionString) { }
    }

    public class PostgresTests : IDisposable
    {
        /// <summary>
        /// A GUID in "N" format is 32 hex digits with no hyphens, so the name stays a valid
        /// unquoted identifier and differs for every test instance.
        /// </summary>
        private readonly string table = "product_" + Guid.NewGuid().ToString("N");
        private readonly ProductPostgresDAO dao = new ProductPostgresDAO();

        public PostgresTests()
        {
            // The table name is joined into the SQL text because identifiers cannot be bound as
            // parameters; it holds only the fixed prefix and hex digits.
            dao.ExecuteNonQuery("CREATE TABLE " + table + " (id int PRIMARY KEY, name text)");
        }

        public void Dispose()
        {
            // The drop runs on the DAO's own connection, so it must come before the DAO is
            // disposed.
            dao.ExecuteNonQuery("DROP TABLE " + table);
            dao.Dispose();
        }

        private int Insert(int id, string name)
        {
            // Returns the affected row count, which is 1 for each single-row insert.
            return dao.ExecuteNonQuery("INSERT INTO " + table + " (id, name) VALUES (@id, @name)",
                new List<IDataParameter> { new NpgsqlParameter("id", id), new NpgsqlParameter("name", name) });
        }

        [Fact]
        public void InsertsAndReadsBackThroughScalarAndReader()
        {
            Assert.Equal(1, Insert(1, "Bolt"));
            Assert.Equal(1, Insert(2, "Nut"));

            // PostgreSQL's COUNT(*) is bigint, so the expected value is the long 2L; an int 2
            // would not equal the boxed long.
            Assert.Equal(2L, dao.ExecuteScalar("SELECT COUNT(*) FROM " + table));
            Assert.Equal("Nut", dao.ExecuteScalar("SELECT name FROM " + table + " WHERE id = @id",
                new List<IDataParameter> { new NpgsqlParameter("id", 2) }));
            using (IDataReader rdr = dao.ExecuteReader("SELECT id, name FROM " + table + " ORDER BY id"))
            {
                Assert.True(rdr.Read());
                Assert.Equal("Bolt", rdr.GetString(1));
                Assert.True(rdr.Read());
                Assert.Equal(2, rdr.GetInt32(0));
                Assert.False(rdr.Read());
            }
        }

        [Fact]
        public void RollbackLeavesNoRowAndCommitKeepsIt()
        {
            dao.BeginTransaction();
            Insert(1, "Bolt");
            dao.RollBackTransaction();
            // A count of 0 on the same connection shows the rolled-back insert left nothing
            // behind.
            Assert.Equal(0L, dao.ExecuteScalar("SELECT COUNT(*) FROM " + table));

            dao.BeginTransaction();
            Insert(1, "Bolt");
            dao.CommitTransaction();
            // A second DAO opens its own connection, so a count of 1 there shows the committed row
            // is visible outside the first connection.
            using (ProductPostgresDAO other = new ProductPostgresDAO())
            {
                Assert.Equal(1L, other.ExecuteScalar("SELECT COUNT(*) FROM " + table));
            }
        }

        [Fact]
        public void BadStatementThrowsPostgresException()
        {
            Assert.Throws<PostgresException>(() => dao.ExecuteNonQuery("INSERT INTO missing_table VALUES (1)"));
        }
    }
}
