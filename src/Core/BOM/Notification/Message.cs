/*
 * Holds an outgoing notification: a sender with a display name, a recipient list, and a subject
 * and body.
 */
using System.Collections.Generic;

namespace TrackIt.Core.BOM.Notification
{
    public class FromAddress
    {
        public FromAddress(string address, string displayName)
        {
            Address = address;
            DisplayName = displayName;
        }

        public string Address { get; }

        public string DisplayName { get; }
    }

    public class Message
    {
        public FromAddress From { get; set; }

        /// <summary>
        /// The list is created with the message and cannot be replaced, so callers add recipients
        /// to it.
        /// </summary>
        public List<string> To { get; } = new List<string>();

        public string Subject { get; set; }

        public string Body { get; set; }
    }
}
