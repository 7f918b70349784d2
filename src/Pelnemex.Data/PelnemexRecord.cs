using System;
using System.Collections.Generic;
using System.Xml;
using Pelnemex.Data.Exceptions;

namespace Pelnemex.Data
{
	/// <summary>
	/// A PelnemexRecord represents a record in the Pelnemex database. Records can be added, changed, write or deleted from the database.
	/// </summary>
	public class PelnemexRecord : PelnemexXml, IDisposable
    {
        /// <summary>
        /// The search statement. Set whenever the search method is called.
        /// </summary>
        private string searchStatement = string.Empty;

        /// <summary>
        /// Whether the record is structured or unstructured. By default, the records is unstructured.
        /// </summary>
        private XmlType xmlType = XmlType.Unstructured;

        /// <summary>
        /// Initializes a new instance of the <see cref="PelnemexRecord" /> class.
        /// </summary>
        /// <param name="database">The database this record is for.</param>
        public PelnemexRecord(string database) : base(null, database)
        {
            // Language 0 leaves the language parameter out of every search this record builds.
            Language = 0;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="PelnemexRecord" /> class.
        /// </summary>
        /// <param name="connection">The connection.</param>
        /// <param name="database">The database.</param>
        public PelnemexRecord(PelnemexConnection connection, string database) : base(connection, database) {}

        /// <summary>
        /// Initializes an instance of the <see cref="PelnemexRecord" /> class.
        /// </summary>
        /// <param name="connection">The connection.</param>
        /// <param name="database">The database.</param>
        /// <param name="xml">The XML.</param>
        public PelnemexRecord(PelnemexConnection connection, string database, string xml) : base(connection, database)
        {
            // The record content is taken as given and marked modified, so Write or Insert will
            // send it.
            RecordListElement.InnerXml = xml;
            this.isModified = true;
        }

        /// <summary>
        /// Instantiates a new instance of the <see cref="PelnemexRecord" /> class.
        /// </summary>
        /// <param name="connection">The connection.</param>
        /// <param name="database">The database.</param>
        /// <param name="xmlDocument">The XML document.</param>
        public PelnemexRecord(PelnemexConnection connection, string database, XmlDocument xmlDocument) : base(connection, database)
        {
            InnerXml = xmlDocument.InnerXml;
            this.isModified = true;
        }

        #region Implementation of IDisposable

        /// <summary>
        /// Nothing is released here. The connection is supplied by the caller and is not closed by
        /// the record.
        /// </summary>
        public void Dispose()
        {
        }

        #endregion

        /// <summary>
        /// The priref of the current record.
        /// </summary>
        /// <value>The priref.</value>
        public int Priref
        {
            // The priref attribute wins over a child element of the same name. It returns 0 when
            // neither exists, and Convert.ToInt32 throws FormatException on non-numeric text.
            get
            {
                var priref = 0;

                var prirefAttribute = RecordElement.Attributes[PrirefAttributeName];

                var xmlElement = RecordElement[PrirefAttributeName];

                if(prirefAttribute != null)
                {
                    priref = Convert.ToInt32(prirefAttribute.InnerText);
                }
                else if (xmlElement != null)
                {
                    priref = Convert.ToInt32(xmlElement.InnerText);
                }

                return priref;
            }

            set
            {
                // Only an existing priref attribute is overwritten. No attribute is created here.
                RecordElement.Attributes[PrirefAttributeName].InnerText = value.ToString();
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="PelnemexRecord" /> is selected.
        /// </summary>
        /// <value><c>true</c> if selected; otherwise, <c>false</c>.</value>
        public bool Selected
        {
            // The stored text is bool.ToString output ("True"/"False"), which Convert.ToBoolean
            // reads back.
            get
            {
                return Convert.ToBoolean(SelectedAttribute.Value);
            }
            set
            {
                SelectedAttribute.Value = value.ToString();
            }
        }

        /// <summary>
		/// Gets the value of the attribute "selected" in the record element.
		/// If the attribute does not exist, it is created and ready for use.
		/// </summary>
		private XmlAttribute SelectedAttribute
        {
            // Reading this adds the attribute to the document when it is missing. It does not set
            // isModified.
            get
            {
                var attribute = RecordElement.Attributes[SelectedAttributeName];

                if (attribute == null)
                {
                    attribute = CreateAttribute(SelectedAttributeName);
                    attribute.Value = false.ToString();
                    RecordElement.Attributes.Append(attribute);
                }

                return attribute;
            }
        }

        /// <summary>
        /// Gets the repeats.
        /// </summary>
        /// <param name="fieldName">Name of the field.</param>
        /// <returns></returns>
        public string[] GetRepeats(string fieldName)
        {
            // fieldName is evaluated as an XPath relative to the record element. No matches gives
            // an empty array.
            XmlNodeList repeats = RecordElement.SelectNodes(fieldName);

            var strings = new string[repeats.Count];

            var index = 0;

            foreach (XmlNode repeat in repeats)
            {
                strings[index++] = repeat.InnerText;
            }

            return strings;
        }

        /// <summary>
        /// Method used for reading records from a database by search statement. Overrides must pass the pelnemex search request to this method.
        /// </summary>
        /// <param name="searchStatement">The search statement.</param>
        protected void Read(string searchStatement)
        {
            XmlDocument document = connection.SendRequest(searchStatement);
            LoadXml(document.OuterXml);
            isModified = false;
        }

        /// <summary>
        /// Writes the current record instance to the database. This means an update operation on the database. Only records that have been modified (isModified=true in base class) will be processed.
        /// </summary>
        public void Write()
        {
            if (this.isModified)
            {
                // The server response replaces this record's content, so values the server assigns
                // become visible afterwards.
                LoadXml(this.connection.Write(this, this.xmlType).OuterXml);

                if(!string.IsNullOrEmpty(Message))
                {
                    throw new PelnemexDataException(Message);
                }

                this.isModified = false;

                Written?.Invoke(this, new EventArgs());
            }
        }

        /// <summary>
        /// Writes the empty.
        /// </summary>
        public void WriteEmpty()
        {
            var record = new PelnemexRecord(this.Database);
            LoadXml(this.connection.Write(record, this.xmlType).OuterXml);

            if (!string.IsNullOrEmpty(Message))
            {
                throw new PelnemexDataException(Message);
            }

            this.isModified = false;

            Written?.Invoke(this, new EventArgs());
        }

        /// <summary>
        /// Occurs when the pelnemex record has been written to the database.
        /// </summary>
        public event EventHandler Written;

        /// <summary>
        /// Inserts a new record to the database. This means an insert operation on the database. Only records that have been modified (isModified=true in base class) will be processed.
        /// </summary>
        public void Insert()
        {
            if (this.isModified)
            {
                LoadXml(connection.Write(this, this.xmlType).OuterXml);

                if (!string.IsNullOrEmpty(Message))
                {
                    throw new PelnemexDataException(Message);
                }

                this.isModified = false;

                Inserted?.Invoke(this, new EventArgs());
            } 
        }

        /// <summary>
        /// Occurs when the record has been inserted in the database.
        /// </summary>
        public event EventHandler Inserted;


        /// <summary>
        /// Updates the record in the database by value. It has the same effect as calling the write method.
        /// </summary>
        public void Update()
        {
            LoadXml(this.connection.Update(this, this.xmlType).OuterXml);

            if(!string.IsNullOrEmpty(Message))
            {
                throw new PelnemexDataException(Message);
            }

            Updated?.Invoke(this, new EventArgs());
        }

        /// <summary>
        /// Occurs when the record has been updated in the database.
        /// </summary>
        public event EventHandler Updated;

        /// <summary>
        /// Deletes the record in the database.
        /// </summary>
        /// <exception cref="PelnemexDataException">No connection has been assigned to the pelnemex record.</exception>
        public void Delete()
        {
            // This is the only operation here that checks for a missing connection before sending.
            if (connection == null)
            {
                throw new PelnemexDataException("No connection has been assigned to the pelnemex record.");
            }

            LoadXml(connection.Delete(this).OuterXml);

            if(!string.IsNullOrEmpty(Message))
            {
                throw new PelnemexDataException(Message);
            }

            Deleted?.Invoke(this, new EventArgs());
        }

        /// <summary>
        /// Occurs when a record has been deleted in the database.
        /// </summary>
        public event EventHandler Deleted;

        /// <summary>
		/// Clears this instance.
		/// </summary>
		public void Clear() { }

        /// <summary>
        /// The search statement. This is reset (overwritten) whenever the search method has been called.
        /// </summary>
        /// <value>The search statement.</value>
        public string SearchStatement
        {
            get { return searchStatement; }
        }

        /// <summary>
        /// Method used for reading records from a database by search statement. Overrides must pass the pelnemex search request to this method.
        /// </summary>
        /// <param name="priref">The PRIREF.</param>
        public void Search (int priref)
        {
            Search (PrirefAttributeName + "=" + priref);
        }

        /// <summary>
        /// Method used for reading records from a database by search statement. Overrides must pass the pelnemex search request to this method.
        /// </summary>
        /// <param name="searchStatement">The search statement.</param>
        /// <exception cref="SearchStatementIsNullOrEmptyException"></exception>
        public void Search(string searchStatement)
        {
            this.searchStatement = searchStatement;

            if (string.IsNullOrEmpty(searchStatement))
            {
                throw new SearchStatementIsNullOrEmptyException();
            }

            string language = Language > 0 ? "&language=" + Language : string.Empty;
            // limit=1 loads at most the first matching record.
            string search = "database=" + database + "&xmltype=" + xmlType.ToString().ToLowerInvariant() + "&limit=1&search=" + System.Web.HttpUtility.UrlEncode(searchStatement, this.connection.UrlEncoding) + language;
            Read(search);
        }

        /// <summary>
        /// Searches with the specified statement, returning only the specified fields.
        /// </summary>
        /// <param name="searchStatement">The search statement.</param>
        /// <param name="fields">The fields.</param>
        public void Search(string searchStatement, List<string> fields)
        {

            this.searchStatement = searchStatement;

            if (string.IsNullOrEmpty(searchStatement))
            {
                throw new SearchStatementIsNullOrEmptyException();
            }

            string fieldList = string.Empty;

            if (fields != null && fields.Count > 0)
            {
                foreach (var field in fields)
                {
                    if (string.IsNullOrEmpty(fieldList))
                    {
                        fieldList = "&fields=" + field;

                    }
                    else
                    {
                        fieldList += "," + field;
                    }
                }
            }

            string language = Language > 0 ? "&language=" + Language : string.Empty;
            string search = "database=" + database + "&xmltype=" + xmlType.ToString().ToLowerInvariant() + "&limit=1&search=" + System.Web.HttpUtility.UrlEncode(searchStatement, this.connection.UrlEncoding) + language + fieldList;

            Read(search);
        }

        /// <summary>
        /// Search method available for simple searches.
        /// </summary>
        /// <param name="value">The search value.</param>
        /// <param name="fields">A list of field names; null (Nothing in VB.NET) for all fields.</param>
        public void Query(string value, List<string> fields = null)
        {
            if (string.IsNullOrEmpty(value))
            {
                throw new ArgumentNullException("value", "value must not be null or empty");
            }

            string fieldList = string.Empty;

            if (fields != null && fields.Count > 0)
            {
                foreach (string field in fields)
                {
                    if (string.IsNullOrEmpty(fieldList))
                    {
                        fieldList = "&fields=" + field;
                    }
                    else
                    {
                        fieldList = string.Concat(fieldList, ",", field);
                    }
                }
            }

            string language = Language > 0 ? "&language=" + Language : string.Empty;            
            string search = "database=" + database + "&q=" + System.Web.HttpUtility.UrlEncode(value, this.connection.UrlEncoding) + "&limit=1&xmltype=" + xmlType.ToString().ToLowerInvariant() + language + fieldList;
            Read(search);
        }

        /// <summary>
        /// Gets or sets the type of the XML. Required when reading a record from catalogue so said record can be used in updates.
        /// </summary>
        /// <value>Type of the XML.</value>
        public XmlType XmlType
        {
            get { return xmlType; }
            set { this.xmlType = value; }
        }

        /// <summary>
        /// Gets or sets the language.
        /// </summary>
        /// <value>The language.</value>
        public int Language { get; set; }

        /// <summary>
        /// Refresh the contents of the record directly from the database. Used to refresh properties when the record was modified in the database.
        /// </summary>
        public void Reload()
        {
            this.Search(PrirefAttributeName + "=" + this.Priref);
        }

        /// <summary>
        /// Returns the number of occurrences of a field name, optionally with an explicit language tag.
        /// </summary>
        /// <param name="fieldName">Name of the field.</param>
        /// <param name="language">The language.</param>
        /// <returns></returns>
        public int RepCount(string fieldName, string language = "")
        {
            CheckArguments(fieldName);

            string selection = string.IsNullOrEmpty(language) ? string.Format("{0}[not(@lang)]", fieldName) : string.Format("{0}[@lang='{1}']", fieldName, language);

            return RecordNode.SelectNodes(selection).Count;
        }

        /// <summary>
        /// Inserts value into the structured pelnemex record as element as index specified by occurrence.
        /// This method ignores languages and attributes. Language and attributes are mandatory.
        /// If occurrence is greater than the current number of occurrences the field is grown to the desired size.
        /// In this case a new field is created with the first occurrence followed by empty fields up to the extended occurrence, which contains value.
        /// </summary>
        /// <param name="fieldName">Name of the field.</param>
        /// <param name="occ">The occ.</param>
        /// <param name="value">The value.</param>
        public void RepIns(string fieldName, int occ, string value)
        {
            CheckArguments(fieldName, occ);

            XmlNode field = null;

            // The field has too few occurrences, so empty elements are appended until occurrence
            // occ exists. With 2 occurrences and occ 4, two elements are added, the fourth gets
            // the value and the third stays empty.
            if (RepCount(fieldName) < occ)
            {
                while ((field = FindFieldElement(fieldName, occ, "")) == null)
                {
                    field = CreateElement(fieldName);

                    RecordNode.AppendChild(field);
                }
            }
            else
            {
                // Otherwise a new element is inserted before occurrence occ, which then becomes
                // occurrence occ+1.
                XmlNode node = FindFieldElement(fieldName, occ, "");

                if(node != null)
                {
                    field = CreateElement(fieldName);
                    RecordNode.InsertBefore(field, node);
                }
            }

            if(field != null)
                field.InnerText = value;

            // Set even when no element was found or created.
            isModified = true;
        }

        /// <summary>
        /// Inserts value as the element with name fieldName, at occurrence occ, immediately preceding the element with name XXX at occurrence occ and whose lang is equal to language.
        /// If not, value is set at the end of the XML document with XXX being fieldName, occ being occ and language being language.
        /// </summary>
        /// <param name="fieldName">Name of the field.</param>
        /// <param name="occ">The occ.</param>
        /// <param name="language">The language.</param>
        /// <param name="value">The value.</param>
        public void RepIns(string fieldName, int occ, string language, string value)
        {
            CheckArguments(fieldName, occ);

            // The existing occurrence occ in that language acts as the insertion point.
            XmlNode bookmark = FindFieldElement(fieldName, occ, language);

            if (bookmark != null)
            {
                XmlNode field = CreateElement(fieldName);
                field.InnerText = value;
                CreateAndAppendAttribute("lang", language, field);
                RecordNode.InsertBefore(field, bookmark);
                isModified = true;
            }
            else
            {
                // Without that occurrence, the value is assigned through the record indexer
                // instead of being inserted.
                this[fieldName, occ, language] = value;
            }
        }

        /// <summary>
        /// Creates an attribute called attributeName, gives it a value of attributeValue, and appends this attribute to existing xml element xmlElement.
        /// </summary>
        /// <param name="attributeName">Name of the attribute.</param>
        /// <param name="attributeValue">The attribute value.</param>
        /// <param name="xmlElement">The XML element.</param>
        private void CreateAndAppendAttribute(string attributeName, string attributeValue, XmlNode xmlElement)
        {
            XmlAttribute attribute = CreateAttribute(attributeName);
            attribute.InnerText = attributeValue;
            xmlElement.Attributes.Append(attribute);
        }

        /// <summary>
        /// Returns the occurrence number of the first occurrence where fieldName has a value of value.
        /// </summary>
        /// <param name="fieldName">Name of the field.</param>
        /// <param name="value">The value.</param>
        /// <param name="ignoreCase">if set to <c>true</c> [ignore case].</param>
        /// <returns></returns>
        public int RepFind(string fieldName, string value, bool ignoreCase)
        {
            CheckArguments(fieldName);

            var occ = 0;
            bool foundMatch = false;

            foreach (XmlNode child in RecordNode)
            {
                if (child.Name == fieldName)
                {
                    occ++;

                    if (string.Compare(child.InnerText, value, ignoreCase) == 0)
                    {
                        foundMatch = true;
                        break;
                    }
                }
            }

            if (!foundMatch)
                return 0;

            return occ;
        }

        /// <summary>
        /// Returns the occurrence number of the first occurrence where fieldName has a value of value.
        /// </summary>
        /// <param name="fieldName">Name of the field.</param>
        /// <param name="value">The value.</param>
        /// <returns></returns>
        public int RepFind(string fieldName, string value)
        {
            return RepFind(fieldName, value, false);
        }

        /// <summary>
        /// Gets a repeated field related to this record.
        /// </summary>
        /// <param name="fieldName">Name of the field.</param>
        /// <returns></returns>
        public RepeatedField RepeatedField(string fieldName)
        {
            return new RepeatedField(fieldName, this);
        }
    }
}
