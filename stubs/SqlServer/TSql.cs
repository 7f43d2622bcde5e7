// Stand-in for SQL Server: the T-SQL that the project sends, said in SQLite, and the values it binds.
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace SqlServer.StandIn
{
    public static class TSql
    {
        /// <summary>DateTimeOffset values are kept as ordered numbers, so that they compare and sort.</summary>
        public static readonly DateTimeOffsetToBinaryConverter Time = new DateTimeOffsetToBinaryConverter();

        public static string Translate(string sql)
        {
            sql = Regex.Replace(sql, @"(?<![\w\]\.""])\w+\.\[(\w+)\]", "[$1]");
            sql = Regex.Replace(sql, @"\bDATEADD\(\s*(\w+)\s*,", "DATEADD('$1',", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"\bJSON_MODIFY\(", "json_set(", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"\bJSON_QUERY\(", "json(", RegexOptions.IgnoreCase);
            // TOP n is asked of scalar subqueries here, which give their first row anyway.
            sql = Regex.Replace(sql, @"\bselect\s+top\s*\(?\s*\d+\s*\)?\s", "select ", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"\bconvert\(\s*n?(var)?char\(\w+\)\s*,", "CONVERT_TEXT(", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"\bisnull\(", "ifnull(", RegexOptions.IgnoreCase);
            // String concatenation: + next to a string literal.
            return Regex.Replace(sql, @"'\s*\+|\+\s*'", m => m.Value.StartsWith("'") ? "'||" : "||'");
        }

        public static object Value(object value)
        {
            return value switch
            {
                null => DBNull.Value,
                Guid guid => guid.ToString().ToUpperInvariant(),
                Enum e => Convert.ToInt64(e),
                bool b => b ? 1L : 0L,
                DateTimeOffset time => Time.ConvertToProvider(time),
                _ => value
            };
        }

        public static long Now() => (long)Time.ConvertToProvider(DateTimeOffset.Now);

        public static long DateAdd(string part, double number, long time)
        {
            var value = (DateTimeOffset)Time.ConvertFromProvider(time);
            value = part.ToLowerInvariant() switch
            {
                "millisecond" or "ms" => value.AddMilliseconds(number),
                "second" or "ss" or "s" => value.AddSeconds(number),
                "minute" or "mi" or "n" => value.AddMinutes(number),
                "hour" or "hh" => value.AddHours(number),
                "day" or "dd" or "d" => value.AddDays(number),
                "month" or "mm" or "m" => value.AddMonths((int)number),
                "year" or "yy" or "yyyy" => value.AddYears((int)number),
                _ => throw new NotSupportedException("DATEADD " + part)
            };
            return (long)Time.ConvertToProvider(value);
        }
    }
}
