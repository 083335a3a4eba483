/*
 * Trace listener that writes each TraceEvent message as a row in a SQL Server table, and creates
 * the table on construction when no user table of that name exists. Messages in the expected
 * layout are split into timestamp, thread id, caller and text. Otherwise the current time and
 * thread are used and the whole message is stored. Each insert opens a fresh connection and is
 * repeated under a RetryManager that backs off on deadlocks and timeouts. Write and WriteLine do
 * nothing, so only TraceEvent output reaches the table.
 */
namespace Telderix.Applications.Common {
    using System;
    using System.Data;
    using System.Data.SqlClient;
    using System.Diagnostics;

    public class SqlTraceListener : TraceListener {
        /// <summary>
        /// {0} becomes the table name with "]" doubled, which keeps the name inside the bracketed
        /// identifier; the same name also forms the primary key constraint name PK_{0}.
        /// </summary>
        const string CREATE_TABLE_SCRIPT = @"CREATE TABLE [dbo].[{0}](	[Id] [int] IDENTITY(1,1) NOT NULL,	[MachineName] [varchar](30) NOT NULL,	[ProcessId] [int] NOT NULL,	[SequenceNo] [int] NOT NULL,	[Application] [varchar](50) NOT NULL,	[TraceLevel] [varchar](30) NOT NULL,	[TimeStamp] [datetime] NOT NULL,	[ThreadId] [int] NOT NULL,	[Caller] [varchar](300) NOT NULL,	[Message] [varchar](8000) NOT NULL, CONSTRAINT [PK_{0}] PRIMARY KEY CLUSTERED (	[Id] ASC)WITH (PAD_INDEX  = OFF, STATISTICS_NORECOMPUTE  = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS  = ON, ALLOW_PAGE_LOCKS  = ON) ON [PRIMARY]) ON [PRIMARY]";

        readonly string dbConnectionString;
        readonly string traceTableName;

        /// <summary>
        /// Process id and machine name are read once per listener and stored with every row.
        /// </summary>
        int processId = Process.GetCurrentProcess().Id;
        string machineName = System.Environment.MachineName;


        /// <summary>
        /// Throws ArgumentException for a null or empty connection string or table name. A failing
        /// database connection or CREATE TABLE throws out of the constructor, since nothing here
        /// catches it.
        /// </summary>
        public SqlTraceListener(string dbConnectionString, string traceTableName) {
            if (string.IsNullOrEmpty(dbConnectionString)) {
                throw new ArgumentException("No connection string passed.", "dbConnectionString");
            }

            if (string.IsNullOrEmpty(traceTableName)) {
                throw new ArgumentException("No table name passed.", "traceTableName");
            }

            this.dbConnectionString = dbConnectionString;
            this.traceTableName = traceTableName;

            using (SqlConnection cnn = new SqlConnection(dbConnectionString)) {
                // xtype 'u' limits the match to user tables, and the name is passed as a parameter
                // rather than spliced into the query.
                string checkSql = "SELECT * FROM sysobjects WHERE xtype='u' AND name=@name";
                using (SqlCommand cmdExist = new SqlCommand(checkSql, cnn)) {
                    cmdExist.Parameters.Add(new SqlParameter("@name", SqlDbType.NVarChar)).Value = traceTableName;
                    cnn.Open();
                    using (SqlDataReader exists = cmdExist.ExecuteReader()) {
                        if (exists.HasRows == false) {
                            // Closing the reader first lets CREATE TABLE run on the same
                            // connection, which accepts one open data reader at a time unless
                            // multiple active result sets are enabled.
                            exists.Close();
                            using (SqlCommand cmd = new SqlCommand(string.Format(CREATE_TABLE_SCRIPT, traceTableName.Replace("]", "]]")), cnn)) {
                                cmd.ExecuteNonQuery();
                            }
                        }
                    }
                }
            }
        }

        public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id, string message) {
            // The filter receives the message but no extra data objects, and a filter that rejects
            // the event stops the insert.
            if (this.Filter != null && this.Filter.ShouldTrace(eventCache, source, eventType, id, message, null, null, null) == false) {
                return;
            }

            string insertStmt = String.Format(@"Insert into [{0}] (MachineName, ProcessId, SequenceNo, Application, TraceLevel, TimeStamp, ThreadId, Caller, Message )
				values(@MachineName, @ProcessId, @SequenceNo, @Application, @TraceLevel, @TimeStamp, @ThreadId, @Caller, @Message)",
                                              traceTableName.Replace("]", "]]"));

            RetryManager retryManager = new RetryManager();

            // Each pass opens its own connection. A deadlock or timeout SqlException triggers
            // Backoff before the next ShouldAttempt check, other SqlExceptions are ignored, and
            // non-SQL exceptions are logged. RetryManager decides when the loop ends.
            while (retryManager.ShouldAttempt()) {
                retryManager.BeginAttempt();

                try {
                    using (SqlConnection cnn = new SqlConnection(dbConnectionString)) {
                        using (SqlCommand cmd = new SqlCommand(insertStmt, cnn)) {
                            cnn.Open();
                            cmd.Parameters.Add(new SqlParameter("@MachineName", SqlDbType.VarChar)).Value = machineName;
                            cmd.Parameters.Add(new SqlParameter("@ProcessId", SqlDbType.Int)).Value = processId;
                            cmd.Parameters.Add(new SqlParameter("@SequenceNo", SqlDbType.Int)).Value = id;
                            cmd.Parameters.Add(new SqlParameter("@Application", SqlDbType.VarChar)).Value = source;
                            cmd.Parameters.Add(new SqlParameter("@TraceLevel", SqlDbType.VarChar)).Value = eventType.ToString();

                            // If the message does not parse, the row gets the current local time,
                            // the calling thread's managed id, an empty caller and the unsplit
                            // message.
                            ParsedFields pf = ParseMessage(message) ?? new ParsedFields { TimeStamp = DateTime.Now, ThreadId = System.Threading.Thread.CurrentThread.ManagedThreadId, Caller = "", Message = message };

                            cmd.Parameters.Add(new SqlParameter("@TimeStamp", SqlDbType.DateTime)).Value = pf.TimeStamp;
                            cmd.Parameters.Add(new SqlParameter("@ThreadId", SqlDbType.Int)).Value = pf.ThreadId;
                            cmd.Parameters.Add(new SqlParameter("@Caller", SqlDbType.VarChar)).Value = pf.Caller;
                            cmd.Parameters.Add(new SqlParameter("@Message", SqlDbType.VarChar)).Value = pf.Message;
                            cmd.ExecuteNonQuery();
                        }
                    }
                } catch (SqlException ex) {
                    if (retryManager.WasDeadlockedOrTimeout(ex)) {
                        retryManager.Backoff();
                    }
                } catch (Exception ex) {
                    TraceIt.Singleton.LogError("Encountered a problem. Description: {0}.", ex);
                }
            }
        }

        /// <summary>
        /// Plain Write and WriteLine calls are discarded.
        /// </summary>
        public override void Write(string message) {
        }

        public override void WriteLine(string message) {
        }

        /// <summary>
        /// Expects a timestamp, thread id, caller and text separated by single spaces, with the
        /// timestamp in dd/MM/yyyy-HH:mm:ss.ffff. Splitting into at most four parts keeps the
        /// spaces inside the text, so a timestamp followed by "7 Main hello world" gives ThreadId
        /// 7, Caller "Main" and Message "hello world".
        /// </summary>
        private ParsedFields ParseMessage(string message) {
            ParsedFields pf = null;

            try {
                if (string.IsNullOrEmpty(message) == false) {
                    pf = new ParsedFields();

                    string[] parsed = message.Split(new char[] { ' ' }, 4);

                    pf.TimeStamp = DateTime.ParseExact(parsed[0], "dd/MM/yyyy-HH:mm:ss.ffff", System.Globalization.CultureInfo.InvariantCulture);
                    pf.ThreadId = int.Parse(parsed[1]);
                    pf.Caller = parsed[2];
                    pf.Message = parsed[3];
                }
            } catch {
                // Fewer than four parts, a bad timestamp or a non-numeric thread id all throw and
                // end up here, and returning null makes TraceEvent use its fallback fields.
                pf = null;
            }

            return pf;
        }

        private bool IsConnected(SqlConnection connection) {
            return ConnectionState.Open == connection.State;
        }

        /// <summary>
        /// Opens the connection only when it is Closed and a non-empty connection string is given,
        /// assigning the string first. An already open connection returns true unchanged. Any other
        /// state, an empty string or an exception is logged and returns false.
        /// </summary>
        private bool Connect(string conectionString, SqlConnection connection) {
            bool ret = false;

            try {
                if (string.IsNullOrEmpty(conectionString) == false) {
                    if (IsConnected(connection)) {
                        ret = true;
                    } else {
                        switch (connection.State) {
                            case ConnectionState.Closed: {
                                    connection.ConnectionString = conectionString;
                                    connection.Open();

                                    if (ConnectionState.Open == connection.State) {
                                        ret = true;
                                    } else {
                                        TraceIt.Singleton.LogError("Connection failed. Connection state: {0}", connection.State);
                                    }

                                    break;
                                }



                            default: {
                                    TraceIt.Singleton.LogError("Connection failed, the connection is in an incorrect state: '{0}'.", connection.State);
                                    break;
                                }
                        }
                    }
                } else {
                    TraceIt.Singleton.LogError("A null Connection string was passed.");
                }
            } catch (SqlException ex) {
                TraceIt.Singleton.LogError("A SQL error was detected. Description: {0}.", ex.Message);
                Util.LogSqlError(ex);             
            } catch (Exception ex) {
                TraceIt.Singleton.LogError("An error was detected. Description: {0}.", ex);
            }

            return ret;
        }

        /// <summary>
        /// Returns true only when it closed an open connection. The finally block disposes any
        /// non-null connection in every case, so the object cannot be reused after this call.
        /// </summary>
        private bool Disconnect(SqlConnection connection) {
            bool ret = false;

            try {
                if (connection != null) {
                    switch (connection.State) {
                        case System.Data.ConnectionState.Open: {
                                connection.Close();
                                ret = true;
                                break;
                            }

                        case System.Data.ConnectionState.Closed: {
                                break;
                            }

                        default: {
                                TraceIt.Singleton.LogError("Failed to disconnect. The connection is in an incorrect state: {0}", connection.State);
                                break;
                            }
                    }
                } else {
                    TraceIt.Singleton.LogError("The connection object is null.");
                }
            } catch (SqlException ex) {
                TraceIt.Singleton.LogCritical("A SQL error was detected. Description: {0}", ex.Message);
                Util.LogSqlError(ex);
            } catch (Exception ex) {
                TraceIt.Singleton.LogCritical("An error was detected. Description: {0}", ex);
            } finally {
                if (connection != null) {
                    connection.Dispose();
                }
            }

            return ret;
        }
    }

    /// <summary>
    /// Holds the four fields ParseMessage extracts from a trace message, which TraceEvent binds to
    /// the insert parameters.
    /// </summary>
    class ParsedFields {
        public DateTime TimeStamp { get; set; }
        public int ThreadId { get; set; }
        public string Caller { get; set; }
        public string Message { get; set; }

        public ParsedFields() {
        }
    }
}
