// Part of the SQL Server stand-in (see Program.cs): the T-SQL that the library and its schema
// send, run in one in-memory SQLite database. CREATE TABLE is translated and recorded in
// sysobjects and INFORMATION_SCHEMA.COLUMNS; CREATE PROCEDURE stores the procedure's body, which
// runs with the request's parameters bound by name; other statements run as they are, with
// [brackets] and the dbo. prefix translated.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServerStub
{
    /// <summary>An error for the client: SqlException's number and message.</summary>
    internal sealed class SqlServerError : Exception
    {
        public SqlServerError(int number, string message) : base(message)
        {
            Number = number;
        }

        public int Number { get; }
    }

    /// <summary>One statement's outcome: a result set (Columns set) or a count of rows affected.</summary>
    internal sealed class Result
    {
        public List<string> Columns;
        public List<string> DeclaredTypes;
        public List<object[]> Rows;
        public long RecordsAffected = -1;
    }

    internal sealed class Database
    {
        private const int StatementFailed = 50000;

        private readonly object gate = new object();
        /// <summary>
        /// Every connection shares this one SQLite database, and it lasts only as long as the
        /// process, whereas SQL Server keeps its data across restarts.
        /// </summary>
        private readonly SqliteConnection connection = new SqliteConnection("Data Source=:memory:");
        private readonly Dictionary<string, string> procedures = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public Database()
        {
            connection.Open();
            Execute("ATTACH DATABASE ':memory:' AS INFORMATION_SCHEMA", null);
            Execute("CREATE TABLE sysobjects (name TEXT COLLATE NOCASE, xtype TEXT COLLATE NOCASE)", null);
            Execute("CREATE TABLE INFORMATION_SCHEMA.COLUMNS (TABLE_NAME TEXT COLLATE NOCASE, COLUMN_NAME TEXT COLLATE NOCASE, ORDINAL_POSITION int, " +
                    "IS_NULLABLE varchar(3), DATA_TYPE TEXT COLLATE NOCASE, CHARACTER_MAXIMUM_LENGTH int)", null);
        }

        /// <summary>A script: batches separated by GO lines.</summary>
        public void RunScript(string script)
        {
            foreach (string batch in Regex.Split(script, @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
            {
                if (batch.Trim().Length > 0)
                {
                    RunBatch(batch, new Dictionary<string, object>());
                }
            }
        }

        /// <summary>A batch: CREATE PROCEDURE takes the whole batch; otherwise statements split at ';'.</summary>
        public List<Result> RunBatch(string sql, IDictionary<string, object> parameters)
        {
            var results = new List<Result>();
            lock (gate)
            {
                List<Token> tokens = Token.Read(sql);
                if (tokens.Count > 1 && tokens[0].Is("CREATE") && (tokens[1].Is("PROCEDURE") || tokens[1].Is("PROC")))
                {
                    CreateProcedure(sql, tokens);
                    results.Add(new Result());
                    return results;
                }

                // Statements are split only at ';'. Two statements in one batch with no semicolon
                // between them therefore reach SQLite as one statement, where SQL Server needs no
                // separator.
                int start = 0;
                for (int i = 0; i <= tokens.Count; i++)
                {
                    if (i == tokens.Count || tokens[i].Text == ";")
                    {
                        if (i > start)
                        {
                            results.Add(RunStatement(tokens.GetRange(start, i - start), parameters));
                        }

                        start = i + 1;
                    }
                }
            }

            return results;
        }

        public List<Result> RunProcedure(string name, IDictionary<string, object> parameters)
        {
            string body;
            lock (gate)
            {
                if (!procedures.TryGetValue(StripSchema(name), out body))
                {
                    throw new SqlServerError(2812, string.Format("Could not find stored procedure '{0}'.", name));
                }
            }

            return RunBatch(body, parameters);
        }

        private static string StripSchema(string name)
        {
            return Regex.Replace(name, @"^\[?dbo\]?\.", "", RegexOptions.IgnoreCase).Trim('[', ']');
        }

        /// <summary>CREATE PROC[EDURE] name [@p type, ...] AS statement: the body is kept by name.</summary>
        private void CreateProcedure(string sql, List<Token> tokens)
        {
            int at = 2;
            string name = QualifiedName(tokens, ref at);
            Token asToken = tokens.Skip(at).FirstOrDefault(t => t.Is("AS") && !t.Quoted);
            if (asToken == null)
            {
                throw new SqlServerError(156, "Incorrect syntax near the keyword 'PROCEDURE': AS is missing.");
            }

            if (procedures.ContainsKey(name))
            {
                throw new SqlServerError(2714, string.Format("There is already an object named '{0}' in the database.", name));
            }

            // The procedure lives only in this dictionary. Unlike SQL Server, no sysobjects row is
            // added for it, and the parameter list before AS is neither kept nor checked. A call
            // binds whatever parameters arrive, by name.
            procedures[name] = sql.Substring(asToken.End);
        }

        /// <summary>A name with an optional dbo. schema; at moves past it.</summary>
        private static string QualifiedName(List<Token> tokens, ref int at)
        {
            if (at + 2 < tokens.Count && tokens[at].IsSchema(tokens[at + 1]))
            {
                at += 2;
            }

            return tokens[at++].Text;
        }

        private Result RunStatement(List<Token> tokens, IDictionary<string, object> parameters)
        {
            if (tokens.Count > 1 && tokens[0].Is("CREATE") && tokens[1].Is("TABLE"))
            {
                CreateTable(tokens);
                return new Result();
            }

            var sql = new StringBuilder();
            for (int i = 0; i < tokens.Count; i++)
            {
                if (i + 1 < tokens.Count && tokens[i].IsSchema(tokens[i + 1]))
                {
                    i++;
                    continue;
                }

                bool glued = sql.Length == 0 || tokens[i].Text == "." || (i > 0 && tokens[i - 1].Text == ".");
                sql.Append(glued ? "" : " ").Append(tokens[i].Sqlite);
            }

            Result result = Execute(sql.ToString(), parameters);
            bool changesRows = tokens[0].Is("INSERT") || tokens[0].Is("UPDATE") || tokens[0].Is("DELETE");
            if (result.Columns == null && !changesRows)
            {
                result.RecordsAffected = -1;
            }

            return result;
        }

        /// <summary>
        /// CREATE TABLE [dbo].name (column type[(n)] [IDENTITY(s,i)] [NOT] NULL, ...,
        /// [CONSTRAINT name] PRIMARY KEY [CLUSTERED] (columns) [WITH (...)] [ON group]) [ON group].
        /// </summary>
        private void CreateTable(List<Token> tokens)
        {
            int at = 2;
            string table = QualifiedName(tokens, ref at);
            if (at >= tokens.Count || tokens[at].Text != "(")
            {
                throw new SqlServerError(102, "Incorrect syntax near CREATE TABLE.");
            }

            var columns = new List<string>();
            var primaryKey = new List<string>();
            string identity = null;
            var catalog = new List<object[]>();
            foreach (List<Token> item in Items(tokens, at))
            {
                int k = 0;
                if (item[0].Is("CONSTRAINT"))
                {
                    k = 2;
                }

                // UNIQUE columns join the same list as PRIMARY KEY columns, so a table's UNIQUE
                // and PRIMARY KEY constraints become one combined key, where SQL Server keeps each
                // constraint separate.
                if (item[k].Is("PRIMARY") || item[k].Is("UNIQUE"))
                {
                    int open = item.FindIndex(k, t => t.Text == "(");
                    for (int j = open + 1; j < item.Count && item[j].Text != ")"; j++)
                    {
                        if (item[j].Text != "," && !item[j].Is("ASC") && !item[j].Is("DESC"))
                        {
                            primaryKey.Add(item[j].Text);
                        }
                    }

                    continue;
                }

                string name = item[0].Text;
                string type = item[1].Text.ToLowerInvariant();
                int? length = null;
                k = 2;
                if (k < item.Count && item[k].Text == "(")
                {
                    length = item[k + 1].Is("MAX") ? -1 : int.Parse(item[k + 1].Text);
                    k = item.FindIndex(k, t => t.Text == ")") + 1;
                }

                bool notNull = false;
                bool isIdentity = false;
                for (; k < item.Count; k++)
                {
                    if (item[k].Is("NOT") && k + 1 < item.Count && item[k + 1].Is("NULL"))
                    {
                        notNull = true;
                    }
                    else if (item[k].Is("IDENTITY"))
                    {
                        // The seed and increment in IDENTITY(s,i) are not read. SQLite's
                        // AUTOINCREMENT numbers from 1 in steps of 1, where SQL Server starts at
                        // the seed and steps by the increment.
                        isIdentity = true;
                    }
                    else if (item[k].Is("PRIMARY"))
                    {
                        primaryKey.Add(name);
                    }
                }

                // Lengths such as varchar(10) reach only the catalog. SQLite does not enforce
                // them, so longer values are stored where SQL Server would reject them. COLLATE
                // NOCASE folds only ASCII letters, unlike the server's case-insensitive collation.
                bool text = type.Contains("char") || type.Contains("text");
                string column = Quote(name) + " " + (isIdentity ? "INTEGER PRIMARY KEY AUTOINCREMENT" : type + (text ? " COLLATE NOCASE" : ""));
                columns.Add(column + (notNull ? " NOT NULL" : ""));
                if (isIdentity)
                {
                    identity = name;
                }

                catalog.Add(new object[] { table, name, catalog.Count + 1, notNull || isIdentity ? "NO" : "YES", type, text ? length : null });
            }

            if (primaryKey.Count > 0 && !(primaryKey.Count == 1 && string.Equals(primaryKey[0], identity, StringComparison.OrdinalIgnoreCase)))
            {
                columns.Add((identity == null ? "PRIMARY KEY (" : "UNIQUE (") + string.Join(", ", primaryKey.Select(Quote)) + ")");
            }

            Execute("CREATE TABLE " + Quote(table) + " (" + string.Join(", ", columns) + ")", null);
            Execute("INSERT INTO sysobjects (name, xtype) VALUES (@name, 'U')", new Dictionary<string, object> { { "@name", table } });
            foreach (object[] row in catalog)
            {
                Execute("INSERT INTO INFORMATION_SCHEMA.COLUMNS VALUES (@table, @column, @position, @nullable, @type, @length)",
                    new Dictionary<string, object>
                    {
                        { "@table", row[0] }, { "@column", row[1] }, { "@position", row[2] },
                        { "@nullable", row[3] }, { "@type", row[4] }, { "@length", row[5] },
                    });
            }
        }

        /// <summary>The comma-separated items inside the parentheses that open at tokens[open].</summary>
        private static IEnumerable<List<Token>> Items(List<Token> tokens, int open)
        {
            int depth = 0;
            var item = new List<Token>();
            for (int i = open + 1; i < tokens.Count; i++)
            {
                string text = tokens[i].Quoted ? null : tokens[i].Text;
                if (depth == 0 && (text == "," || text == ")"))
                {
                    if (item.Count > 0)
                    {
                        yield return item;
                    }

                    if (text == ")")
                    {
                        yield break;
                    }

                    item = new List<Token>();
                    continue;
                }

                depth += text == "(" ? 1 : text == ")" ? -1 : 0;
                item.Add(tokens[i]);
            }
        }

        private static string Quote(string name)
        {
            return "\"" + name.Replace("\"", "\"\"") + "\"";
        }

        private Result Execute(string sql, IDictionary<string, object> parameters)
        {
            try
            {
                using (SqliteCommand command = connection.CreateCommand())
                {
                    command.CommandText = sql;
                    if (parameters != null)
                    {
                        foreach (KeyValuePair<string, object> parameter in parameters)
                        {
                            if (Regex.IsMatch(sql, Regex.Escape(parameter.Key) + @"\b", RegexOptions.IgnoreCase))
                            {
                                command.Parameters.AddWithValue(parameter.Key, parameter.Value ?? DBNull.Value);
                            }
                        }
                    }

                    using (SqliteDataReader reader = command.ExecuteReader())
                    {
                        var result = new Result();
                        if (reader.FieldCount > 0)
                        {
                            result.Columns = new List<string>();
                            result.DeclaredTypes = new List<string>();
                            result.Rows = new List<object[]>();
                            for (int i = 0; i < reader.FieldCount; i++)
                            {
                                result.Columns.Add(reader.GetName(i));
                                result.DeclaredTypes.Add(reader.GetDataTypeName(i));
                            }

                            while (reader.Read())
                            {
                                object[] row = new object[reader.FieldCount];
                                for (int i = 0; i < row.Length; i++)
                                {
                                    row[i] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                                }

                                result.Rows.Add(row);
                            }
                        }

                        reader.Close();
                        result.RecordsAffected = reader.RecordsAffected;
                        return result;
                    }
                }
            }
            catch (SqliteException ex)
            {
                // Every SQLite failure, such as a key violation, reaches the client as number
                // 50000 with SQLite's message, not with the number and text SQL Server would give.
                throw new SqlServerError(StatementFailed, ex.Message);
            }
        }
    }

    /// <summary>A T-SQL token: a word or [bracketed] name, a number, a 'string', an @parameter or a symbol.</summary>
    internal sealed class Token
    {
        public string Text;
        public bool Quoted;
        public string Sqlite;
        public int End;

        public bool Is(string word)
        {
            return !Quoted && string.Equals(Text, word, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>dbo or [dbo] followed by a dot: the schema prefix, which SQLite does not have.</summary>
        public bool IsSchema(Token next)
        {
            return string.Equals(Text, "dbo", StringComparison.OrdinalIgnoreCase) && next.Text == "." && !next.Quoted;
        }

        public static List<Token> Read(string sql)
        {
            var tokens = new List<Token>();
            int i = 0;
            while (i < sql.Length)
            {
                char c = sql[i];
                int start = i;
                if (char.IsWhiteSpace(c))
                {
                    i++;
                    continue;
                }

                if (c == '-' && i + 1 < sql.Length && sql[i + 1] == '-')
                {
                    while (i < sql.Length && sql[i] != '\n')
                    {
                        i++;
                    }

                    continue;
                }

                var token = new Token();
                if (c == '[')
                {
                    int close = sql.IndexOf(']', i);
                    while (close + 1 < sql.Length && sql[close + 1] == ']')
                    {
                        close = sql.IndexOf(']', close + 2);
                    }

                    token.Text = sql.Substring(i + 1, close - i - 1).Replace("]]", "]");
                    token.Quoted = true;
                    token.Sqlite = "\"" + token.Text.Replace("\"", "\"\"") + "\"";
                    i = close + 1;
                }
                else if (c == '\'' || ((c == 'N' || c == 'n') && i + 1 < sql.Length && sql[i + 1] == '\''))
                {
                    int open = c == '\'' ? i : i + 1;
                    int close = open + 1;
                    while (close < sql.Length && (sql[close] != '\'' || (close + 1 < sql.Length && sql[close + 1] == '\'')))
                    {
                        close += sql[close] == '\'' ? 2 : 1;
                    }

                    token.Text = sql.Substring(open, close - open + 1);
                    token.Quoted = true;
                    token.Sqlite = token.Text;
                    i = close + 1;
                }
                else if (char.IsLetterOrDigit(c) || c == '_' || c == '@' || c == '#')
                {
                    while (i < sql.Length && (char.IsLetterOrDigit(sql[i]) || sql[i] == '_' || sql[i] == '@' || sql[i] == '#' || sql[i] == '$'))
                    {
                        i++;
                    }

                    token.Text = sql.Substring(start, i - start);
                    token.Sqlite = token.Text;
                }
                else
                {
                    bool pair = i + 1 < sql.Length && "<>!".IndexOf(c) >= 0 && "=>".IndexOf(sql[i + 1]) >= 0;
                    i += pair ? 2 : 1;
                    token.Text = sql.Substring(start, i - start);
                    token.Sqlite = token.Text;
                }

                token.End = i;
                tokens.Add(token);
            }

            return tokens;
        }
    }
}
