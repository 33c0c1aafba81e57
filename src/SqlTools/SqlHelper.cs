/*
 * Reads SQL Server catalog metadata: the database list from the sp_databases procedure, every
 * table and view from INFORMATION_SCHEMA.TABLES, and the columns of a named table from
 * INFORMATION_SCHEMA.COLUMNS. Each method opens its own connection from the stored string, reads
 * all rows into a list and disposes the connection, command and reader before returning. Private
 * helpers turn the catalog's text values into TableType, bool and SqlDbType, and throw
 * ArgumentException on anything else, which ends the whole call. Table and Column hold the
 * results, and Column.CliType maps a column's SqlDbType to a CLR type name.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

namespace Solvatec.Data.SqlTools
{
    public class SqlHelper
    {
        /// <summary>
        /// Only the string is kept, so an instance holds nothing open between calls.
        /// </summary>
        private string connectionString;

        public SqlHelper(string connectionString)
        {
            this.connectionString = connectionString;
        }

        public List<string> Databases()
        {
            using (SqlConnection con = new SqlConnection(connectionString))
            {
                con.Open();
                // Run as a stored procedure; the first column of each row is read as the database
                // name.
                using (SqlCommand cmd = new SqlCommand("sp_databases", con))
                {
                    cmd.CommandType = CommandType.StoredProcedure;

                    using (SqlDataReader rdr = cmd.ExecuteReader())
                    {
                        List<String> ret = new List<string>();
                        while (rdr.Read())
                        {
                            ret.Add(rdr.GetString(0));
                        }
                        return ret;
                    }
                }
            }
        }

        public List<Table> Tables()
        {
            using (SqlConnection con = new SqlConnection(connectionString))
            {
                con.Open();
                // No filter, so all schemas and both base tables and views come back, in whatever
                // order the server returns.
                using (SqlCommand cmd = new SqlCommand("SELECT TABLE_TYPE, TABLE_SCHEMA, TABLE_NAME FROM INFORMATION_SCHEMA.TABLES", con))
                {
                    using (SqlDataReader rdr = cmd.ExecuteReader())
                    {
                        List<Table> ret = new List<Table>();
                        while (rdr.Read())
                        {
                            // TABLE_SCHEMA becomes the Table's Owner.
                            ret.Add(new Table(GetTableType(rdr.GetString(0)), rdr.GetString(1), rdr.GetString(2)));
                        }
                        return ret;
                    }
                }
            }
        }

        public List<Column> GetColumns(string table)
        {
            using (SqlConnection con = new SqlConnection(connectionString))
            {
                con.Open();
                // Matches on TABLE_NAME only, so same-named tables in different schemas return
                // their columns together. There is no ORDER BY, so each Column carries its
                // ORDINAL_POSITION.
                string sql =
                    @"
SELECT ORDINAL_POSITION, COLUMN_NAME, COLUMN_DEFAULT, IS_NULLABLE, DATA_TYPE
    FROM INFORMATION_SCHEMA.COLUMNS 
    WHERE TABLE_NAME = @Table";
                using (SqlCommand cmd = new SqlCommand(sql, con))
                {
                    // The table name is bound as a parameter, not spliced into the SQL text.
                    cmd.Parameters.AddWithValue("@Table", table);

                    using (SqlDataReader rdr = cmd.ExecuteReader())
                    {
                        List<Column> ret = new List<Column>();
                        while (rdr.Read())
                        {
                            // COLUMN_DEFAULT is nullable and maps to null; a data type that names no
                            // SqlDbType throws ArgumentException and aborts the whole list.
                            ret.Add(new Column(rdr.GetInt32(0), rdr.GetString(1), rdr.IsDBNull(2) ? null : rdr.GetString(2), GetBool(rdr.GetString(3)), GetDbType(rdr.GetString(4))));
                        }
                        return ret;
                    }
                }
            }
        }

        private TableType GetTableType(string type)
        {
            // ToUpper makes the match case-insensitive.
            switch (type.ToUpper())
            {
                case "VIEW":
                    return TableType.View;
                case "BASE TABLE":
                    return TableType.Table;
                default:
                    throw new ArgumentException("Unexpected value encountered");
            }
        }

        /// <summary>
        /// Reads IS_NULLABLE, whose values are YES and NO.
        /// </summary>
        private bool GetBool(string input)
        {
            switch (input.ToUpper())
            {
                case "YES":
                    return true;
                case "NO":
                    return false;
                default:
                    throw new ArgumentException("Unexpected value encountered");

            }
        }

        /// <summary>
        /// Reads a DATA_TYPE as the SqlDbType of the same name, numeric and sql_variant included;
        /// any other, such as geography, throws.
        /// </summary>
        private SqlDbType GetDbType(string input)
        {
            switch (input.ToLower())
            {
                case "bit":
                    return SqlDbType.Bit;
                case "datetime":
                    return SqlDbType.DateTime;
                case "decimal":
                    return SqlDbType.Decimal;
                case "int":
                    return SqlDbType.Int;
                case "nchar":
                    return SqlDbType.NChar;
                case "nvarchar":
                    return SqlDbType.NVarChar;
                case "timestamp":
                    return SqlDbType.Timestamp;
                case "varbinary":
                    return SqlDbType.VarBinary;
                case "varchar":
                    return SqlDbType.VarChar;
                // numeric and sql_variant need their own cases because SqlDbType has no members of
                // those names; numeric reads as Decimal.
                case "numeric":
                    return SqlDbType.Decimal;
                case "sql_variant":
                    return SqlDbType.Variant;
                default:
                    // Other names fall back to a case-insensitive enum parse, so "bigint" gives
                    // BigInt and "datetime2" gives DateTime2.
                    SqlDbType type;
                    if (Enum.TryParse(input, true, out type))
                    {
                        return type;
                    }
                    throw new ArgumentException("Unexpected value encountered");
            }
        }
    }

    /// <summary>
    /// Holds one INFORMATION_SCHEMA.TABLES row.
    /// </summary>
    public class Table
    {

        public Table(TableType type, string owner, string name)
        {
            this.Type = type;
            this.Owner = owner;
            this.Name = name;
        }

        public TableType Type { get; set; }
        public string Owner { get; set; }
        public string Name { get; set; }
    }

    /// <summary>
    /// Holds one INFORMATION_SCHEMA.COLUMNS row: Ordinal is the 1-based ORDINAL_POSITION, and
    /// ColumnDefault is null when the column has no default.
    /// </summary>
    public class Column
    {
        public Column(int ordinal, string name, string columnDefault, bool isNullable, SqlDbType dataType)
        {
            Ordinal = ordinal;
            Name = name;
            ColumnDefault = columnDefault;
            IsNullable = isNullable;
            DataType = dataType;
        }

        public int Ordinal { get; set; }
        public string Name { get; set; }
        public string ColumnDefault { get; set; }
        public bool IsNullable { get; set; }
        public SqlDbType DataType { get; set; }
        /// <summary>
        /// The CLR type name that values of DataType read as, e.g. System.Int32 for Int.
        /// </summary>
        public string CliType
        {
            get
            {
                // IsNullable is ignored, so a nullable Int column still reports System.Int32.
                switch (DataType)
                {
                    case SqlDbType.Bit:
                        return typeof(bool).FullName;
                    case SqlDbType.DateTime:
                    case SqlDbType.SmallDateTime:
                    case SqlDbType.Date:
                    case SqlDbType.DateTime2:
                        return typeof(DateTime).FullName;
                    case SqlDbType.DateTimeOffset:
                        return typeof(DateTimeOffset).FullName;
                    case SqlDbType.Time:
                        return typeof(TimeSpan).FullName;
                    case SqlDbType.Decimal:
                    case SqlDbType.Money:
                    case SqlDbType.SmallMoney:
                        return typeof(decimal).FullName;
                    case SqlDbType.TinyInt:
                        return typeof(byte).FullName;
                    case SqlDbType.SmallInt:
                        return typeof(short).FullName;
                    case SqlDbType.Int:
                        return typeof(int).FullName;
                    case SqlDbType.BigInt:
                        return typeof(long).FullName;
                    case SqlDbType.Real:
                        return typeof(float).FullName;
                    case SqlDbType.Float:
                        return typeof(double).FullName;
                    case SqlDbType.UniqueIdentifier:
                        return typeof(Guid).FullName;
                    case SqlDbType.Variant:
                        return typeof(object).FullName;
                    case SqlDbType.Char:
                    case SqlDbType.NChar:
                    case SqlDbType.NVarChar:
                    case SqlDbType.VarChar:
                    case SqlDbType.Text:
                    case SqlDbType.NText:
                    case SqlDbType.Xml:
                        return typeof(string).FullName;
                    case SqlDbType.Timestamp:
                    case SqlDbType.Binary:
                    case SqlDbType.VarBinary:
                    case SqlDbType.Image:
                        return typeof(byte[]).FullName;
                    // Udt and Structured have no case and give an empty string.
                    default:
                        return "";
                }
            }
        }
    }
}
