/*
 * Reads a table's column metadata from SQL Server by calling the stored procedure GetColumnDetails
 * and turning each returned row into a ColumnDetails value keyed by lower-cased column name. One
 * SqlConnection, created empty in the constructor, is shared by every call. GetColumnDetails asks
 * Connect to reuse it if open or to open it if closed, runs the procedure on it, and maps each
 * data_type text to SqlDbType through GetDataType. Each attempt runs inside a RetryManager loop,
 * and failures are logged and make the result null. Dispose closes, disposes and clears the shared
 * connection through Disconnect, so lookups go before it.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.Data.SqlClient;

namespace Telderix.Applications.Common
{
    /// <summary>
    /// Keeps one connection for its whole lifetime and opens it on demand. It implements
    /// IDisposable so callers can release that connection with using or Dispose.
    /// </summary>
    public class GetTableSchemaDetails : IDisposable
    {
        /// <summary>
        /// Kept from the constructor and copied into the connection each time Connect opens a
        /// closed connection.
        /// </summary>
        private readonly string dbConnectionString = null;
        /// <summary>
        /// The single connection that all lookups share. Disconnect sets it to null after disposing
        /// it.
        /// </summary>
        private SqlConnection connection = null;
        /// <summary>
        /// Set once Dispose has run, so a second Dispose call does nothing.
        /// </summary>
        private bool disposed = false;

        /// <summary>
        /// Only the presence and length of the string are checked here. No connection is opened
        /// until the first lookup.
        /// </summary>
        public GetTableSchemaDetails(string dbConnectionString)
        {
            // Check the parameters
            if (String.IsNullOrEmpty(dbConnectionString))
            {
                // An empty string is also reported with ArgumentNullException, the same as null.
                throw new ArgumentNullException("dbConnectionString", "A database connection string must be provided.");
            }
            else
            {
                // A string of 9 characters is rejected and one of 10 is accepted. Its syntax is
                // first parsed when Connect assigns it to the connection.
                if (dbConnectionString.Length < 10)
                {
                    throw new ArgumentException("A valid database connection string must be provided.", "dbConnectionString");
                }
                else
                {
                    // Init the data store class
                    this.dbConnectionString = dbConnectionString;
                    // Created without a connection string. Connect supplies it just before Open,
                    // and SqlConnection only allows that while the connection is closed.
                    this.connection = new SqlConnection();
                }
            }
        }

        /// <summary>
        /// Returns column details keyed by lower-cased column name. The result is empty when the
        /// procedure returns no rows, and null when the details could not be read.
        /// </summary>
        public Dictionary<string, ColumnDetails> GetColumnDetails(string tableName)
        {
            // We use a Dictionary here, as we can use it to find the value (column name) quickly
            Dictionary<string, ColumnDetails> tableData = null;

            // Init
            RetryManager retry = new RetryManager();

            // The loop runs while retry.ShouldAttempt() returns true. tableData is replaced on
            // each pass, so only the outcome of the final attempt is returned.
            while (retry.ShouldAttempt())
            {
                retry.BeginAttempt();

                // Each attempt starts with an empty result, so a retry re-reads every column.
                tableData = new Dictionary<string, ColumnDetails>();
                // Every failure inside this block sets tableData to null, so a caller never
                // receives a partly filled dictionary.
                try
                {
                    // Attempt to connect to the database
                    if (Connect())
                    {
                        // The command runs on the shared connection that Connect just opened or
                        // found open. Nothing here closes it, so it stays open for the next call.
                        using (SqlCommand sqlCommand = new SqlCommand("GetColumnDetails", this.connection))
                        {
                            sqlCommand.CommandType = CommandType.StoredProcedure; // It is a stored procedure that is being used here

                            // Set up the parameters
                            sqlCommand.Parameters.Add(new SqlParameter("@TableName", SqlDbType.VarChar, 128)).Value = tableName;

                            // This operation should take less than 5ms
                            IntervalTimer timer = new IntervalTimer();
                            // The timer covers only ExecuteReader, up to the point the reader is
                            // returned, and not the reading of rows below.
                            using (SqlDataReader dataReader = sqlCommand.ExecuteReader())
                            {
                                timer.Stop();

                                // A run of 5.2 ms logs a warning; exactly 5 ms does not.
                                if (timer.Interval.TotalMilliseconds > 5)
                                {
                                    TraceIt.Singleton.LogWarn("The stored procedure 'GetColumnDetails' took {0} to run.", timer);
                                }

                                // If we found something
                                if (dataReader.HasRows)
                                {
                                    while (dataReader.Read())
                                    {
                                        // Create a new ColumnDetails object with the column name that has been retrieved
                                        string columnName = dataReader["column_name"].ToString().ToLower();
                                        // Only the exact upper-case text YES counts as nullable.
                                        // Values such as yes, NO, an empty value or DBNull (whose
                                        // ToString is empty) all give false.
                                        bool isNullable = dataReader["is_nullable"].ToString() == "YES" ? true : false;
                                        // An unmapped type name throws ArgumentException. The
                                        // general catch below logs it, and null is returned.
                                        SqlDbType dataType = GetDataType(dataReader["data_type"].ToString());

                                        int? characterMaximumLength = null;
                                        // DBNull is checked first, because casting DBNull.Value to
                                        // int would throw. A DBNull length leaves the value null.
                                        if (!dataReader.IsDBNull(dataReader.GetOrdinal("character_maximum_length")))
                                        {
                                            // The unboxing cast needs the reader to return a boxed
                                            // Int32. Any other numeric type throws
                                            // InvalidCastException, which the general catch turns
                                            // into a null result.
                                            characterMaximumLength = (int)dataReader["character_maximum_length"];
                                        }

                                        // Dictionary.Add throws on a repeated key. Names that
                                        // differ only by case, such as Id and ID, both lower to
                                        // id, so the whole call returns null through the general
                                        // catch.
                                        tableData.Add(columnName, new ColumnDetails(columnName,
                                                                                    isNullable,
                                                                                    dataType,
                                                                                    characterMaximumLength));
                                    }
                                }
                                else
                                {
                                    // Strange, should have got something!
                                    TraceIt.Singleton.LogWarn("We couldn't get any details on table {0}", tableName);
                                }
                            }
                        }
                    }
                    else
                    {
                        // Connect returned false, either from a wrong connection state or from a
                        // non-SQL error while opening, so this attempt yields null.
                        tableData = null;
                    }
                }
                catch (SqlException ex)
                {
                    tableData = null;
                    // The retry object is passed on with the exception. This includes a
                    // SqlException that Connect logged and then rethrew.
                    Util.HandleSqlException(retry, ex);
                }
                catch (Exception ex)
                {
                    // Non-SQL errors, such as a failed cast or a duplicate column key, are only
                    // logged here. The retry object is not given them.
                    tableData = null;
                    TraceIt.Singleton.LogError("Encountered a problem. Description: {0}.", ex);
                }
            }

            return tableData;
        }

        /// <summary>
        /// Maps the data_type text from the procedure to SqlDbType. For null, empty or unlisted
        /// names it throws ArgumentException instead of returning a default.
        /// </summary>
        private SqlDbType GetDataType(string dataTypeString)
        {
            if (String.IsNullOrEmpty(dataTypeString))
            {
                throw new ArgumentException("Please specify parameter", "dataTypeString");
            }
            else
            {
                // Lower-casing first lets DATETIME2 and datetime2 reach the same case. The
                // original text is kept for the exception message.
                switch (dataTypeString.ToLower())
                {
                    case "int":
                        {
                            return SqlDbType.Int;
                        }

                    case "smallint":
                        {
                            return SqlDbType.SmallInt;
                        }

                    case "bigint":
                        {
                            return SqlDbType.BigInt;
                        }

                    case "binary":
                        {
                            return SqlDbType.Binary;
                        }

                    case "bit":
                        {
                            return SqlDbType.Bit;
                        }

                    case "char":
                        {
                            return SqlDbType.Char;
                        }

                    case "date":
                        {
                            return SqlDbType.Date;
                        }

                    case "datetime":
                        {
                            return SqlDbType.DateTime;
                        }

                    case "datetime2":
                        {
                            return SqlDbType.DateTime2;
                        }

                    case "datetimeoffset":
                        {
                            return SqlDbType.DateTimeOffset;
                        }

                    // Both names share one case, so numeric columns come back as Decimal.
                    case "decimal":
                    case "numeric":
                        {
                            return SqlDbType.Decimal;
                        }

                    case "float":
                        {
                            return SqlDbType.Float;
                        }

                    case "image":
                        {
                            return SqlDbType.Image;
                        }

                    case "money":
                        {
                            return SqlDbType.Money;
                        }

                    case "nchar":
                        {
                            return SqlDbType.NChar;
                        }

                    case "ntext":
                        {
                            return SqlDbType.NText;
                        }

                    case "nvarchar":
                        {
                            return SqlDbType.NVarChar;
                        }

                    case "real":
                        {
                            return SqlDbType.Real;
                        }

                    case "smalldatetime":
                        {
                            return SqlDbType.SmallDateTime;
                        }

                    case "smallmoney":
                        {
                            return SqlDbType.SmallMoney;
                        }

                    case "structured":
                        {
                            return SqlDbType.Structured;
                        }

                    case "text":
                        {
                            return SqlDbType.Text;
                        }

                    case "time":
                        {
                            return SqlDbType.Time;
                        }

                    case "timestamp":
                        {
                            return SqlDbType.Timestamp;
                        }

                    case "tinyint":
                        {
                            return SqlDbType.TinyInt;
                        }

                    case "udt":
                        {
                            return SqlDbType.Udt;
                        }

                    case "uniqueidentifier":
                        {
                            return SqlDbType.UniqueIdentifier;
                        }

                    case "varbinary":
                        {
                            return SqlDbType.VarBinary;
                        }

                    case "varchar":
                        {
                            return SqlDbType.VarChar;
                        }

                    // The short name variant and the full name sql_variant both give Variant.
                    case "variant":
                    case "sql_variant":
                        {
                            return SqlDbType.Variant;
                        }

                    case "xml":
                        {
                            return SqlDbType.Xml;
                        }

                    default:
                        {
                            // Names SQL Server reports but that are not listed here, such as
                            // "geography", land here and throw.
                            throw new ArgumentException(String.Format("{0} is not a supported SqlDbType", dataTypeString), "dataTypeString");
                        }
                }
            }
        }

        #region IDisposable Implementation

        /// <summary>
        /// Public entry of the dispose pattern: it releases the connection through Dispose(true)
        /// and tells the runtime not to finalize this object.
        /// </summary>
        public void Dispose()
        {
            // Dispose of unmanaged resources.
            Dispose(true);
            // Suppress finalization.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the disposing path touches the connection, because Disconnect works with the
        /// managed SqlConnection object.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                // If disposing equals true, dispose all managed 
                // and unmanaged resources.
                if (disposing)
                {
                    // Dispose managed resources.
                    Disconnect();
                }

                // Set whatever the value of disposing was, so later calls skip the whole body.
                disposed = true;
            }
        }

        #endregion

        #region Connection Methods

        /// <summary>
        /// Attempt to connnect to the database
        /// </summary>
        private bool Connect()
        {
            // Returns false for a connection in the wrong state. A SQL error on open is logged
            // and passed on, so the caller's retry rules apply to it.
            bool status = false;

            try
            {
                // Check the current state of the connection
                if (IsConnected())
                {
                    // An open connection is reused as is, and the connection string is not applied
                    // again.
                    status = true;
                }
                else
                {
                    // Only a Closed connection is opened here. The Connecting, Executing, Fetching
                    // and Broken states fall to the else branch, and the method returns false
                    // without changing the connection.
                    if (ConnectionState.Closed == this.connection.State)
                    {
                        // Build the connection using the connection string details
                        this.connection.ConnectionString = this.dbConnectionString;

                        // Attempt to connect
                        this.connection.Open();

                        // Check things were okay
                        if (ConnectionState.Open == this.connection.State)
                        {
                            status = true;
                        }
                        else
                        {
                            // Open returned without an exception, but the state is not Open, so
                            // status stays false.
                            TraceIt.Singleton.LogError("Connection failed. Connection state: {0}",
                                                    this.connection.State);
                        }
                    }
                    else
                    {
                        TraceIt.Singleton.LogError("Connection failed, the connection is in an incorrect state: '{0}'.",
                                                this.connection.State);
                    }
                }
            }
            catch (SqlException sqlEx)
            {
                TraceIt.Singleton.LogError("A SQL error was detected. Description: {0}.", sqlEx.Message);
                Util.LogSqlError(sqlEx);
                // The rethrow lets GetColumnDetails pass the SqlException to its retry handling
                // after it has been logged here.
                throw;
            }
            catch (Exception ex)
            {
                // Any other error, such as a malformed connection string rejected on assignment,
                // is logged and swallowed, and status stays false.
                TraceIt.Singleton.LogError("An error was detected. Description: {0}.", ex);
            }

            return status;
        }

        /// <summary>
        /// Attempt to disconnect from the database
        /// </summary>
        private void Disconnect()
        {
            try
            {
                if (this.connection != null)
                {
                    // Only an Open connection is closed. A Closed one needs nothing, and any other
                    // state is logged.
                    if (ConnectionState.Open == this.connection.State)
                    {
                        this.connection.Close();
                    }
                    else if (ConnectionState.Closed != this.connection.State)
                    {
                        // We wanted to close it but the connection is not in an appropriate state
                        TraceIt.Singleton.LogError("Failed to disconnect. The connection is in an incorrect state: {0}", this.connection.State);
                    }
                }
                else
                {
                    TraceIt.Singleton.LogError("The connection object is null.");
                }
            }
            catch (SqlException sqlEx)
            {
                TraceIt.Singleton.LogError("A SQL error was detected. Description: {0}", sqlEx.Message);
                Util.LogSqlError(sqlEx);
            }
            catch (Exception ex)
            {
                TraceIt.Singleton.LogError("An error was detected. Description: {0}", ex);
            }
            finally
            {
                // Deal with the Dispose pattern for the connection object
                if (this.connection != null)
                {
                    // This runs whether or not closing succeeded, so a non-null connection is
                    // disposed and the field is cleared. A later Disconnect then finds null and
                    // logs it.
                    this.connection.Dispose();
                    this.connection = null;
                }
            }
        }

        /// <summary>
        /// Helper method to check whether we are connected or not
        /// </summary>
        private bool IsConnected()
        {
            // Returns true only for the Open state. Every other state, Broken included, gives
            // false.
            if (ConnectionState.Open == this.connection.State)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        #endregion
    }

    /// <summary>
    /// Read-only record of one column as GetColumnDetails builds it, with fields set only by the
    /// constructor. default(ColumnDetails) has a null ColumnName, IsNullable false, a null length
    /// and DataType SqlDbType.BigInt, which is the enum's zero value.
    /// </summary>
    public struct ColumnDetails
    {
        private string columnName;
        private bool isNullable;
        private SqlDbType dataType;
        private int? characterMaximumLength;

        public ColumnDetails(string columnName, bool isNullable, SqlDbType dataType, int? characterMaximumLength)
        {
            this.columnName = columnName;
            this.isNullable = isNullable;
            this.dataType = dataType;
            this.characterMaximumLength = characterMaximumLength;
        }

        public string ColumnName { get { return this.columnName; } }
        public bool IsNullable { get { return this.isNullable; } }
        public SqlDbType DataType { get { return this.dataType; } }
        /// <summary>
        /// Null when the metadata row held DBNull for the length.
        /// </summary>
        public int? CharacterMaximumLength { get { return this.characterMaximumLength; } }
    }
}
