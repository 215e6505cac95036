/*
 * Turns a list of objects into a DataTable named after the element type, reading public instance
 * properties by reflection.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;

namespace Utilities;

public static class DataProcessing
{
    // One text column per public property, one row per item.
    public static DataTable ToDataTable<T>(List<T> items)
    {
        var table = new DataTable(typeof(T).Name);
        var props = typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance);
        foreach (var prop in props)
        {
            // Columns.Add with only a name creates a string column, so every value below is stored
            // as text.
            table.Columns.Add(prop.Name);
        }
        foreach (var item in items)
        {
            // Values are added in property order, which matches the column order; an empty list
            // gives a table with columns and no rows.
            table.Rows.Add(props.Select(p => p.GetValue(item)).ToArray());
        }
        return table;
    }
}
