// Stand-in for the OleDb classes that WebScraper.cs calls, in place of the Jet
// engine, which can't be had here. The work is handed on to SQLite through
// Mono.Data.Sqlite: the file named by "Data Source=" in the connection string is
// the SQLite database. A statement that breaks a key or another constraint throws
// OleDbException with Jet's code for a duplicate, 0x80004005; any other failure
// throws it with DB_E_ERRORSINCOMMAND, 0x80040E14.
using System;
using System.Collections;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace System.Data.OleDb
{
	public class OleDbConnection
	{
		private string m_connectionString = "";
		internal SqliteConnection m_sqlite;

		public string ConnectionString
		{
			get { return m_connectionString; }
			set { m_connectionString = value; }
		}

		public void Open()
		{
			string dataSource = Regex.Match(m_connectionString, "Data Source=([^;]*)").Groups[1].Value;
			m_sqlite = new SqliteConnection("Data Source=" + dataSource + ";FailIfMissing=True");
			m_sqlite.Open();
		}

		public void Close()
		{
			if (m_sqlite != null)
				m_sqlite.Close();
		}
	}

	public class OleDbParameterCollection
	{
		internal ArrayList m_names = new ArrayList();
		internal ArrayList m_values = new ArrayList();

		public void Add(string parameterName, object value)
		{
			m_names.Add(parameterName);
			m_values.Add(value);
		}
	}

	public class OleDbCommand
	{
		private string m_commandText;
		private OleDbConnection m_connection;
		private OleDbParameterCollection m_parameters = new OleDbParameterCollection();

		public OleDbCommand(string cmdText)
		{
			m_commandText = cmdText;
		}

		public OleDbConnection Connection
		{
			get { return m_connection; }
			set { m_connection = value; }
		}

		public OleDbParameterCollection Parameters
		{
			get { return m_parameters; }
		}

		public int ExecuteNonQuery()
		{
			SqliteCommand cmd = new SqliteCommand(m_commandText, m_connection.m_sqlite);
			// Parameters bind here by the name given to Add; OleDb ignores the names and binds
			// them by position to ? markers.
			for (int i = 0; i < m_parameters.m_names.Count; i++)
				cmd.Parameters.AddWithValue((string)m_parameters.m_names[i], m_parameters.m_values[i]);
			try
			{
				return cmd.ExecuteNonQuery();
			}
			catch (SqliteException e)
			{
				int code = (e.ErrorCode == SQLiteErrorCode.Constraint) ? unchecked((int)0x80004005) : unchecked((int)0x80040E14);
				throw new OleDbException(e.Message, code);
			}
		}
	}

	public sealed class OleDbException : ExternalException
	{
		internal OleDbException(string message, int errorCode) : base(message, errorCode)
		{
		}
	}
}
