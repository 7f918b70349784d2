/*
 * Presents every occurrence of one field in a PelnemexRecord as a string list. Each operation
 * reads or writes through the record's indexer and Rep methods, so nothing is cached and changes
 * made elsewhere show up at once. Occurrence numbers are passed straight to the record: Add writes
 * at Count + 1, and enumeration starts at occurrence 1. The class is also its own enumerator;
 * GetEnumerator returns a fresh instance so each loop has its own cursor.
 */
using System.Collections;
using System.Collections.Generic;

namespace Pelnemex.Data
{
    public class RepeatedField :
        IEnumerable<string>,
        IEnumerator<string>,
        IList<string>
    {
        private readonly string fieldName;
        private readonly PelnemexRecord pelnemexRecord;

        /// <summary>
        /// Enumeration cursor. 0 means before the first occurrence, and Current is meaningful only
        /// after MoveNext returns true.
        /// </summary>
        private int occ;

        public RepeatedField(string fieldName, PelnemexRecord pelnemexRecord)
        {
            this.fieldName = fieldName;
            this.pelnemexRecord = pelnemexRecord;
        }

        public bool IsReadOnly
        {
            get { return false; }
        }

        public int Count
        {
            // Asked of the record on every access.
            get { return pelnemexRecord.RepCount(fieldName, ""); }
        }

        public int IndexOf(string value)
        {
            // Contains and Remove treat a result greater than 0 as found.
            return pelnemexRecord.RepFind(fieldName, value);
        }

        public int IndexOf(string value, bool ignoreCase)
        {
            return pelnemexRecord.RepFind(fieldName, value, ignoreCase);
        }

        public void Insert(int occ, string value)
        {
            // The position is handed to RepIns unchanged.
            pelnemexRecord.RepIns(fieldName, occ, value);
        }

        public void RemoveAt(int occ)
        {
            // Removal is done by assigning null to that occurrence.
            pelnemexRecord[fieldName, occ, ""] = null;
        }

        public string this[int occ]
        {
            get { return pelnemexRecord[fieldName, occ, ""]; }
            set { pelnemexRecord[fieldName, occ, ""] = value; }
        }

        public void Add(string value)
        {
            // For example, with 2 occurrences the value is written to occurrence 3.
            pelnemexRecord[fieldName, Count + 1, ""] = value;
        }

        public void Clear()
        {
            // Assigns null to the field as a whole through the record's one-argument indexer.
            pelnemexRecord[fieldName] = null;
        }

        public bool Contains(string value)
        {
            // Passes ignoreCase false explicitly, while IndexOf(value) and Remove use RepFind's
            // two-argument form.
            return pelnemexRecord.RepFind(fieldName, value, false) > 0;
        }

        public void CopyTo(string[] destination, int index)
        {
            // Copies occurrences in order from the given index. A destination that is too short
            // throws the array's IndexOutOfRangeException partway through.
            foreach (var occurrence in this)
            {
                destination[index++] = occurrence;
            }
        }

        public bool Remove(string value)
        {
            // Only the one occurrence RepFind reports is set to null.
            var occurrence = pelnemexRecord.RepFind(fieldName, value);
            if (occurrence > 0)
            {
                pelnemexRecord[fieldName, occurrence, ""] = null;
                return true;
            }
            return false;
        }

        public IEnumerator<string> GetEnumerator()
        {
            // Returns a new instance, so a loop never moves the cursor of the object it started
            // from.
            return new RepeatedField(fieldName, pelnemexRecord);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public string Current
        {
            get { return pelnemexRecord[fieldName, occ, ""]; }
        }

        public void Dispose()
        {
        }

        object IEnumerator.Current
        {
            get { return Current; }
        }

        public void Reset()
        {
            occ = 0;
        }

        public bool MoveNext()
        {
            // RepCount is checked on each step. For example, with 2 occurrences the cursor goes 0
            // to 1 and 1 to 2, then stops. Changing the field during a loop changes where it ends.
            if (occ < pelnemexRecord.RepCount(fieldName, ""))
            {
                occ++;
                return true;
            }
            return false;
        }
    }
}
