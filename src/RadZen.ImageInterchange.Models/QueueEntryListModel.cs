namespace RadZen.ImageInterchange.Models
{
    /// <summary>
    /// Queue entry list model.
    /// </summary>
    public class QueueEntryListModel
    {
        /// <summary>
        /// Gets or sets the list of queue entries.
        /// </summary>
        public IEnumerable<QueueEntryModel> Entries { get; set; }

        /// <summary>
        /// Gets or sets the starting record.
        /// </summary>
        public int StartRecord { get; set; }

        /// <summary>
        /// Gets or sets the page size.
        /// </summary>
        public int PageSize { get; set; }

        /// <summary>
        /// Gets or sets the total number of records.
        /// </summary>
        public int RecordCount { get; set; }
    }
}
