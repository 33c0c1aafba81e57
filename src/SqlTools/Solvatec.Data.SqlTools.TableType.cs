/*
 * Distinguishes whether a SQL object is a base table or a view.
 */
namespace Solvatec.Data.SqlTools
{
	public enum TableType { Table, View };
}
