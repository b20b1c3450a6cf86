namespace TrackIt.Core.BOM.Admin.Email
{
    public class EmailNotificationsConfiguration
    {
        public string FromAddress { get; set; }

        public string FromAddressDisplayName { get; set; }

        /// <summary>
        /// Where messages are written as .eml files; a relative path is under the program's folder.
        /// </summary>
        public string PickupDirectory { get; set; }
    }
}
