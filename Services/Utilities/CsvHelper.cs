using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace Utilities;

public static class CsvHelper
{
    // Header of the public property names, then one line per item; values with a comma, quote or
    // line break are quoted.
    public static Stream ConvertToCsvStream<T>(IEnumerable<T> data)
    {
        var props = typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance);
        var csv = new StringBuilder().AppendLine(string.Join(",", props.Select(p => Quote(p.Name))));
        foreach (var item in data)
        {
            csv.AppendLine(string.Join(",", props.Select(p => Quote(Convert.ToString(p.GetValue(item))))));
        }
        return new MemoryStream(Encoding.UTF8.GetBytes(csv.ToString()));
    }

    private static string Quote(string value) =>
        value == null || value.IndexOfAny([',', '"', '\r', '\n']) < 0 ? value : "\"" + value.Replace("\"", "\"\"") + "\"";
}
