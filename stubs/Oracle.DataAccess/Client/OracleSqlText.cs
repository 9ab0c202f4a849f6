// Stand-in for ODP.NET over PostgreSQL: rewrites the Oracle forms that PostgreSQL 15 lacks, on the SQL text,
// by general rules: "ROWNUM <= n" in a query level -> that level gets LIMIT n and the predicate becomes true;
// any other ROWNUM -> row_number() over (); the outer-join mark (+) is dropped; a subquery in FROM without alias gets one.
using System.Text.RegularExpressions;

namespace Oracle.DataAccess.Client
{
    internal static class OracleSqlText
    {
        private static readonly Regex RownumLimit = new Regex(@"\bROWNUM\s*(<=?)\s*(\d+)", RegexOptions.IgnoreCase);
        private static readonly Regex Rownum = new Regex(@"\bROWNUM\b", RegexOptions.IgnoreCase);
        private static readonly Regex OuterJoin = new Regex(@"\(\s*\+\s*\)");
        private static readonly Regex FromSubquery = new Regex(@"\bFROM\s*\(", RegexOptions.IgnoreCase);
        private static readonly Regex AliasFollows = new Regex(@"\G\s*(?!(WHERE|GROUP|ORDER|UNION|INTERSECT|EXCEPT|MINUS|HAVING|LIMIT|CONNECT|START|FETCH|FOR|WINDOW)\b)[A-Za-z_\p{L}]", RegexOptions.IgnoreCase);

        public static string Rewrite(string sql)
        {
            Match m;
            while ((m = RownumLimit.Match(Mask(sql))).Success)
            {
                int limit = int.Parse(m.Groups[2].Value) - (m.Groups[1].Value == "<" ? 1 : 0);
                int end = LevelEnd(Mask(sql), m.Index);
                // In Oracle, ROWNUM <= n in a level that also has ORDER BY takes n rows before
                // sorting. LIMIT here takes them after sorting, so such a query can return other
                // rows.
                sql = sql.Substring(0, m.Index) + "TRUE" + sql.Substring(m.Index + m.Length, end - m.Index - m.Length)
                    + " LIMIT " + limit + sql.Substring(end);
            }
            while ((m = Rownum.Match(Mask(sql))).Success)
            {
                sql = sql.Substring(0, m.Index) + "row_number() over ()" + sql.Substring(m.Index + m.Length);
            }
            while ((m = OuterJoin.Match(Mask(sql))).Success)
            {
                sql = sql.Remove(m.Index, m.Length);
            }
            int alias = 0;
            for (m = FromSubquery.Match(Mask(sql)); m.Success; m = FromSubquery.Match(Mask(sql), m.Index + m.Length))
            {
                int close = LevelEnd(Mask(sql), m.Index + m.Length);
                if (!AliasFollows.IsMatch(Mask(sql), close + 1))
                {
                    sql = sql.Insert(close + 1, " subquery_" + ++alias);
                }
            }
            return sql;
        }

        /// <summary>Where the query level holding position start ends: its closing parenthesis, or the end of the text.</summary>
        private static int LevelEnd(string masked, int start)
        {
            int depth = 0;
            for (int i = start; i < masked.Length; i++)
            {
                if (masked[i] == '(') depth++;
                else if (masked[i] == ')' && depth-- == 0) return i;
            }
            return masked.Length;
        }

        /// <summary>The text with string literals, quoted names and comments blanked, so that only SQL itself is matched.</summary>
        private static string Mask(string sql)
        {
            return Regex.Replace(sql, @"'(?:[^']|'')*'|""[^""]*""|/\*.*?\*/|--[^\n]*", x => new string(' ', x.Length), RegexOptions.Singleline);
        }
    }
}
