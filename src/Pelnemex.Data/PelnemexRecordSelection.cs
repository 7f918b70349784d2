namespace Pelnemex.Data
{
    /// <summary>
    /// A PelnemexRecordSelection instance contains the database name and a PelnemexRecord instance that is part of a collection of marked records.
    /// </summary>
    /// <seealso cref="CollectionMark" />
    public class PelnemexRecordSelection
    {
        private readonly string database;

        private readonly PelnemexRecord pelnemexRecord;

        /// <summary>
        /// Instantiates an instance of the <see cref="PelnemexRecordSelection" /> class. 
        /// </summary>
        /// <param name="database">The database where the <paramref name="pelnemexRecord" /> originates from.</param>
        /// <param name="pelnemexRecord">The PelnemexRecord that is in the <see cref="PelnemexRecordSelection" />.</param>
        /// <seealso cref="CollectionMark" />
        public PelnemexRecordSelection(string database, PelnemexRecord pelnemexRecord)
        {
            this.database = database;
            this.pelnemexRecord = pelnemexRecord;
        }

        /// <summary>
        /// Gets the name of the database the record originates from.
        /// </summary>
        public string Database
        {
            get { return database; }
        }

        /// <summary>
        /// Gets the PelnemexRecord that is in the <see cref="PelnemexRecordSelection"></see>.
        /// </summary>
        public PelnemexRecord PelnemexRecord
        {
            get { return pelnemexRecord; }
        }
    }
}
