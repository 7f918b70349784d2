using System;
using System.Collections.Generic;
using System.Xml;

namespace Pelnemex.Data
{
    /// <summary>
    /// PelnemexKey.
    /// </summary>
    public class PelnemexKey : PelnemexXml
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="PelnemexKey" /> class.
        /// </summary>
        /// <param name="connection">The connection.</param>
        /// <param name="database">The database.</param>
        public PelnemexKey(PelnemexConnection connection, string database) : base(connection, database) {}

        /// <summary>
        /// Initializes the instance of the <see cref="PelnemexKey" /> class.
        /// </summary>
        /// <param name="connection">The connection.</param>
        /// <param name="database">The database.</param>
        /// <param name="xml">The XML.</param>
        public PelnemexKey(PelnemexConnection connection, string database, string xml) : base(connection, database)
        {
            InnerXml = xml;
        }

        /// <summary>
        /// Gets the term of the key.
        /// </summary>
        public string Term
        {
            get { return this.GetTerm(KeyElement); }
        }

        /// <summary>
        /// Gets the narrower terms of the key.
        /// Narrower terms are xml elements with the name 'NT'.
        /// </summary>
        public List<PelnemexKey> NarrowerTerms
        {
            get { return this.GetKeys(NarrowerElement); }
        }

        /// <summary>
        /// Gets the term of the broader key.
        /// Broader terms are xml elements with the name 'BT'.
        /// </summary>
        public string BroaderTerm
        {
            get { return this.GetKey(BroaderElement); }
        }

        /// <summary>
		/// Gets the key of a repeat with the specified element name.
		/// </summary>
		/// <param name="element">The element name.</param>
		/// <returns></returns>
		private string GetTerm(string element)
        {
            // The XmlNode indexer returns only the first child element with this name, so later
            // repeats are ignored.
            var repeatedElement = RecordNode[element];

            if (repeatedElement != null)
            {
                if (!string.IsNullOrEmpty(repeatedElement.InnerText))
                    return repeatedElement.InnerText;                
                
                // A present but empty element gives the same empty string as a missing one, so
                // callers cannot tell them apart.
                return string.Empty;
            }

            return string.Empty;
        }

        /// <summary>
        /// Gets the key of a repeat with the specified element name.
        /// </summary>
        /// <param name="element">The element name.</param>
        /// <returns></returns>
        private string GetKey(string element)
        {
            var repeatedElement = RecordNode[element];

            if (repeatedElement != null)
            {
                // Unlike GetTerm this returns InnerXml, so any child markup inside the broader
                // element is kept in the string.
                return repeatedElement.InnerXml;
            }
            
            return string.Empty;
        }

        /// <summary>
        /// Gets the child PelnemexKeys of the node with the specified element name.
        /// </summary>
        /// <param name="element">The element name.</param>
        /// <returns></returns>
        private List<PelnemexKey> GetKeys(string element)
        {
            var pelnemexKeys = new List<PelnemexKey>();

            // A bare name is a relative XPath, so only direct children of the record node are
            // matched.
            var elements = RecordNode.SelectNodes(element);

            if(elements != null && elements.Count > 0)
            {
                foreach (XmlNode node in elements)
                {
                    var pelnemexKey = new PelnemexKey(connection, database);
                    // The nested element's children become the new key's record content. This
                    // needs RecordNode to exist right after construction.
                    pelnemexKey.RecordNode.InnerXml = node.InnerXml;
                    pelnemexKeys.Add(pelnemexKey);
                }
            }

            // Returns an empty list, never null, when nothing matches.
            return pelnemexKeys;
        }

        /// <summary>
        /// Gets the priref.
        /// </summary>
        /// <value>
        /// The priref.
        /// </value>
        public int Priref
        {
            get
            {
                // Convert.ToInt32(null) gives 0, so a missing priref attribute reads as 0. A
                // non-numeric value throws FormatException.
                return Convert.ToInt32(RecordElement.Attributes[PrirefAttributeName]?.Value);
            }
        }
    }
}
