/*
 * Theories run the two SQL Server DAO bases, SqlConnectionDAO and AbstractConnectionDAO, through
 * IConnectionDAO with identical steps, so both must give the same results. StandIn starts one
 * TdsServer lazily and hands out connection strings that name a database. Each test class instance
 * uses its own GUID database name, so the tables one test creates never clash with another's. The
 * theories cover inserts with typed and DBNull parameters, scalar and reader reads with their type
 * mapping, and transactions checked from a second connection. They also check that failing SQL
 * raises SqlException, and that only SqlConnectionDAO writes an error line to Trace.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using Solvatec.Data.DAO;
using SqlServerStandIn;
using Xunit;

namespace Solvatec.Data.Tests
{
    // The SQL Server stand-in from stubs/, started once in this process on a free port.
    public static class StandIn
    {
        /// <summary>
        /// Lazy builds and starts the server on the first ConnectionString call; its default
        /// thread-safe mode lets concurrent callers share one instance.
        /// </summary>
        private static readonly Lazy<TdsServer> server = new Lazy<TdsServer>(() =>
        {
            // Port 0 is passed in, and the port the server actually listens on is read from Port
            // below; each server gets a new temp directory.
            TdsServer s = new TdsServer(0, Path.Combine(Path.GetTempPath(), "standin-" + Guid.NewGuid().ToString("N")));
            s.Start();
            return s;
        });

        public static string ConnectionString(string database)
        {
            return "Data Source=127.0.0.1," + server.Value.Port + ";Database=" + database + ";User ID=sa;Password=standin";
        }
    }

    public class ProductSqlDAO : SqlConnectionDAO
    {
        public ProductSqlDAO(string database) : base(StandIn.ConnectionString(database)) { }
    }

    public class ProductConnectionDAO : AbstractConnectionDAO
    {
        public ProductConnectionDAO(string database) : base(StandIn.ConnectionString(database)) { }
    }

    public class SqlServerTests
    {
        private readonly string database = "shop" + Guid.NewGuid().ToString("N");

        private IConnectionDAO Open(string dao)
        {
            // Any name other than "SqlConnectionDAO" yields ProductConnectionDAO.
            return dao == "SqlConnectionDAO" ? (IConnectionDAO)new ProductSqlDAO(database) : new ProductConnectionDAO(database);
        }

        private static int Insert(IConnectionDAO dao, int id, object name)
        {
            // Every row gets price 2.5 and the same timestamp; passing DBNull.Value as the name
            // stores NULL.
            return dao.ExecuteNonQuery("INSERT INTO Product (Id, Name, Price, Added) VALUES (@id, @name, @price, @added)",
                new List<IDataParameter>
                {
                    new SqlParameter("@id", id), new SqlParameter("@name", name),
                    new SqlParameter("@price", 2.5), new SqlParameter("@added", new DateTime(2026, 3, 1, 10, 30, 0))
                });
        }

        [Theory]
        [InlineData("SqlConnectionDAO")]
        [InlineData("AbstractConnectionDAO")]
        public void InsertsAndReadsBackThroughScalarAndReader(string kind)
        {
            using (IConnectionDAO dao = Open(kind))
            {
                dao.ExecuteNonQuery("CREATE TABLE Product (Id int PRIMARY KEY, Name nvarchar(50), Price float, Added datetime, Stock bigint, Cost decimal(10,2))");
                Assert.Equal(1, Insert(dao, 1, "Bolt"));
                Assert.Equal(1, Insert(dao, 2, DBNull.Value));
                // 5000000000 is beyond the int range, so Stock tests bigint round-tripping; both
                // rows are updated, giving 2.
                Assert.Equal(2, dao.ExecuteNonQuery("UPDATE Product SET Stock = 5000000000"));
                Assert.Equal(1, dao.ExecuteNonQuery("UPDATE Product SET Cost = @cost WHERE Id = 1",
                    new List<IDataParameter> { new SqlParameter("@cost", 12.5m) }));
                Assert.Equal(12.5, dao.ExecuteScalar("SELECT Cost FROM Product WHERE Id = 1"));

                // SQL Server's COUNT(*) is int, so here the expected value is int 2, not a long.
                Assert.Equal(2, dao.ExecuteScalar("SELECT COUNT(*) FROM Product"));
                Assert.Equal("Bolt", dao.ExecuteScalar("SELECT Name FROM Product WHERE Id = @id",
                    new List<IDataParameter> { new SqlParameter("@id", 1) }));
                using (IDataReader rdr = dao.ExecuteReader("SELECT Id, Name, Price, Added, Stock FROM Product ORDER BY Id"))
                {
                    Assert.True(rdr.Read());
                    Assert.Equal(1, rdr.GetInt32(0));
                    Assert.Equal("Bolt", rdr.GetString(1));
                    Assert.Equal(2.5, rdr.GetDouble(2));
                    Assert.Equal(new DateTime(2026, 3, 1, 10, 30, 0), rdr.GetDateTime(3));
                    Assert.Equal(5000000000L, rdr.GetInt64(4));
                    Assert.True(rdr.Read());
                    // Row 2 was inserted with DBNull, so its Name reads back as NULL.
                    Assert.True(rdr.IsDBNull(1));
                    Assert.False(rdr.Read());
                }
            }
        }

        [Theory]
        [InlineData("SqlConnectionDAO")]
        [InlineData("AbstractConnectionDAO")]
        public void RollbackLeavesNoRowAndCommitKeepsIt(string kind)
        {
            using (IConnectionDAO dao = Open(kind))
            {
                dao.ExecuteNonQuery("CREATE TABLE Product (Id int PRIMARY KEY, Name nvarchar(50), Price float, Added datetime)");
                dao.BeginTransaction();
                Insert(dao, 1, "Bolt");
                dao.RollBackTransaction();
                Assert.Equal(0, dao.ExecuteScalar("SELECT COUNT(*) FROM Product"));

                dao.BeginTransaction();
                Insert(dao, 1, "Bolt");
                dao.CommitTransaction();
            }
            // The first DAO is disposed before the second opens, so a count of 1 proves the commit
            // persisted beyond that connection.
            using (IConnectionDAO other = Open(kind))
            {
                Assert.Equal(1, other.ExecuteScalar("SELECT COUNT(*) FROM Product"));
            }
        }

        [Theory]
        [InlineData("SqlConnectionDAO")]
        [InlineData("AbstractConnectionDAO")]
        public void BadSqlThrowsSqlExceptionAndSqlConnectionDAOLogsIt(string kind)
        {
            // Trace output is captured in memory to see whether the DAO logs the failed statement.
            StringWriter log = new StringWriter();
            TextWriterTraceListener listener = new TextWriterTraceListener(log);
            Trace.Listeners.Add(listener);
            try
            {
                using (IConnectionDAO dao = Open(kind))
                {
                    SqlException e = Assert.Throws<SqlException>(() => dao.ExecuteNonQuery("INSERT INTO Missing VALUES (1)"));
                    Assert.Contains("no such table: Missing", e.Message);
                    // The same DAO still runs queries after the failed statement.
                    Assert.Equal(1, dao.ExecuteScalar("SELECT 1"));
                }
            }
            finally
            {
                // Removed in finally so the listener never stays registered for other tests, even
                // when an assertion throws.
                Trace.Listeners.Remove(listener);
            }
            // The log line is expected for SqlConnectionDAO and must be absent for
            // AbstractConnectionDAO.
            Assert.Equal(kind == "SqlConnectionDAO", log.ToString().Contains("ERROR Solvatec.Data.DAO.SqlConnectionDAO: ExecuteNonQuery"));
        }
    }
}
