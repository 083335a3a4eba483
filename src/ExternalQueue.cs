/*
 * An abstract base for queues of T items, where derived types supply initialising, adding, taking,
 * counting and clearing. It also gives them Connect and Disconnect helpers for a SqlConnection
 * that the caller creates and passes in. Connect opens a closed connection with the given string,
 * or accepts one that is already open. Disconnect closes an open connection and then disposes it.
 * Both helpers log errors and return false instead of throwing.
 */
using System;
using System.Data;
using System.Data.SqlClient;

namespace Telderix.Applications.Common
{
	public abstract class ExternalQueue<T>
	{
		public abstract bool InitialiseQueue();
		public abstract bool AddItemToQueue(T item);
		public abstract T GetItemFromQueue();
		public abstract int Count
		{
			get;
		}

		public abstract bool Clear();

		/// <summary>
		/// Any state other than Open or Closed, such as Connecting or Broken, is left untouched and
		/// gives false. A null connection throws inside the try, is logged, and also gives false.
		/// </summary>
		public bool Connect(string conectionString, SqlConnection connection)			
		{
			bool connected = false;

			try
			{
				if(!string.IsNullOrEmpty(conectionString))
				{
					if(IsConnected(connection))
					{
						connected = true;
					}
					else if (connection.State == System.Data.ConnectionState.Closed)
					{
						// The connection string is set only in the Closed branch, so an open
						// connection keeps its existing string.
						connection.ConnectionString = conectionString;
						connection.Open();
						if(ConnectionState.Open == connection.State)
						{
							connected = true;
						}
						else
						{
							TraceIt.Singleton.LogError("Connection failed. Connection state: {0}", connection.State);
						}
					}
					else
					{
						TraceIt.Singleton.LogError("Connection failed, the connection is in an incorrect state: '{0}'.", connection.State);
					}
				}
				else
				{
					TraceIt.Singleton.LogError("A null Connection string was passed.");
				}
			}
		
			catch (SqlException ex)
			{
				TraceIt.Singleton.LogError("A SQL error was detected. Description: {0}.", ex.Message);
				Util.LogSqlError(ex);
			}
		
			catch (Exception ex)
			{
				TraceIt.Singleton.LogError("An error was detected. Description: {0}.", ex);
			}

			return connected;
		}

		public bool Disconnect(SqlConnection connection)
		{
			bool success = false;

			try
			{
				if (connection != null)
				{
					if (ConnectionState.Open == connection.State)
					{
						connection.Close();
						success = true;
					}
					else
					{
						TraceIt.Singleton.LogError("Failed to disconnect. The connection is in an incorrect state: {0}", connection.State);
					}
				}
				else
				{
					TraceIt.Singleton.LogError("The connection object is null.");
				}
			}
			catch (SqlException ex)
			{
				TraceIt.Singleton.LogCritical("A SQL error was detected. Description: {0}", ex.Message);
				Util.LogSqlError(ex);
			}
			catch (Exception ex)
			{
				TraceIt.Singleton.LogCritical("An error was detected. Description: {0}", ex);
			}
			finally
			{
				if (connection != null)
				{
					// This runs on every path with a non-null connection, including a failed Close
					// or a connection that was not open.
					connection.Dispose();
				}
			}

			return success;
		}

		private bool IsConnected(SqlConnection connection)
		{
			return connection.State == ConnectionState.Open;
		}
	}
}
