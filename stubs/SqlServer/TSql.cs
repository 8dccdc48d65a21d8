// Stand-in for SQL Server: rewrites T-SQL into SQLite's dialect, outside string literals:
// dbo and other schemas, TOP, WITH(NOLOCK), N'..', = 'false', GUID literals, + beside a string,
// 0x.., (max), and FROM clauses whose ON conditions nest, which get parentheses.
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace System.Data.SqlClient
{
    internal static class TSql
    {
        private const char Mark = '\u0001';
        private static readonly Regex Literal = new Regex(Mark + @"(\d+)" + Mark);
        private static readonly Regex Guid = new Regex(@"^'[0-9a-fA-F]{8}-([0-9a-fA-F]{4}-){3}[0-9a-fA-F]{12}'$");

        /// <summary>
        /// Drops comments; string literals stay as they are.
        /// </summary>
        internal static string StripComments(string sql)
        {
            List<string> literals;
            return Unmask(Mask(sql, out literals), literals, false);
        }

        /// <summary>
        /// Replaces every string literal by a numbered mark and drops comments.
        /// </summary>
        private static string Mask(string sql, out List<string> literals)
        {
            literals = new List<string>();
            var masked = new StringBuilder();
            for (int i = 0; i < sql.Length; i++)
            {
                if (sql[i] == '\'')
                {
                    int end = i + 1;
                    while (end < sql.Length && (sql[end] != '\'' || (end + 1 < sql.Length && sql[end + 1] == '\'')))
                        end += sql[end] == '\'' ? 2 : 1;
                    literals.Add(sql.Substring(i, Math.Min(end + 1, sql.Length) - i));
                    masked.Append(Mark).Append(literals.Count - 1).Append(Mark);
                    i = end;
                }
                else if (sql[i] == '-' && i + 1 < sql.Length && sql[i + 1] == '-')
                {
                    while (i < sql.Length && sql[i] != '\n')
                        i++;
                    masked.Append('\n');
                }
                else if (sql[i] == '/' && i + 1 < sql.Length && sql[i + 1] == '*')
                {
                    int end = sql.IndexOf("*/", i + 2, StringComparison.Ordinal);
                    i = end < 0 ? sql.Length : end + 1;
                    masked.Append(' ');
                }
                else
                {
                    masked.Append(sql[i]);
                }
            }
            return masked.ToString();
        }

        private static string Unmask(string masked, List<string> literals, bool lowerGuids)
        {
            return Literal.Replace(masked, m =>
            {
                string literal = literals[int.Parse(m.Groups[1].Value)];
                // Only literals shaped like a GUID are lowered, because SQLite compares such text
                // letter case by letter case, while SQL Server compares uniqueidentifier values
                // without regard to case.
                return lowerGuids && Guid.IsMatch(literal) ? literal.ToLowerInvariant() : literal;
            });
        }

        /// <summary>
        /// The SQLite name of a (schema-qualified) object: dbo.X is X, s.X is s_X.
        /// </summary>
        internal static string Name(string name, ISet<string> schemas)
        {
            return QualifiedNames(name, schemas).Trim('[', ']');
        }

        private static string QualifiedNames(string sql, ISet<string> schemas)
        {
            sql = Regex.Replace(sql, @"(\[dbo\]|\bdbo)\.", string.Empty, RegexOptions.IgnoreCase);
            return Regex.Replace(sql, @"(\[(?<schema>\w+)\]|\b(?<schema>\w+))\.(\[(?<name>[^\]]+)\]|(?<name>\w+))", m =>
            {
                if (!schemas.Contains(m.Groups["schema"].Value))
                    return m.Value;
                string name = m.Groups["schema"].Value + "_" + m.Groups["name"].Value;
                return Regex.IsMatch(name, @"^\w+$") ? name : "[" + name + "]";
            });
        }

        internal static string Translate(string sql, ISet<string> schemas)
        {
            List<string> literals;
            string masked = Mask(sql, out literals);
            masked = QualifiedNames(masked, schemas);
            // The NOLOCK hint is removed outright, unlike SQL Server, which reads without taking
            // shared locks under it; SQLite just reads as usual.
            masked = Regex.Replace(masked, @"\bWITH\s*\(\s*NOLOCK\s*\)", " ", RegexOptions.IgnoreCase);
            masked = Regex.Replace(masked, @"\bN(?=" + Mark + ")", string.Empty);
            masked = Regex.Replace(masked, @"=\s*" + Mark + @"(\d+)" + Mark, m =>
            {
                string literal = literals[int.Parse(m.Groups[1].Value)].ToLowerInvariant();
                // 'true' and 'false' after = become 1 and 0, the numbers SQL Server converts these
                // strings to when it compares them with a bit column.
                return literal == "'false'" ? "= 0" : literal == "'true'" ? "= 1" : m.Value;
            });
            masked = Regex.Replace(masked, @"\+(?=\s*" + Mark + ")", "||");
            // Only a + next to a string literal becomes ||; a + between two string columns stays
            // +, which SQLite adds as numbers where SQL Server would concatenate.
            masked = Regex.Replace(masked, @"(?<=" + Mark + @"\s*)\+", "||");
            masked = Regex.Replace(masked, @"\b0x([0-9a-fA-F]+)\b", "X'$1'");
            // (max) is dropped from types such as nvarchar(max), as SQLite sets no length on text.
            masked = Regex.Replace(masked, @"\(\s*max\s*\)", string.Empty, RegexOptions.IgnoreCase);
            masked = Top(masked);
            masked = NestedJoins(masked);
            return Unmask(masked, literals, true);
        }

        /// <summary>
        /// TOP(n) becomes LIMIT n at the end of its statement or subquery.
        /// </summary>
        private static string Top(string sql)
        {
            var top = Regex.Match(sql, @"\bTOP\s*\(\s*(\d+)\s*\)|\bTOP\s+(\d+)", RegexOptions.IgnoreCase);
            while (top.Success)
            {
                int depth = 0, end = top.Index + top.Length;
                for (; end < sql.Length; end++)
                {
                    if (sql[end] == '(')
                        depth++;
                    else if (sql[end] == ')' && depth-- == 0)
                        break;
                    else if (sql[end] == ';' && depth == 0)
                        break;
                }
                string limit = " LIMIT " + (top.Groups[1].Success ? top.Groups[1].Value : top.Groups[2].Value) + " ";
                sql = sql.Substring(0, top.Index) + sql.Substring(top.Index + top.Length, end - top.Index - top.Length) + limit + sql.Substring(end);
                top = Regex.Match(sql, @"\bTOP\s*\(\s*(\d+)\s*\)|\bTOP\s+(\d+)", RegexOptions.IgnoreCase);
            }
            return sql;
        }

        #region nested joins

        private static readonly Regex ClauseEnd = new Regex(@"\b(WHERE|GROUP|ORDER|HAVING|UNION|EXCEPT|INTERSECT|LIMIT)\b", RegexOptions.IgnoreCase);

        /// <summary>
        /// A JOIN B JOIN C ON c1 ON c2 is read, as standard SQL reads it, A JOIN (B JOIN C ON c1) ON c2;
        /// SQLite needs the parentheses written.
        /// </summary>
        private static string NestedJoins(string sql)
        {
            foreach (var from in Regex.Matches(sql, @"\bFROM\b", RegexOptions.IgnoreCase).Cast<Match>().Reverse())
            {
                int start = from.Index + from.Length, end = start, depth = 0;
                for (; end < sql.Length; end++)
                {
                    if (sql[end] == '(')
                        depth++;
                    else if (sql[end] == ')' && depth-- == 0)
                        break;
                    else if (depth == 0 && (sql[end] == ';' || (ClauseEnd.Match(sql, end) is Match m && m.Success && m.Index == end && (end == 0 || !char.IsLetterOrDigit(sql[end - 1])))))
                        break;
                }
                var parser = new JoinParser(sql.Substring(start, end - start));
                string rewritten = parser.Table(out bool isJoin);
                if (parser.Nested)
                    sql = sql.Substring(0, start) + rewritten + sql.Substring(end);
            }
            return sql;
        }

        private sealed class JoinParser
        {
            private readonly List<string> tokens = new List<string>();
            private int position;
            internal bool Nested;

            internal JoinParser(string clause)
            {
                // each token keeps the white space before it; a parenthesised group is one token
                foreach (Match m in Regex.Matches(clause, @"\s*(\((?>[^()]+|\((?<d>)|\)(?<-d>))*(?(d)(?!))\)|[^\s()]+)|\s+$"))
                    tokens.Add(m.Value);
            }

            private bool Is(params string[] words)
            {
                return position < tokens.Count && words.Contains(tokens[position].Trim(), StringComparer.OrdinalIgnoreCase);
            }

            private bool AtJoin
            {
                get { return Is("JOIN", "INNER", "LEFT", "RIGHT", "FULL", "CROSS"); }
            }

            internal string Table(out bool isJoin)
            {
                isJoin = false;
                var text = new StringBuilder();
                if (tokens.Count == 0)
                    return string.Empty;
                do
                    text.Append(tokens[position++]);
                while (position < tokens.Count && !AtJoin && !Is("ON"));
                while (AtJoin)
                {
                    while (!Is("JOIN"))
                        text.Append(tokens[position++]);
                    text.Append(tokens[position++]);
                    bool rightIsJoin;
                    string right = Table(out rightIsJoin);
                    if (rightIsJoin)
                    {
                        Nested = true;
                        right = " (" + right + ")";
                    }
                    text.Append(right);
                    if (Is("ON"))
                    {
                        do
                            text.Append(tokens[position++]);
                        while (position < tokens.Count && !AtJoin && !Is("ON"));
                    }
                    isJoin = true;
                }
                return text.ToString();
            }
        }

        #endregion
    }
}
