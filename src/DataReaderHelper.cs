using System;
using System.Data;
using System.Threading.Tasks;

using Microsoft.Data.SqlClient;

namespace CysaRio.Helpers.Data;

/// <summary>
/// Extensions for the <see cref="SqlDataReader"/> class.
/// </summary>
public static class DataReaderHelper
{
    /// <summary>
    /// Gets the value for the specified column name and returns the value of a specifed type.
    /// </summary>
    /// <typeparam name="T">The type to return the column value as.</typeparam>     
    /// <param name="column">The column name to pull the value from.</param>
    public static T Field<T>(this SqlDataReader reader, string column)
    {
        // GetOrdinal throws IndexOutOfRangeException on an unknown column, so the negative check
        // below acts only as a guard.
        var index = reader.GetOrdinal(column);
        if (index < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(column));
        }
        // A database NULL gives default(T), for example 0 for int, rather than throwing.
        if (reader.IsDBNull(index))
            return default(T);

        return reader.GetFieldValue<T>(index);
    }

    public static async Task<T> FieldAsync<T>(this SqlDataReader reader, string column)
    {
        var index = reader.GetOrdinal(column);
        if (index < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(column));
        }
        if (reader.IsDBNull(index))
            return default(T);

        return await reader.GetFieldValueAsync<T>(index);
    }
}
