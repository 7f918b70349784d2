using System;
using System.Collections.Generic;
using System.Web;
using System.Xml;
using Pelnemex.Data.Exceptions;

namespace Pelnemex.Data
{
	/// <summary>
	/// A PelnemexKeySet contains PelnemexKey instances.
	/// </summary>
	public class PelnemexKeySet : PelnemexXml, IEnumerable<PelnemexKey>, IEnumerator<PelnemexKey>
	{
		/// <summary>
		/// Field, domain and value of the last request are kept so paging can repeat it with only
		/// startFrom changed.
		/// </summary>
		private string field;

		private string domain;

		private string value;

        /// <summary>
        /// One-based position of the enumerator. 0 means before the first key or after the last.
        /// </summary>
        private int index;

		/// <summary> 
		/// Gets or sets the language used when searching.  Language numbering is described in the Pelnemex documentation.
		/// </summary>
		/// <value>The language number.</value>
		public int Language { get; set; }

        /// <summary>
		/// Initializes a new instance of the <see cref="PelnemexKeySet" /> class.
		/// </summary>
		/// <param name="connection">The connection.</param>
		public PelnemexKeySet(PelnemexConnection connection, string database)
            : base(connection, database) {}

        /// <summary>
		/// Searches the pelnemex database using the autocomplete command.
		/// </summary>
		/// <param name="field">The field.</param>
		/// <param name="value">The value.</param>
		public void AutoComplete(string field, string value)
        {
            this.field = field;
            this.value = value;

            // Only the value is URL-encoded; field and database go into the query as given. No
            // language, domain or start position is sent.
            var options = @"database=" + this.database + "&autocomplete=" + field + "&value=" + HttpUtility.UrlEncode(value, this.connection.UrlEncoding) + "&limit=" + Limit;

            InnerXml = this.connection.SendRequest(options).OuterXml;
        }

        /// <summary>
        /// Scans this instance.
        /// </summary>
        private void Scan()
        {
            var options = @"database=" + this.database + "&scan=" + this.field + "&scanval=" + HttpUtility.UrlEncode(this.value, this.connection.UrlEncoding) + "&limit=" + Limit + "&startfrom=" + startFrom;

            if (this.Language != default(int))
            {
                options += "&language=" + this.Language;
            }

            // A null or empty domain sends no scandom, so the field's whole key list is scanned.
            if (!string.IsNullOrEmpty(this.domain))
            {
                options += "&scandom=" + HttpUtility.UrlEncode(this.domain, this.connection.UrlEncoding);
            }

            InnerXml = this.connection.SendRequest(options).OuterXml;
        }

        /// <summary>
		/// Performs a scan on the field without domain.
		/// </summary>
		/// <param name="field">The field.</param>
		/// <param name="scanval">The scan value.</param>
		public void Scan(string field, string scanval)
        {
            // Null is rejected before any state changes, so the previous scan's settings survive
            // the exception.
            if (scanval == null)
            {
                throw new PelnemexDataException("search statement is null or empty");
            }

            this.value = scanval;
            this.field = field;
            // Cleared so a domain from an earlier three-argument scan does not restrict this one.
            this.domain = null;
            // A new scan always starts at the first key, and startFrom is 1-based.
            this.startFrom = 1;

            this.Scan();
        }

        /// <summary>
        /// Scans with domain.
        /// The domain represents another datafield in which you want to search.
        /// For example: You want to search in ObjectProductionDate and domain is ObjectProductionPeriod
        /// The values in ObjectProductionDate are: 1800 - 1900. 
        /// With scan you can browse this key list of ObjectProductionDate. Each term is in fact one word. 
        /// The terms (keys) are 1800, - and 1900. 
        /// With domain you can specify that you only want to search in keys of field X.
        /// So every key extracted from the 'X' field will be put in this list.
        /// </summary>
        /// <param name="field">The field.</param>
        /// <param name="domain">The domain.</param>
        /// <param name="scanval">The scanval.</param>
        public void Scan(string field, string domain, string scanval)
        {
            this.field = field;
            this.domain = domain;
            this.value = scanval;
            this.startFrom = 1;

            this.Scan();
        }

        /// <summary>
		/// Gets the PelnemexKey instance in the set with the specified index.
		/// </summary>
		/// <param name="index">The index.</param>
		/// <returns></returns>
		public PelnemexKey GetKey(int index)
        {
            // XPath position() is 1-based, so index 0 finds nothing and returns null. The first
            // match in document order is used.
            var xpath = string.Format("//record[position()={0}]", index);

            var xmlNode = this.SelectSingleNode(xpath);

            if (xmlNode != null)
            {
                var key = new PelnemexKey(this.connection, this.database);

				// Relies on a freshly built key already containing a record element; otherwise
				// null is returned.
				var node = key.SelectSingleNode("//record");

				if(node != null)
				{
					// Only the record's content is copied. Attributes on the source record element
					// are not carried over.
					node.InnerXml = xmlNode.InnerXml;

					return key;
				}

				return null;
            }

            return null;
        }

        /// <summary>
		/// Gets a value indicating whether the next page of the index is possible.
		/// </summary>
		/// <value><c>true</c> if there is a next page; otherwise, <c>false</c>.</value>
		public bool NextPagePossible
        {
            get
            {
                XmlNode diagnostic = DiagnosticElement;

                XmlNode node = diagnostic != null ? diagnostic[ForwardElement] : null;

                if (node == null)
                {
                    return false;
                }

                // Any nonzero forward count means another page exists. An empty or non-numeric
                // value throws FormatException.
                return Convert.ToInt32(node.InnerText) != 0;
            }
        }

        /// <summary>
		/// Displays the next page of the index.
		/// </summary>
		public void NextPage()
        {
            if (NextPagePossible)
            {
                // For example, Limit 20 moves startFrom from 1 to 21, then the stored scan is
                // re-run.
                startFrom = startFrom + Limit;

                Scan();
            }
        }

        /// <summary>
        /// Gets a value indicating whether the previous page of the index is possible.
        /// </summary>
        /// <value><c>true</c> if there is a previous page; otherwise, <c>false</c>.</value>
        public bool PreviousPagePossible
        {
            get
            {
                XmlNode diagnostic = DiagnosticElement;

                XmlNode node = diagnostic != null ? diagnostic[BackwardElement] : null;
                
                if (node == null)
                {
                    return false;
                }

                return Convert.ToInt32(node.InnerText) != 0;
            }
        }

        /// <summary>
        /// Displays the previous page of the index.
        /// </summary>
        public void PreviousPage()
        {
            if (PreviousPagePossible)
            {
                // For example, Limit 20 moves startFrom from 21 to 1. Only the backward flag keeps
                // it from going below 1.
                startFrom = startFrom - Limit;

                Scan();
            }
        }

        #region IEnumerable<PelnemexKey> Members

        /// <summary>
		/// Gets the current key.
		/// </summary>
		public PelnemexKey Current
        {
            get
            {
                // Builds a new key from the XML on every read. Before the first MoveNext the index
                // is 0, so this returns null.
                return GetKey(index);
            }
        }

        /// <summary>
		/// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
		/// </summary>
		public void Dispose()
        {
        }

        /// <summary>
		/// Gets the element in the collection at the current position of the enumerator.
		/// </summary>
		/// <value></value>
		/// <returns>
		/// The element in the collection at the current position of the enumerator.
		///   </returns>
		/// <exception cref="T:System.InvalidOperationException">
		/// The enumerator is positioned before the first element of the collection or after the last element.
		///   </exception>
		object System.Collections.IEnumerator.Current
        {
            get
            {
                return Current;
            }
        }

        /// <summary>
		/// Advances the enumerator to the next element of the collection.
		/// </summary>
		/// <returns>
		/// true if the enumerator was successfully advanced to the next element; false if the enumerator has passed the end of the collection.
		///   </returns>
		/// <exception cref="T:System.InvalidOperationException">
		/// The collection was modified after the enumerator was created.
		///   </exception>
		public bool MoveNext()
        {
            // Capped by both Limit and Hits. With Hits 3 and Limit 10 this yields positions 1 to
            // 3, then resets index to 0 so the set can be enumerated again.
            if (index < Limit)
            {
                if (index < Hits)
                {
                    index++;

                    return true;
                }

                index = 0;

                return false;
            }

            index = 0;

            return false;
        }

        /// <summary>
		/// Sets the enumerator to its initial position, which is before the first element in the collection.
		/// </summary>
		/// <exception cref="T:System.InvalidOperationException">
		/// The collection was modified after the enumerator was created.
		///   </exception>
		public void Reset()
        {
            index = 0;
        }

        /// <summary>
		/// Returns an enumerator that iterates through the collection.
		/// </summary>
		/// <returns>
		/// A <see cref="T:System.Collections.Generic.IEnumerator`1"></see> that can be used to iterate through the collection.
		/// </returns>
		public IEnumerator<PelnemexKey> GetEnumerator()
        {
            // The set is its own enumerator, so two loops over the same instance at once share one
            // position.
            this.Reset();
            return this;
        }

        #endregion IEnumerable<PelnemexKey> Members
    }
}
