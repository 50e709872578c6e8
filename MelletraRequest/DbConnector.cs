/*
 * Opens one SQLite connection to melletra.db in the working directory at construction and keeps it
 * open for the object's life, closing it in the finalizer.
 */
using System;
using System.Data;
using Mono.Data.Sqlite;

namespace MelletraRequest
{
	public class DbConnector
	{
		public const string CONNECTION_STRING = "URI=file:./melletra.db";

		private IDbConnection dbCon;

		public DbConnector ()
		{
			dbCon = new SqliteConnection (CONNECTION_STRING);
			dbCon.Open ();
		}

		/// <summary>
		/// Runs only at garbage collection, so the close time is not deterministic.
		/// </summary>
		~DbConnector ()
		{
			dbCon.Close ();
		}

		public IDbConnection getConnection ()
		{
			return dbCon;
		}

		public IDbCommand createCommand ()
		{
			return getConnection ().CreateCommand ();
		}

		/// <summary>
		/// Returns the affected row count, or 0 after printing an exception, so a failure looks
		/// like zero rows.
		/// </summary>
		public int executeNonQuery (string command)
		{
			try {
				using (IDbCommand dbCmd = getConnection ().CreateCommand()) {
				
					dbCmd.CommandText = command;
					return dbCmd.ExecuteNonQuery ();
				}
			} catch (Exception ex) {
				Console.WriteLine (ex.ToString ());
			}
			return 0;
		}
	}
}
