/*
 * Wraps one open SQLite connection together with the credentials that opened it, and runs
 * parameterised SQL over that connection. ExecuteReader, Read, ExecuteScalar and ExecuteNonQuery
 * each build their command through CreateCommand and dispose it when done. CreateCommand binds
 * values by position and stores DateTime values as invariant text. The DataRecordExtensions read
 * columns by name back into CLR values and turn DBNull into null. A session must be disposed to
 * close its connection; Connect gives an independent second session.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using Microsoft.Data.Sqlite;
using TrackIt.Core.Credential;
using TrackIt.Utility.Common;

namespace TrackIt.Core.DataAccess
{
    /// <summary>
    /// One open connection to the program's database, on behalf of the credentials it was made with.
    /// </summary>
    public class DBSession : IDisposable
    {
        /// <summary>
        /// Dates are stored as text to the second, so that SQL compares them in time order.
        /// </summary>
        internal const string StoredDateTimeFormat = "yyyy-MM-dd HH:mm:ss";

        private readonly string _connectionString;
        private readonly SqliteConnection _connection;

        /// <summary>
        /// The connection opens here, so a bad connection string fails at construction, not at the
        /// first query. Null credentials or an empty string throw before any connection is made.
        /// </summary>
        public DBSession(SecurityCredentials credentials, string connectionString)
        {
            ValueUtility.AssertNotNullObject("credentials", credentials);
            ValueUtility.AssertNotEmptyOrNullString("connectionString", connectionString);

            Credentials = credentials;
            _connectionString = connectionString;
            _connection = new SqliteConnection(connectionString);
            _connection.Open();
        }

        public SecurityCredentials Credentials { get; }

        /// <summary>
        /// Opens a new, separate connection with the same credentials and connection string; the
        /// caller owns it and must dispose it.
        /// </summary>
        public DBSession Connect()
        {
            return new DBSession(Credentials, _connectionString);
        }

        public void Dispose()
        {
            _connection.Dispose();
        }

        internal void ExecuteReader(string sql, Action<SqliteDataReader> read, params object[] values)
        {
            using (SqliteCommand command = CreateCommand(sql, values))
            using (SqliteDataReader reader = command.ExecuteReader())
            {
                // The reader exists only during this callback and is disposed with the command
                // afterwards, so the callback must not keep it.
                read(reader);
            }
        }

        /// <summary>
        /// Maps each row in turn; a query with no rows gives an empty list, not null.
        /// </summary>
        internal List<T> Read<T>(string sql, Func<IDataRecord, T> map, params object[] values)
        {
            var rows = new List<T>();
            ExecuteReader(sql, reader =>
            {
                while (reader.Read())
                {
                    rows.Add(map(reader));
                }
            }, values);
            return rows;
        }

        internal object ExecuteScalar(string sql, params object[] values)
        {
            using (SqliteCommand command = CreateCommand(sql, values))
            {
                return command.ExecuteScalar();
            }
        }

        internal int ExecuteNonQuery(string sql, params object[] values)
        {
            using (SqliteCommand command = CreateCommand(sql, values))
            {
                return command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// The values are bound in order as @p0, @p1, ...
        /// </summary>
        private SqliteCommand CreateCommand(string sql, object[] values)
        {
            SqliteCommand command = _connection.CreateCommand();
            command.CommandText = sql;
            for (int i = 0; i < values.Length; i++)
            {
                // A DateTime becomes text in StoredDateTimeFormat, so 14:05:09.750 is stored as
                // 14:05:09 and the fraction of a second is lost; other values pass unchanged.
                object value = values[i] is DateTime date ? date.ToString(StoredDateTimeFormat, CultureInfo.InvariantCulture) : values[i];
                // Null is turned into DBNull.Value so that it binds as SQL NULL.
                command.Parameters.AddWithValue("@p" + i, value ?? DBNull.Value);
            }
            return command;
        }
    }

    internal static class DataRecordExtensions
    {
        public static string GetString(this IDataRecord record, string name)
        {
            object value = record[name];
            return value is DBNull ? null : Convert.ToString(value);
        }

        /// <summary>
        /// Convert.ToInt32 throws on DBNull and on values outside the Int32 range, so nullable
        /// columns need GetNullableInt.
        /// </summary>
        public static int GetInt(this IDataRecord record, string name)
        {
            return Convert.ToInt32(record[name]);
        }

        public static int? GetNullableInt(this IDataRecord record, string name)
        {
            object value = record[name];
            return value is DBNull ? (int?)null : Convert.ToInt32(value);
        }

        public static DateTime? GetNullableDateTime(this IDataRecord record, string name)
        {
            object value = record[name];
            // Parses the stored text back, giving a DateTime of kind Unspecified.
            return value is DBNull ? (DateTime?)null : DateTime.Parse(Convert.ToString(value), CultureInfo.InvariantCulture);
        }
    }
}
