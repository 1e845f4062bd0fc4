/*
 * Null-or-empty checks for tables and rows, plus column adders that return the same table so calls
 * chain.
 */
using System;
using System.Data;

namespace CysaRio.Helpers.Data;

public static class DataTableExtensions
{
    public static bool IsNullOrEmpty(this DataTable table)
    {
        if (table is null)
        {
            return true;
        }

        if (table.Rows.Count == 0)
        {
            return true;
        }

        return false;
    }

    public static bool IsNullOrMissing(this DataRow row, string columnName)
    {
        if (row is null)
        {
            return true;
        }

        // A column the row's table lacks counts as a database null, so callers skip schema checks.
        if (!row.Table.Columns.Contains(columnName))
        {
            return true;
        }

        if (row[columnName] == DBNull.Value)
        {
            return true;
        }

        return false;
    }

    public static DataTable AddColumn<T>(this DataTable table, string columnName, Type type)
    {
        table.Columns.Add(columnName, type);
        return table;
    }

    public static DataTable AddColumn<T>(this DataTable table, string columnName, Type type, Func<T> defaultSet)
    {
        table.AddColumn<T>(columnName, type);
        // defaultSet runs once per existing row, so each row can get a fresh value; an empty table
        // never calls it.
        foreach (DataRow row in table.Rows)
        {
            row[columnName] = defaultSet();
        }
        return table;
    }
}
