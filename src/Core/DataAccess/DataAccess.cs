/*
 * Reads SQL results into a DataSet holding one named table whose columns are typed object. It also
 * truncates DateTime values the way a round trip through DBSession does. All work runs on the
 * caller's DBSession; a DataAccess holds no state, and its Dispose does nothing.
 */
using System;
using System.Data;
using TrackIt.Utility.Common;

namespace TrackIt.Core.DataAccess
{
    public static class DataAccessFactory
    {
        public static DataAccess GetInstance()
        {
            return new DataAccess();
        }
    }

    public class DataAccess : IDisposable
    {
        public DataSet ExecuteSQLQueryAsDataSet(DBSession session, string sql, string tableName, bool readOnly)
        {
            // The public overload binds no parameters.
            return ExecuteSQLQueryAsDataSet(session, sql, tableName, readOnly, new object[0]);
        }

        internal DataSet ExecuteSQLQueryAsDataSet(DBSession session, string sql, string tableName, bool readOnly, params object[] values)
        {
            ValueUtility.AssertNotNullObject("session", session);
            ValueUtility.AssertNotEmptyOrNullString("sql", sql);
            ValueUtility.AssertNotEmptyOrNullString("tableName", tableName);

            var table = new DataTable(tableName);
            session.ExecuteReader(sql, reader =>
            {
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    // Each column takes the name of its result column and is typed object, so
                    // values keep the provider's types. When readOnly is true, every column is
                    // locked against edits.
                    table.Columns.Add(reader.GetName(i), typeof(object)).ReadOnly = readOnly;
                }
                while (reader.Read())
                {
                    object[] row = new object[reader.FieldCount];
                    reader.GetValues(row);
                    // An empty result still gives a table with its columns and no rows.
                    table.Rows.Add(row);
                }
            }, values);

            var dataSet = new DataSet();
            dataSet.Tables.Add(table);
            return dataSet;
        }

        /// <summary>
        /// The value as the database gives it back: to the second, of the same kind.
        /// </summary>
        public DateTime ToStoredDateTime(DateTime? value)
        {
            ValueUtility.AssertNotNullObject("value", value);

            DateTime date = value.Value;
            // Drops everything below a whole second, so 10:15:30.750 becomes 10:15:30, matching
            // what a stored date reads back as. A null value throws ArgumentNullException first.
            return new DateTime(date.Ticks - date.Ticks % TimeSpan.TicksPerSecond, date.Kind);
        }

        public void Dispose()
        {
        }
    }
}
