// Stand-in for the Oracle database: rewrites the Oracle forms that the program's queries use into
// SQLite, and only those.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Oracle.DataAccess.Client
{
    internal static class OracleSql
    {
        private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Singleline;

        /// <summary>
        /// Drops -- comments, turns TO_CHAR, NVL and TO_DATE(SYSDATE) into their SQLite forms and
        /// the (+) outer joins into LEFT JOINs. String literals are left as they are.
        /// </summary>
        public static string ToSqlite(string sql)
        {
            sql = Regex.Replace(sql, @"'(?:[^']|'')*'|--[^\r\n]*", m => m.Value.StartsWith("--") ? "" : m.Value);
            sql = Regex.Replace(sql, @"\bTO_CHAR\(([^,()]+),\s*'DD/MM/RRRR'\)", "strftime('%d/%m/%Y', $1)", Options);

            // Literals are set aside while the rest is rewritten, so words and parentheses inside
            // them are not taken for SQL.
            List<string> literals = new List<string>();
            sql = Regex.Replace(sql, @"'(?:[^']|'')*'", m =>
            {
                literals.Add(m.Value);
                return "\u0001" + (literals.Count - 1) + "\u0001";
            });
            sql = Regex.Replace(sql, @"\bTO_CHAR\(([^,()]+)\)", "CAST($1 AS TEXT)", Options);
            sql = Regex.Replace(sql, @"\bNVL\(", "IFNULL(", Options);
            sql = Regex.Replace(sql, @"\bTO_DATE\(\s*SYSDATE\s*\)", "date('now', 'localtime')", Options);
            if (sql.Contains("(+)"))
            {
                sql = OuterJoins(sql);
            }
            return Regex.Replace(sql, "\u0001(\\d+)\u0001", m => literals[int.Parse(m.Groups[1].Value)]);
        }

        /// <summary>
        /// FROM A, B, C WHERE x AND A.k=B.k(+) AND B.s(+)='v' becomes FROM A, C LEFT JOIN B ON
        /// A.k=B.k AND B.s='v' WHERE x: each condition that marks a table with (+) goes to that
        /// table's ON.
        /// </summary>
        private static string OuterJoins(string sql)
        {
            Match query = Regex.Match(sql, @"^(.*?\bFROM\s)(.*?)\sWHERE\s(.*?)(\sORDER\s+BY\s.*)?$", Options);
            List<string> conditions = new List<string>();
            int depth = 0, start = 0;
            string where = query.Groups[3].Value;
            foreach (Match token in Regex.Matches(where, @"\(|\)|\bAND\b", Options))
            {
                depth += token.Value == "(" ? 1 : token.Value == ")" ? -1 : 0;
                if (depth == 0 && token.Value.Length == 3)
                {
                    conditions.Add(where.Substring(start, token.Index - start).Trim());
                    start = token.Index + 3;
                }
            }
            conditions.Add(where.Substring(start).Trim());

            Dictionary<string, List<string>> joins = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            List<string> filters = new List<string>();
            foreach (string condition in conditions)
            {
                Match outer = Regex.Match(condition, @"(\w+)\.\w+\s*\(\+\)");
                if (!outer.Success)
                {
                    filters.Add(condition);
                    continue;
                }
                if (!joins.ContainsKey(outer.Groups[1].Value))
                {
                    joins[outer.Groups[1].Value] = new List<string>();
                }
                joins[outer.Groups[1].Value].Add(Regex.Replace(condition, @"\s*\(\+\)", ""));
            }

            List<string> inner = new List<string>();
            string leftJoins = "";
            foreach (string table in query.Groups[2].Value.Split(',').Select(t => t.Trim()))
            {
                string alias = Regex.Split(table, @"\s+").Last();
                if (joins.ContainsKey(alias))
                {
                    leftJoins += " LEFT JOIN " + table + " ON " + string.Join(" AND ", joins[alias]);
                }
                else
                {
                    inner.Add(table);
                }
            }
            return query.Groups[1].Value + string.Join(", ", inner) + leftJoins
                + (filters.Count > 0 ? " WHERE " + string.Join(" AND ", filters) : "")
                + query.Groups[4].Value;
        }
    }
}
