using System;
using System.Data;
using System.Data.SqlClient;
using System.Security.Cryptography;

namespace Telderix.Applications.Common
{
	/// <summary>
	/// Each call opens its own connection and runs one stored procedure, repeating the attempt
	/// while the RetryManager allows it.
	/// </summary>
	public class ExternalFilesDb
	{
		private readonly string dbConnectionString;

		/// <summary>
		/// Constructor for the external files DB.
		/// </summary>
		/// <param name="dbConnectionString">The database connection string. This is not a persistant connection.</param>
		public ExternalFilesDb(string dbConnectionString)
		{
			this.dbConnectionString = dbConnectionString;
		}

		/// <summary>
		/// Checks the DB to see if an entry for the specified file exists.
		/// </summary>
		/// <param name="fileNamePath">the full path and name of the file to be checked.</param>
		/// <returns>true if the file exists in the DB</returns>
		public bool Exists(string fileNamePath)
		{
			// False is also returned when every attempt fails, so a failure reads the same as "not
			// known".
			bool exists = false;
			RetryManager manager = new RetryManager();

			while (manager.ShouldAttempt())
			{
				manager.BeginAttempt();
				try
				{
					using (SqlConnection sqlConnection = new SqlConnection(dbConnectionString))
					{
						using (SqlCommand sqlCommand = new SqlCommand("IsFileKnown", sqlConnection) {
							CommandType = CommandType.StoredProcedure,							
						})
						{
							sqlConnection.Open();
							// The parameter is added after Open. This order does not matter for
							// parameters, unlike in the delete method.
							sqlCommand.Parameters.Add(new SqlParameter("@FileNamePath", SqlDbType.VarChar)).Value = fileNamePath;

							// The cast assumes the procedure returns an int. A null or other type
							// throws InvalidCastException, which the general catch only logs.
							int instances = (int)sqlCommand.ExecuteScalar();
							exists = instances > 0;
						}
					}
				}
				catch (SqlException ex)
				{
					Util.HandleSqlException(manager, ex);
				}
				catch (Exception ex)
				{
					TraceIt.Singleton.LogError("Encountered a problem. Description: {0}.", ex);
				}
			}

			return exists;
		}

		/// <summary>
		/// Checks whether the contents of a file has changed based upon a token value.
		/// </summary>
		/// <param name="fileNamePath">The full file path and name of the file to be checked (not the path and name of the file containing the file names)</param>
		/// <param name="token">The token previously calculated from the file.</param>
		/// <returns>True if the file has changed</returns>
		public bool HasFileChanged(string fileNamePath, string token)
		{
			bool fileChanged = false;
			RetryManager manager = new RetryManager();

			while (manager.ShouldAttempt())
			{
				manager.BeginAttempt();
				try
				{
					using (SqlConnection sqlConnection = new SqlConnection(dbConnectionString))
					{
						using (SqlCommand sqlCommand = new SqlCommand("HasFileChanged", sqlConnection) {
							CommandType = CommandType.StoredProcedure
						})
						{
							sqlConnection.Open();
							sqlCommand.Parameters.Add(new SqlParameter("@FileNamePath", SqlDbType.VarChar)).Value = fileNamePath;
							// Token is fixed at 32 chars; the docs describe it as an MD5 value,
							// which is 32 as hex.
							sqlCommand.Parameters.Add(new SqlParameter("@Token", SqlDbType.Char, 32)).Value = token;

							int instances = (int)sqlCommand.ExecuteScalar();
							// No stored row matching both path and token means the content
							// differs.
							fileChanged = 0 == instances;
						}
					}
				}
				catch (SqlException ex)
				{
					Util.HandleSqlException(manager, ex);
				}
				catch (Exception ex)
				{
					TraceIt.Singleton.LogError("Encountered a problem. Description: {0}.", ex);
				}
			}

			return fileChanged;
		}

		/// <summary>
		/// Adds a file entry to the database. This method should only be called if it has already been verified that the entry does not exist in the database.
		/// </summary>
		/// <param name="fileNamePath">The full directory path and file name of the file being added to the database.</param>
		/// <param name="monitoredLocation">The DNS folder that is being monitored by the DMZ agent.</param>
		/// <param name="token">The file path and name MD5 token.</param>
		/// <returns>true if successful</returns>
		public bool AddExternalFile(string fileNamePath, string monitoredLocation, string token)
		{
			bool success = false;
			RetryManager manager = new RetryManager();

			while (manager.ShouldAttempt())
			{
				manager.BeginAttempt();
				try
				{
					using (SqlConnection sqlConnection = new SqlConnection(dbConnectionString))
					{
						using (SqlCommand sqlCommand = new SqlCommand("AddExternalFile", sqlConnection)
						{
							CommandType = CommandType.StoredProcedure
						})
						{
							sqlConnection.Open();
							sqlCommand.Parameters.Add(new SqlParameter("@FileNamePath", SqlDbType.VarChar)).Value = fileNamePath;
							sqlCommand.Parameters.Add(new SqlParameter("@MonitoredLocation", SqlDbType.VarChar)).Value = monitoredLocation;
							sqlCommand.Parameters.Add(new SqlParameter("@Token", SqlDbType.Char, 32)).Value = token;

							sqlCommand.ExecuteNonQuery();
							// Set only after the procedure completes without throwing; a zero-row
							// update still counts as success.
							success = true;
						}
					}
				}
				catch (SqlException ex)
				{
					Util.HandleSqlException(manager, ex);
				}
				catch (Exception ex)
				{
					TraceIt.Singleton.LogError("Encountered a problem. Description: {0}.", ex);
				}
			}
			return success;
		}

		/// <summary>
		/// Updates an entry in the external files database. Typically when a file has been updated.
		/// </summary>
		/// <param name="fileNamePath">The full directory path and file name of the file being updated in the database.</param>
		/// <param name="token">The file path and name MD5 token.</param>
		/// <returns>true if successful</returns>
		public bool UpdateExternalFile(string fileNamePath, string token)
		{
			bool success = false;
			RetryManager manager = new RetryManager();

			while (manager.ShouldAttempt())
			{
				manager.BeginAttempt();
				try
				{
					using (SqlConnection sqlConnection = new SqlConnection(dbConnectionString))
					{
						using (SqlCommand sqlCommand = new SqlCommand("UpdateExternalFile", sqlConnection) {
							CommandType = CommandType.StoredProcedure,							
						})
						{
														
							sqlConnection.Open();
							sqlCommand.Parameters.Add(new SqlParameter("@FileNamePath", SqlDbType.VarChar)).Value = fileNamePath;
							sqlCommand.Parameters.Add(new SqlParameter("@Token", SqlDbType.Char, 32)).Value = token;
							
							sqlCommand.ExecuteNonQuery();
							success = true;
						}
					}
				}
				catch (SqlException ex)
				{
					Util.HandleSqlException(manager, ex);
				}
				catch (Exception ex)
				{
					TraceIt.Singleton.LogError("Encountered a problem. Description: {0}.", ex);
				}
			}

			return success;
		}


		/// <summary>
		/// Deletes an entry in the external files database.
		/// </summary>
		/// <param name="fileNamePath">The full directory path and file name of the file being deleted from the database.</param>
		/// <returns>true if successful</returns>
		public bool DeleteExternalFilesEntry(string fileNamePath)
		{
			int rowsAffected = 0;
			RetryManager manager = new RetryManager();

			while (manager.ShouldAttempt())
			{
				manager.BeginAttempt();
				try
				{
					using (SqlConnection sqlConnection = new SqlConnection(dbConnectionString))
					{
						using (SqlCommand sqlCommand = new SqlCommand("DeleteExternalFilesEntry", sqlConnection){
							CommandType = CommandType.StoredProcedure,
						})
						{
							sqlCommand.Parameters.Add(new SqlParameter("@FileNamePath", SqlDbType.VarChar)).Value = fileNamePath;
							sqlConnection.Open();
							IntervalTimer it = new IntervalTimer();
							rowsAffected = sqlCommand.ExecuteNonQuery();
							it.Stop();
						}
					}
				}
				catch (SqlException ex)
				{
					Util.HandleSqlException(manager, ex);
				}
				catch (Exception ex)
				{
					TraceIt.Singleton.LogError("We encountered a problem. Description: {0}.", ex);
				}
			}

			// Success means the procedure reported at least one affected row, so deleting an
			// unknown path returns false.
			return (rowsAffected > 0);
		}
	}
}
