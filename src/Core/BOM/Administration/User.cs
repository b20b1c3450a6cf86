/*
 * Turns joined database rows into users: the id comes from a column the caller names, while the
 * name and email come from fixed columns, and the email is wrapped in an EmailAddress that keeps
 * the string as given.
 */
using System.Data;
using TrackIt.Core.DataAccess;

namespace TrackIt.Core.BOM.Administration
{
    public class User
    {
        public int Id { get; set; }

        public string FullName { get; set; }

        public EmailAddress Email { get; set; }

        /// <summary>
        /// Reads a TIUSER row joined to another table, where idColumn holds the user's id.
        /// </summary>
        internal static User FromRecord(IDataRecord record, string idColumn)
        {
            return new User
            {
                Id = record.GetInt(idColumn),
                FullName = record.GetString("FullName"),
                Email = new EmailAddress(record.GetString("Email"))
            };
        }
    }

    public class EmailAddress
    {
        public EmailAddress(string address)
        {
            // The address is stored without any check, so an empty or malformed value is kept
            // unchanged.
            Address = address;
        }

        public string Address { get; }
    }
}
