using System.Collections.Generic;

namespace Pelnemex.Data
{
    /// <summary>
    /// A set of <see cref="PelnemexRecordSelection"/>.
    /// </summary>
    public class PelnemexRecordSelectionSet : List<PelnemexRecordSelection>
    {
        /// <summary>
        /// Adds a collection of <see cref="PelnemexRecordSelection"/>.
        /// </summary>
        /// <param name="pelnemexRecordSelections">The selections to add.</param>
        public void Add(IEnumerable<PelnemexRecordSelection> pelnemexRecordSelections)
        {
            this.AddRange(pelnemexRecordSelections);
        }
    }
}
