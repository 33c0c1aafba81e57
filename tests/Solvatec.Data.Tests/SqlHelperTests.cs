/*
 * Tests SqlHelper's schema listing against a new database on the SQL Server endpoint that StandIn
 * provides. xUnit runs the constructor for each test. It creates a GUID-named database's schema
 * through ProductSqlDAO: two tables and a view. The tests then read that schema back through
 * SqlHelper, which holds its own connection string: the database list, tables and views with their
 * type and owner, and for each column its ordinal, default, nullability, SQL type and mapped CLR
 * type.
 */
using System;
using System.Data;
using System.Linq;
using Solvatec.Data.SqlTools;
using Xunit;

namespace Solvatec.Data.Tests
{
    public class SqlHelperTests
    {
        /// <summary>
        /// The GUID suffix gives each test instance its own database, so the CREATE statements
        /// never meet objects left by another test.
        /// </summary>
        private readonly string database = "catalog" + Guid.NewGuid().ToString("N");
        private readonly SqlHelper helper;

        public SqlHelperTests()
        {
            helper = new SqlHelper(StandIn.ConnectionString(database));
            // The DAO is disposed once the schema exists; SqlHelper never uses this connection.
            using (ProductSqlDAO dao = new ProductSqlDAO(database))
            {
                dao.ExecuteNonQuery("CREATE TABLE Customer (Id int NOT NULL, Name nvarchar(50) NOT NULL, Active bit DEFAULT 1, " +
                                    "Joined datetime, Balance decimal(10,2), Code nchar(4), Note varchar(20), Photo varbinary(100), Version timestamp)");
                dao.ExecuteNonQuery("CREATE VIEW ActiveCustomer AS SELECT Id, Name FROM Customer WHERE Active = 1");
                dao.ExecuteNonQuery("CREATE TABLE Ledger (Amount bigint, Code char(3), Rate float, Booked date, Total numeric(10,2))");
            }
        }

        [Fact]
        public void ListsDatabasesTablesAndViews()
        {
            Assert.Contains(database, helper.Databases());

            // Sorting by name makes the check independent of the order Tables returns, so the view
            // comes first here.
            var tables = helper.Tables().OrderBy(t => t.Name).Select(t => t.Type + " " + t.Owner + "." + t.Name);
            Assert.Equal(new[] { "View dbo.ActiveCustomer", "Table dbo.Customer", "Table dbo.Ledger" }, tables);
        }

        [Fact]
        public void GetColumnsDescribesEachColumn()
        {
            // A null ColumnDefault is shown as the text NULL; only Active, declared DEFAULT 1,
            // reports a default, as "1".
            var columns = helper.GetColumns("Customer").Select(c =>
                string.Join("|", c.Ordinal, c.Name, c.ColumnDefault ?? "NULL", c.IsNullable, c.DataType, c.CliType));
            Assert.Equal(new[]
            {
                "1|Id|NULL|False|Int|System.Int32",
                "2|Name|NULL|False|NVarChar|System.String",
                "3|Active|1|True|Bit|System.Boolean",
                "4|Joined|NULL|True|DateTime|System.DateTime",
                "5|Balance|NULL|True|Decimal|System.Decimal",
                "6|Code|NULL|True|NChar|System.String",
                "7|Note|NULL|True|VarChar|System.String",
                "8|Photo|NULL|True|VarBinary|System.Byte[]",
                "9|Version|NULL|True|Timestamp|System.Byte[]",
            }, columns);
        }

        [Fact]
        public void GetColumnsReadsTheOtherOrdinaryTypes()
        {
            // The expected list shows float read as Double, date as DateTime, and numeric reported
            // as Decimal.
            var columns = helper.GetColumns("Ledger").Select(c => c.DataType + "|" + c.CliType);
            Assert.Equal(new[] { "BigInt|System.Int64", "Char|System.String", "Float|System.Double", "Date|System.DateTime", "Decimal|System.Decimal" }, columns);
        }
    }
}
