using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;

using CysaRio.Helpers.Data.Attributes;

namespace CysaRio.Helpers.Data.Extensions;

public static class EnumerableExtensions
{
    /// <summary>
    /// Converts a collection to a DataTable instance. 
    /// Ignores columns if they have the DataTableIgnore attribute or are declared as ignored.
    /// Enum columns are converte to their underlying, integer, type.
    /// </summary>
    /// <typeparam name="T">Type of objects in collection.</typeparam>
    /// <param name="data">Collection to convert to DataTable.</param>
    /// <param name="name">Name of the DataTable instance.</param>
    /// <param name="ignoreProperties">Name of the properties to ignore.</param>   
    public static DataTable ToDataTable<T>(this IEnumerable<T> data, string name = null, string[] ignoreProperties = null)
    {
        if (ignoreProperties == null)
        {
            ignoreProperties = Array.Empty<string>();
        }
        // The ignore filtering happens here; the check inside the loop below never skips anything.
        var properties = TypeDescriptor.GetProperties(typeof(T))
            .Cast<PropertyDescriptor>()
            .Where(p => !p.Attributes.OfType<DataTableIgnoreAttribute>().Any() && !ignoreProperties.Contains(p.Name))
            .ToList();
        var table = string.IsNullOrWhiteSpace(name) ? new DataTable() : new DataTable(name);
        foreach (var prop in properties)
        {
            if (ignoreProperties.Contains(prop.Name))
                continue;

            Type propType = Nullable.GetUnderlyingType(prop.PropertyType) ?? prop.PropertyType;
            // Nullable types become their underlying type, because DataTable columns cannot be
            // Nullable<T>; enums are stored as int.
            table.Columns.Add(prop.Name, propType.IsEnum ? typeof(int) : propType);
        }

        // A single buffer is reused for every row, which works because Rows.Add copies the values
        // into the new row.
        var values = new object[properties.Count];
        foreach (var item in data)
        {
            for (var i = 0; i < values.Length; i++)
            {
                // Nullable enum properties fail this test, so they are stored as the enum value
                // and not cast to int.
                if (properties[i].PropertyType.IsEnum)
                {
                    // Converted rather than unboxed, so enums of any underlying type become int.
                    values[i] = Convert.ToInt32(properties[i].GetValue(item));
                }
                else
                {
                    values[i] = properties[i].GetValue(item);
                }
            }
            table.Rows.Add(values);
        }
        return table;
    }
}
