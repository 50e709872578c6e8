/*
 * Keeps binary frames in a SQLite table as a send queue, with each row holding the frame's size,
 * its bytes, a Unix-seconds timestamp and a FrameState value. Frames enter as NotSent, and
 * getFramesToSend reads the oldest NotSent ones. Callers then mark rows with updateFramesStatus
 * and remove them with deleteFrames, while resetFrameStatus turns Sending rows back into NotSent.
 * Every method works through the one DbConnector opened in the constructor, and createFrameTable
 * must have run for a table before it is used.
 */
using System.Collections.Generic;
using System;
using System.Data;
using Mono.Data.Sqlite;
using Newtonsoft.Json;

namespace MelletraRequest
{
	public class DatabaseManager
	{
		/// <summary>
		/// Shared instance created when the class initializes; each instance built with new opens
		/// its own connection.
		/// </summary>
		static readonly DatabaseManager s_instance = new DatabaseManager ();

		/// <summary>
		/// Stored as integers 0, 1 and 2 in the state column.
		/// </summary>
		public enum FrameState
		{
			NotSent = 0,
			Sending,
			Sent
		}

		protected DbConnector dbConnector;

		public DatabaseManager ()
		{
			dbConnector = new DbConnector ();
		}

		public static DatabaseManager instance {
			get {
				return s_instance;
			}
		}

		/// <summary>
		/// IF NOT EXISTS makes repeat calls harmless; index names derive from the table name, e.g.
		/// "frames" gives frames_timestamp_index. Errors are printed by executeNonQuery, not
		/// thrown.
		/// </summary>
		public void createFrameTable (string tableName)
		{
			string createQuery = @"CREATE TABLE IF NOT EXISTS " + tableName + @" (
				id INTEGER PRIMARY KEY AUTOINCREMENT,
				frame_size INT,
				frame BLOB,
				timestamp BIGINT,
				state INT
			);";
			dbConnector.executeNonQuery (createQuery);

			string createIndexQuery = @"CREATE INDEX IF NOT EXISTS " + tableName + "_timestamp_index ON " + tableName + "(timestamp)";
			dbConnector.executeNonQuery (createIndexQuery);

			string createIndex2Query = @"CREATE INDEX IF NOT EXISTS " + tableName + "_state_index ON " + tableName + "(state)";
			dbConnector.executeNonQuery (createIndex2Query);
		}

		public void insertFrame (string tableName, byte[] frame)
		{
			try {
				using (IDbCommand dbCmd = dbConnector.createCommand()) {
					dbCmd.CommandText = @"INSERT INTO " + tableName + " (frame_size, frame, timestamp, state) VALUES(@size, @frame, @timestamp, @state);";
					IDbDataParameter param = dbCmd.CreateParameter ();
					param.ParameterName = "@size";
					param.DbType = DbType.Int32;
					param.Value = frame.Length;
					dbCmd.Parameters.Add (param);
					param = dbCmd.CreateParameter ();
					param.ParameterName = "@frame";
					param.DbType = DbType.Binary;
					param.Value = frame;
					dbCmd.Parameters.Add (param);
					param = dbCmd.CreateParameter ();
					param.ParameterName = "@timestamp";
					param.DbType = DbType.Int64;
					// Whole seconds since the Unix epoch; the cast drops the fractional part.
					param.Value = (long)(DateTime.UtcNow - new DateTime (1970, 1, 1)).TotalSeconds;
					dbCmd.Parameters.Add (param);
					param = dbCmd.CreateParameter ();
					param.ParameterName = "@state";
					param.DbType = DbType.Int32;
					param.Value = 0;
					dbCmd.Parameters.Add (param);
					dbCmd.ExecuteNonQuery ();
				}
			} catch (Exception ex) {
				Console.WriteLine (ex.ToString ());
				throw; // the frame is not queued
			}
		}

		/// <summary>
		/// Builds a WHERE condition from frame ids: ids 3 and 7 give "id = 3 OR id = 7 OR ", and
		/// the last four characters are cut off. An empty list yields "", so callers must check
		/// Count first.
		/// </summary>
		protected string getFrameIdOrSQL (List<DbFrame> dbFrames)
		{
			string ret = "";
			if (dbFrames.Count > 0) {
				foreach (DbFrame frame in dbFrames) {
					ret += "id = " + frame.id + " OR ";
				}
				ret = ret.Substring (0, ret.Length - 4);
			}

			return ret;
		}

		/// <summary>
		/// True only means a statement was issued for a non-empty list: the affected row count is
		/// discarded and errors are swallowed.
		/// </summary>
		public bool updateFramesStatus (string tableName, List<DbFrame> dbFrames, FrameState state)
		{
			if (dbFrames.Count > 0) {
				string query = "UPDATE " + tableName + " SET state = " + ((int)(state)).ToString () + " WHERE " + getFrameIdOrSQL (dbFrames);
				dbConnector.executeNonQuery (query);

				return true;
			}

			return false;
		}

		/// <summary>
		/// Frames left in Sending become NotSent, so getFramesToSend returns them again.
		/// </summary>
		public void resetFrameStatus (string tableName)
		{
			string query = "UPDATE " + tableName + " SET state = " + ((int)(FrameState.NotSent)).ToString () + " WHERE state = " + ((int)(FrameState.Sending)).ToString ();
			dbConnector.executeNonQuery (query);
		}

		/// <summary>
		/// Same return meaning as updateFramesStatus.
		/// </summary>
		public bool deleteFrames (string tableName, List<DbFrame> dbFrames)
		{
			if (dbFrames.Count > 0) {
				string query = "DELETE FROM " + tableName + " WHERE " + getFrameIdOrSQL (dbFrames);
				dbConnector.executeNonQuery (query);

				return true;
			}

			return false;
		}

		/// <summary>
		/// Returns up to number NotSent frames, oldest timestamp first. On an exception it prints
		/// it and returns the frames read so far, possibly none.
		/// </summary>
		public List<DbFrame> getFramesToSend (string tableName, int number)
		{
			List<DbFrame> ret = new List<DbFrame> ();

			try {
				string query = "SELECT * FROM " + tableName + " WHERE state = " + ((int)(FrameState.NotSent)).ToString () + " ORDER BY timestamp ASC LIMIT " + number;
				using (IDbCommand dbCmd = dbConnector.createCommand()) {
					dbCmd.CommandText = query;

					using (IDataReader reader = dbCmd.ExecuteReader()) {

						while (reader.Read ()) {
							// Columns are read by position, so this relies on the column order in
							// createFrameTable.
							long id = reader.GetInt64 (0);
							int size = reader.GetInt32 (1);
							// The buffer is sized from frame_size, so GetBytes copies exactly the
							// stored length.
							byte[] frame = new byte[size];
							reader.GetBytes (2, 0, frame, 0, size);
							long timestamp = reader.GetInt64 (3);
							int state = reader.GetInt32 (4);

							ret.Add (new DbFrame (id, size, frame, timestamp, state));
						}
					}
				}
			} catch (Exception ex) {
				Console.Write (ex.ToString ());
			}

			return ret;
		}

		/// <summary>
		/// Removes every row whatever its state.
		/// </summary>
		public void clearFrames (string tableName)
		{
			string query = "DELETE FROM " + tableName;
			dbConnector.executeNonQuery (query);
		}

		/// <summary>
		/// Unlike most methods here, exceptions propagate; COUNT(*) returns a single row, so LIMIT
		/// 1 does not change the result.
		/// </summary>
		public long framesInQueue (string tableName)
		{
			using (IDbCommand dbCmd = dbConnector.createCommand()) {
				dbCmd.CommandText = "SELECT COUNT(*) AS count FROM " + tableName + " WHERE state = " + ((int)(FrameState.NotSent)).ToString () + " LIMIT 1";

				using (IDataReader reader = dbCmd.ExecuteReader()) {
					if (reader.Read ()) {
						long count = reader.GetInt64 (0);
						return count;
					}
				}
			}
			return 0;
		}
	}
}
