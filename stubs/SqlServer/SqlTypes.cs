// Part of the SQL Server stand-in (System.Data.SqlClient): SQL Server's type names, their type ids in systypes and the
// .NET types SqlClient reads them as, looked up from a column's declared type in SQLite.
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace System.Data.SqlClient
{
    internal static class SqlTypes
    {
        private static readonly Regex FirstWord = new Regex(@"^\s*[\[""]?([A-Za-z_][A-Za-z0-9_]*)");

        public static readonly Dictionary<string, (int Id, Type Clr)> Known = new Dictionary<string, (int, Type)>(StringComparer.OrdinalIgnoreCase)
        {
            ["image"] = (34, typeof(byte[])),
            ["text"] = (35, typeof(string)),
            ["uniqueidentifier"] = (36, typeof(Guid)),
            ["date"] = (40, typeof(DateTime)),
            ["time"] = (41, typeof(TimeSpan)),
            ["datetime2"] = (42, typeof(DateTime)),
            ["datetimeoffset"] = (43, typeof(DateTimeOffset)),
            ["tinyint"] = (48, typeof(byte)),
            ["smallint"] = (52, typeof(short)),
            ["int"] = (56, typeof(int)),
            ["smalldatetime"] = (58, typeof(DateTime)),
            ["real"] = (59, typeof(float)),
            ["money"] = (60, typeof(decimal)),
            ["datetime"] = (61, typeof(DateTime)),
            ["float"] = (62, typeof(double)),
            ["sql_variant"] = (98, typeof(object)),
            ["ntext"] = (99, typeof(string)),
            ["bit"] = (104, typeof(bool)),
            ["decimal"] = (106, typeof(decimal)),
            ["numeric"] = (108, typeof(decimal)),
            ["smallmoney"] = (122, typeof(decimal)),
            ["bigint"] = (127, typeof(long)),
            ["varbinary"] = (165, typeof(byte[])),
            ["varchar"] = (167, typeof(string)),
            ["binary"] = (173, typeof(byte[])),
            ["char"] = (175, typeof(string)),
            ["timestamp"] = (189, typeof(byte[])),
            ["nvarchar"] = (231, typeof(string)),
            ["nchar"] = (239, typeof(string)),
            ["xml"] = (241, typeof(string)),
            ["sysname"] = (256, typeof(string))
        };

        /// <summary>
        /// SQL Server's name of a declared type: NVARCHAR(256) is nvarchar; INTEGER (SQLite's rowid, what an IDENTITY
        /// column becomes) is bigint; no type is sql_variant; another name stays as it is, in lower case.
        /// </summary>
        public static string Name(string declared)
        {
            Match match = FirstWord.Match(declared ?? string.Empty);
            if (!match.Success)
            {
                return "sql_variant";
            }
            string name = match.Groups[1].Value.ToLowerInvariant();
            return name == "integer" ? "bigint" : name;
        }

        /// <summary>
        /// The .NET type of a declared type, or null where SQLite's own reading is kept (no type, an unknown one, and
        /// REAL, which in SQLite is a double).
        /// </summary>
        public static Type ClrType(string declared)
        {
            string name = Name(declared);
            if (name == "real" || !Known.TryGetValue(name, out var known) || known.Clr == typeof(object))
            {
                return null;
            }
            return known.Clr;
        }
    }
}
