/*
 * Base document for the data classes. It starts with a pelnemexXML root that holds a recordList
 * and a diagnostic element, and it keeps the connection, the database and the paging window
 * (startFrom, Limit). Field access goes through the string indexers. They find an occurrence of a
 * field by name and optional lang attribute anywhere under the first record, create missing
 * occurrences in name order, set isModified and raise Modified. Reply data is read back from the
 * diagnostic element through Message, ErrorInfo, Hits and HitsOnDisplay.
 */
using System;
using System.Xml;
using Pelnemex.Data.Exceptions;

namespace Pelnemex.Data
{
	public abstract class PelnemexXml : XmlDocument
	{
		public static string PelnemexXmlElementName = "pelnemexXML";
        public static readonly string RecordListElementName = "recordList";
        public static readonly string RecordElementName = "record";

        public static readonly string DiagnosticElementName = "diagnostic";
        public static readonly string HitsElementName = "hits";
        internal static readonly string HitsOnDisplayElementName = "hits_on_display";
        public static readonly string ErrorElementName = "error";
        public static readonly string CodeElementName = "code";
        public static readonly string InfoElementName = "info";
		public static readonly string TextElementName = "text";
		public static readonly string MessageElementName = "message";
		public static readonly string NumberElementName = "number";

		public static readonly string CgiString = "cgistring";
		public static readonly string DBParam = "param[@name='database']";
		public static readonly string FirstItemElementName = "first_item";
		public static readonly string LimitElementName = "limit";

	    public static readonly string PrirefAttributeName = "priref";
        public static readonly string PrirefElementName = "priref";
        public static readonly string StatusAttributeName = "stat";
        public static readonly string InfoAttributeName = "info";
        public static readonly string SelectedAttributeName = "selected";
        public static readonly string DeletedAttributeName = "deleted";
        internal static readonly string LanguageAttributeName = "lang";
        public static readonly string BackwardElement ="backward";
        public static readonly string ForwardElement = "forward";
        public static readonly string KeyElement = "TE";
        public static readonly string NarrowerElement = "NT";
        public static readonly string BroaderElement = "BT";

		/// <summary>
		/// Page size for result requests; startFrom is the 1-based number of the first loaded hit.
		/// </summary>
		public int Limit { get; set; } = 10;
		protected int startFrom = 1;
		/// <summary>
		/// Set by field changes and by Edit, Delete and InsertField; the pointer file clears it
		/// after a successful Write or Insert.
		/// </summary>
		protected bool isModified;

		protected PelnemexConnection connection;
		protected string database;

		protected PelnemexXml()
		{
			InitXml();
		}

		protected PelnemexXml( PelnemexConnection connection, string database )
		{
			this.connection = connection;
			this.database = database;
			InitXml();
		}

        protected XmlElement FindFieldElement(string fieldName, int occ, string language = "")
        {
            string xPath;
            if (string.IsNullOrEmpty(language))
            {
                // Without a language only elements lacking a lang attribute count, so occurrence 2
                // of "title" becomes title[not(@lang)][2]; with language "en" it becomes
                // title[@lang='en'][2].
                xPath = $"{fieldName}[not(@{LanguageAttributeName})][{occ}]";
            }
            else
            {
                xPath = $"{fieldName}[@{LanguageAttributeName}='{language}'][{occ}]";
            }

            return FindFieldElement(RecordElement, xPath);
        }

		#region StartFrom

		public int StartFrom
		{
			get { return startFrom; }
			set
			{
				if( value >= 1 )
				{
					startFrom = value;
				}
				else
				{
					throw new ArgumentOutOfRangeException( "StartFrom", value, "StartFrom must be a positive number" );
				}
			}
		}
		#endregion

		#region Standard xml

		#region Elements

		protected XmlElement PelnemexXmlElement
		{
			// The XmlNode name indexer returns the first root-level child element with that name,
			// or null.
			get { return base[PelnemexXmlElementName]; }
		}

		protected XmlElement RecordListElement
		{
			get
			{
			    // These getters return null instead of throwing when a level is missing, for
			    // example after loading a reply without a record.
			    return PelnemexXmlElement?[RecordListElementName];
			}
		}

		protected XmlElement RecordElement
		{
			get
			{
                return RecordListElement?[RecordElementName];
			}
		}

		private XmlElement FindFieldElement( XmlElement element, string xPath )
		{
			// Tries the XPath relative to this element first, then searches depth first through
			// each child that has children, so a field nested inside a group is also found; the
			// first match found wins.
			XmlElement fieldElement = element.SelectSingleNode( xPath ) as XmlElement;
			if( fieldElement != null )
			{
				return fieldElement;
			}

			foreach( XmlNode childNode in element.ChildNodes )
			{
			    if (!childNode.HasChildNodes) continue;
			    XmlElement childElement;
			    if ((childElement = FindFieldElement(childNode as XmlElement, xPath)) != null)
			    {
			        return childElement;
			    }
			}

			return null;
		}

		public XmlNode RecordNode
		{
			get { return RecordElement; }
			set
			{
				if( RecordElement == null )
				{
					throw new RecordNodeMissingException();
				}

				// Only the inner markup is copied; the record element's own attributes, such as
				// priref, stay as they were.
				RecordElement.InnerXml = value.InnerXml;
			}
		}

		protected XmlElement DiagnosticElement
		{
			get
			{
			    return PelnemexXmlElement?[DiagnosticElementName];
			}
		}

		protected XmlElement HitsElement
		{
			get
			{
                return DiagnosticElement?[HitsElementName];
			}
		}

        protected XmlElement HitsOnDisplayElement
        {
            get { 
                return DiagnosticElement?[HitsOnDisplayElementName];
            }
        }

        protected XmlElement ErrorElement
		{
			get
			{
				return DiagnosticElement?[ErrorElementName];
			}
		}

		protected XmlElement ErrorCodeElement
		{
			get
			{
				return ErrorElement?[CodeElementName];
			}
		}

		private XmlElement ErrorInfoElement
		{
			get
			{
				return ErrorElement?[InfoElementName];
			}
		}

		private XmlElement MessageElement
		{
			get
			{
				return ErrorElement?[MessageElementName];
			}
		}

		#endregion

		public string Message
		{
			get
			{
				// An empty string means the reply carried no error message; callers treat any
				// other text as a failure.
				return MessageElement == null ? string.Empty : MessageElement.InnerText;
			}
		}

		public string ErrorInfo
		{
			get
			{
				return ErrorInfoElement == null ? string.Empty : ErrorInfoElement.InnerText;
			}
		}

		public int Hits
		{
			get
			{
				// A missing or empty hits element counts as 0; any other text goes through
				// Convert.ToInt32.
				if( HitsElement != null && !string.IsNullOrEmpty( HitsElement.InnerText ) )
				{
					return Convert.ToInt32( HitsElement.InnerText );
				}

				return 0;
			}
		}

        public int HitsOnDisplay
        {
            get
            {
                if (HitsOnDisplayElement != null && !string.IsNullOrEmpty(HitsOnDisplayElement.InnerText))
                {
                    return Convert.ToInt32(HitsOnDisplayElement.InnerText);
                }

                return 0;
            }
        }
        #endregion

        #region Error checks

        protected void CheckArguments( string fieldName )
		{
			if( string.IsNullOrEmpty( fieldName ) )
			{
				throw new FieldNameNullOrEmptyException();
			}
		}

		protected void CheckArguments( string fieldName, int occ )
		{
			CheckArguments( fieldName );
			// Occurrences are 1-based, matching the XPath position used to find them.
			if( occ < 1 )
			{
				throw new InvalidOccurrenceException( fieldName, occ );
			}
		}


		#endregion

		#region Field methods

		public string this[string fieldName]
		{
			get
			{
                // The one-argument form always addresses the first occurrence that has no lang
                // attribute.
                return this[fieldName, 1, ""];
			}
			set
			{
			    if (value == null)
			    {
			        // Assigning null clears the first occurrence's text instead of removing the
			        // element.
			        Delete(fieldName, 1);
			        return;
			    }
			    Edit(fieldName, 1, "");
			    this[fieldName, 1, ""] = value;
			}
		}

        public string this[string fieldName, int occ, string language = ""]
        {
            get
            {
                CheckArguments(fieldName, occ);
                var fieldElement = FindFieldElement(fieldName, occ, language);
                // A missing field reads as an empty string, never null.
                return fieldElement != null ? fieldElement.InnerText : string.Empty;
            }
            set
            {
                CheckArguments(fieldName, occ);
                if (value == null)
                {
                    Delete(fieldName, occ, language);
                }
                else
                {
                    // Creates the field and any lower occurrences before it, then Edit drops a
                    // deleted attribute. Edit already marks the document modified, so an equal
                    // value only skips the Modified event.
                    var fieldElement = AddRepeats(fieldName, occ, language);
                    Edit(fieldName, occ, language);
                    if (fieldElement.InnerText == value) return;
                    fieldElement.InnerText = value;
                    isModified = true;
                    Modified?.Invoke(this, new EventArgs());
                }
            }
        }

        protected XmlElement AddRepeats(string fieldName, int occ, string language = "")
        {
            // A priref with a language is rejected before anything is created.
            if (IsPrirefField(fieldName) && !string.IsNullOrEmpty(language))
            {
                throw new PelnemexDataException("Priref field is not multilingual");
            }
            // check if field already exists and return it

            var fieldElement = FindFieldElement(fieldName, occ, language);
            if (fieldElement != null)
            {
                return fieldElement;
            }

            // create the occurrences before it, then the non-existing field, and return it
            if (occ > 1) AddRepeats(fieldName, occ - 1, language);
            fieldElement = CreateElement(fieldName);

            if (!string.IsNullOrEmpty(language))
            {
                var attribute = CreateAttribute(LanguageAttributeName);
                attribute.InnerText = language;
                // The lang attribute lets FindFieldElement match this element under the same
                // language later.
                fieldElement.Attributes.Append(attribute);
            }
            InsertField(fieldElement);
            return fieldElement;
        }

		private bool IsPrirefField( string fieldName )
		{
			return fieldName == PrirefAttributeName;
		}

		#endregion

		#region Public implementation

		public bool IsModified
		{
			get { return isModified; }
		}

		public event EventHandler Modified;

        #endregion

        #region Private implementation

        private void EditNode(XmlNode xmlNode)
        {
            // The priref element is never touched; any other node loses its deleted attribute, if
            // present, when it is edited.
            if (xmlNode == null || xmlNode.Name == "priref") return;

            var deletedAttribute = xmlNode.Attributes?[DeletedAttributeName];
            if (deletedAttribute != null)
            {
                xmlNode.Attributes.Remove(deletedAttribute);
            }
        }

        protected void Delete(string fieldName, int occ, string language = "")
        {
            // priref cannot be cleared; other fields keep their element with empty text, so later
            // occurrence numbers do not shift.
            if (fieldName == "priref") return;
            CheckArguments(fieldName, occ);
            XmlNode node = FindFieldElement(fieldName, occ, language);
            if (node == null)
            {
                return;
            }
            node.InnerText = null;
            isModified = true;
        }
        
        protected void Edit(string fieldName, int occ, string language = "")
        {
            CheckArguments(fieldName, occ);
            XmlNode node = FindFieldElement(fieldName, occ, language);
            if (node == null)
            {
                return;
            }

            EditNode(node);

            // The document is marked modified whenever the field exists, even if nothing was
            // removed.
            isModified = true;
        }
        
        private void InsertField(XmlElement fieldElement)
        {
            foreach (XmlNode node in RecordElement.ChildNodes)
            {
                // Inserts before the first child whose name sorts ordinally after the new one, so
                // with children a and c a new b goes before c; equal names are passed over, so a
                // new occurrence lands after existing ones grouped with it.
                if (string.CompareOrdinal(node.Name, fieldElement.Name) <= 0) continue;
                RecordElement.InsertBefore(fieldElement, node);
                isModified = true;
                return;
            }
            RecordElement.AppendChild(fieldElement);
            isModified = true;
        }

		private void InitXml()
		{
			// Builds the skeleton every instance starts from: one record with priref 0 in the
			// record list and an empty hits element under diagnostic, so field setters have a
			// record to write into before any reply is loaded.
			if( PelnemexXmlElement == null )
			{
				AppendChild( CreateElement( PelnemexXmlElementName ) );
			}

			if( RecordListElement == null )
			{
				PelnemexXmlElement.AppendChild( CreateElement( RecordListElementName ) );
			}

            if (RecordListElement.ChildNodes.Count > 0) RecordListElement.RemoveAll();

            var recordNode = CreateElement(RecordElementName);
            var prirefAttribute = CreateAttribute(PrirefAttributeName);

            prirefAttribute.InnerText = "0";
            recordNode.Attributes.Append(prirefAttribute);
            RecordListElement.AppendChild(recordNode);

            if (DiagnosticElement == null)
			{
				PelnemexXmlElement.AppendChild( CreateElement( DiagnosticElementName ) );
			}
			// RemoveAll also drops any attributes of the diagnostic element before the empty hits
			// element is added.
			DiagnosticElement.RemoveAll();
            DiagnosticElement.AppendChild(CreateElement(HitsElementName));
        }


		#endregion

		public PelnemexConnection Connection
		{
			get { return connection; }
		}

		public string Database
		{
			get { return database; }
			set { database = value; }
		}

		/// <summary>
		/// Static helpers that work on any XmlDocument; CreateSubNode and CreateAttribute also
		/// attach the new node to parentNode.
		/// </summary>
		public static XmlElement CreateElement( XmlDocument xmlDocument, string xmlTag, string innerText )
		{
			XmlElement element = xmlDocument.CreateElement(xmlTag);
			element.InnerText = innerText;
			return element;
		}

        public static XmlNode CreateSubNode( XmlDocument xmlDocument, XmlNode parentNode, string xmlTag, string innerText )
		{
			XmlElement element = xmlDocument.CreateElement(xmlTag);
			element.InnerText = innerText;
			parentNode.AppendChild(element);
			return element;
	    }

		public static XmlAttribute CreateAttribute(XmlDocument xmlDocument, XmlNode parentNode, string attributeName, string attributeValue)
		{
			XmlAttribute xmlAttribute = xmlDocument.CreateAttribute(attributeName);
			xmlAttribute.InnerText = attributeValue;
			parentNode.Attributes.Append(xmlAttribute);
			return xmlAttribute;
		}

	}
}
