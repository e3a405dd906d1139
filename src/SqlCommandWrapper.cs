/*
 * Wraps one SqlCommand that is built from a connection, command text, command type and an optional
 * transaction, and exposes parameter helpers and internal ways to execute it. Every helper passes
 * parameter names through BuildParameterName, so a bare name and its '@'-prefixed form find the
 * same SqlParameter. Null values are stored as DBNull.Value. The reader, scalar and non-query
 * methods use the connection as given, while the adapter methods fill a new DataSet or DataTable.
 * Dispose releases the command and nulls the field.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics.CodeAnalysis;
using Encore.SqlServer.Contract;

namespace Encore.SqlServer
{
	public class SqlCommandWrapper : MarshalByRefObject, ISqlCommandWrapper, IDisposable
	{
		private const char PARAMETER_TOKEN = '@';

		private SqlCommand command;

		internal SqlCommandWrapper(SqlConnection connection, string commandText, CommandType commandType, SqlTransaction transaction)
		{
			this.command = new SqlCommand(commandText, connection);
			this.command.CommandType = commandType;

			// When no transaction is given, the command is left without one.
			if (transaction != null)
			{
				this.command.Transaction = transaction;
			}
		}

		internal SqlCommand Command
		{
			get { return this.command; }
		}

		public int CommandTimeout
		{
			get
			{
				return this.command.CommandTimeout;
			}
			set
			{
				this.command.CommandTimeout = value;
			}
		}

		public void AddParameter(
			string name, SqlDbType sqlType, int size, ParameterDirection direction, bool nullable, byte precision, byte scale,
			string sourceColumn, DataRowVersion sourceVersion, object value)
		{
			SqlParameter parameter = this.CreateParameter(name, sqlType, size, direction, nullable, precision, scale, sourceColumn, sourceVersion, value);
			this.command.Parameters.Add(parameter);
		}

		public void AddOutParameter(string name, SqlDbType dbType, int size)
		{
			this.AddParameter(name, dbType, size, ParameterDirection.Output, true, 0, 0, String.Empty, DataRowVersion.Default, null);
		}

		public void AddOutParameter(string name, SqlDbType dbType)
		{
			// Size -1 is used for an output of unbounded length, which SqlClient treats as the max
			// size for variable-length types.
			this.AddParameter(name, dbType, -1, ParameterDirection.Output, true, 0, 0, String.Empty, DataRowVersion.Default, null);
		}

		public void AddInParameter(string name, SqlDbType dbType, object value)
		{
			this.AddParameter(name, dbType, -1, ParameterDirection.Input, true, 0, 0, String.Empty, DataRowVersion.Default, value);
		}

		public void AddInParameter(string name, string typeName, object value)
		{
			// Creates a table-valued parameter whose type name can only be set once the parameter
			// exists, so it is looked up by its normalized name, for example "Ids" as "@Ids".
			this.AddParameter(name, SqlDbType.Structured, -1, ParameterDirection.Input, true, 0, 0, String.Empty, DataRowVersion.Default, value);
			this.command.Parameters[this.BuildParameterName(name)].TypeName = typeName;
		}

		public object GetParameterValue(string name)
		{
			return this.command.Parameters[this.BuildParameterName(name)].Value;
		}

		public void SetParameterValue(string name, object value)
		{
			// Throws if no parameter of that name was added before.
			this.command.Parameters[this.BuildParameterName(name)].Value = value == null ? DBNull.Value : value;
		}

		internal int ExecuteNonQuery()
		{
			return this.command.ExecuteNonQuery();
		}

		internal object ExecuteScalar()
		{
			return this.command.ExecuteScalar();
		}

		internal SqlDataReader GetDataReader()
		{
			return this.command.ExecuteReader();
		}

		/// <summary>
		/// Fill opens and then closes a closed connection itself, and the adapter is disposed while
		/// the filled DataSet is returned to the caller.
		/// </summary>
		[SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope")]
		internal DataSet GetDataSet()
		{
			DataSet dataSet = new DataSet();

			using (SqlDataAdapter dataAdapter = new SqlDataAdapter(this.command))
			{
				dataAdapter.Fill(dataSet);
			}

			return dataSet;
		}

		[SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope")]
		internal DataTable GetDataTable()
		{
			DataTable dataTable = new DataTable();

			using (SqlDataAdapter dataAdapter = new SqlDataAdapter(this.command))
			{
				dataAdapter.Fill(dataTable);
			}

			return dataTable;
		}

		private SqlParameter CreateParameter(
			string name, SqlDbType type, int size, ParameterDirection direction, bool nullable, byte precision, byte scale,
			string sourceColumn, DataRowVersion sourceVersion, object value)
		{
			SqlParameter parameter = this.command.CreateParameter();

			parameter.ParameterName = this.BuildParameterName(name);
			parameter.SqlDbType = type;
			parameter.Size = size;
			parameter.Direction = direction;
			parameter.IsNullable = nullable;
			parameter.Precision = precision;
			parameter.Scale = scale;
			parameter.SourceColumn = sourceColumn;
			parameter.SourceVersion = sourceVersion;
			parameter.Value = value == null ? DBNull.Value : value;

			return parameter;
		}

		private string BuildParameterName(string name)
		{
			// Adds the prefix only when it is missing, so "Id" becomes "@Id" and "@Id" is left
			// unchanged. An empty name throws at name[0].
			if (name[0] != PARAMETER_TOKEN)
			{
				return name.Insert(0, new string(PARAMETER_TOKEN, 1));
			}

			return name;
		}

		#region IDisposable Members

		public void Dispose()
		{
			Dispose(true);

			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// With disposing false nothing is released. Nulling the field makes a second Dispose a
		/// no-op, but other members then dereference null.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (this.command != null)
				{
					this.command.Dispose();
					this.command = null;
				}
			}
		}

		#endregion
	}
}
