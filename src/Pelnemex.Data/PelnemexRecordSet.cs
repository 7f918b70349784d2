/*
 * Runs record searches through the connection and holds one page of results. Callers reach results
 * by 1-based hit number through the indexer, by priref within the loaded page, or by enumerating
 * the set itself. Search(statement), Query, the indexer and Page all reload through the private
 * Search. It replays either the stored Query URL or the stored statement, fields and facets with
 * the current startFrom, so the last request's parameters persist across page moves. Selection
 * commands and searches load the server's reply over the whole document.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web;
using System.Xml;
using System.Xml.Xsl;
using Pelnemex.Data.Exceptions;

namespace Pelnemex.Data
{
	public class PelnemexRecordSet : PelnemexXml, IEnumerable<PelnemexRecord>, IEnumerator<PelnemexRecord>
    {
        public enum SortSequence
        {
            Ascending,
            Descending
        }

        public PelnemexRecordSet( PelnemexConnection connection, string database )
			: base( connection, database )
		{
            // Unstructured is the starting reply format; SearchDiagnostic and GetCount change it.
            XmlType = XmlType.Unstructured;
		}

        /// <summary>
        /// Copies the given document's content over the skeleton built by the base constructor; no
        /// connection or database is set here, so searching and paging need an instance made with
        /// the other constructor.
        /// </summary>
        public PelnemexRecordSet(XmlDocument xmlDocument)
        {
            this.InnerXml = xmlDocument.InnerXml;
        }


        public string SearchStatement { get; set; }

		public string QSearchId { get; set; }

        public List<string> IncludeFacets { get; set; }

        public List<string> SelectedFacets { get; set; }

        public SortSequence Sequence { get; set; }

        public string Sort { get; set; } = string.Empty;

        public Dictionary<string, SortSequence> SortList { get; set; } = new Dictionary<string, SortSequence>();

        /// <summary>
        /// Sort takes priority over SortList: Sort "title" with Descending gives "sort title
        /// Descending", while SortList entries title Ascending and date Descending give "sort title
        /// Ascending, date Descending" in enumeration order.
        /// </summary>
        public string SortStatement
        {
            get
            {
                if (!string.IsNullOrEmpty(Sort))
                {
                    return string.Format("sort {0} {1}", Sort, Sequence);
                }
                else if (SortList.Count > 0)
                {
                    var s = new StringBuilder();
                    foreach (var sl in SortList)
                    {
                        if (s.Length > 0)
                        {
                            s.Append(", ");
                        }
                        s.Append(string.Format("{0} {1}", sl.Key, sl.Value));
                    }

                    return string.Format("sort {0}", s);
                }

                return string.Empty;
            }
        }

        public string Language { get; set; }

        public event EventHandler SearchCompleted;

		public void Search( string searchStatement )
        {
            if( string.IsNullOrEmpty( searchStatement ) )
            {
                throw new ArgumentOutOfRangeException( "searchStatement", searchStatement, "searchStatement must not be null or empty" );
            }

            this.SearchStatement = searchStatement;
            // Clearing queryOptions makes the private Search build a statement request instead of
            // replaying an earlier Query; clearing fieldsParameter drops fields from a previous
            // two-argument search.
            queryOptions = null;
			fieldsParameter = string.Empty;
			Search();
			// Resets the enumerator so a following foreach starts at the first hit.
			index = 0;
			if( SearchCompleted != null )
			{
				SearchCompleted( this, new EventArgs() );
			}
		}
        /// <summary>
        /// Diagnostics serie
        /// </summary>
        /// <param name="searchStatement"></param>
        public void SearchDiagnostic(string searchStatement)
        {
            // The Diagnostic format stays set for later searches, whereas GetCount restores the
            // previous format.
            XmlType = XmlType.Diagnostic;
            Search(searchStatement);
        }

        public void Search( string searchStatement, List<string> fields )
        {
            if( string.IsNullOrEmpty( searchStatement ) )
            {
                throw new ArgumentOutOfRangeException( "searchStatement", searchStatement, "searchStatement must not be null or empty" );
            }

            // Fields are joined with commas, so ["title", "date"] gives "title,date", and the
            // value is kept for later page reloads.
            fieldsParameter = string.Empty;
            if( fields != null && fields.Count > 0 )
            {
                foreach (var field in fields)
                {
                    fieldsParameter += string.IsNullOrEmpty(fieldsParameter) ? field : "," + field;
                }
            }

            SearchStatement = searchStatement;
            queryOptions = null;
			Search();
			index = 0;

			if( SearchCompleted != null )
			{
				SearchCompleted( this, new EventArgs() );
			}
		}

        public void Query(string value, List<string> fields = null, List<string> datasets = null, List<string> includeFacets = null, List<string> selectedFacets = null, string language = null)
        {
            if (string.IsNullOrEmpty(value))
            {
                throw new ArgumentNullException(nameof(value), @"value must not be null or empty");
            }

            // The sort clause becomes a parameter, so "sort title Ascending" turns into
            // "&sort=title Ascending", and an empty SortStatement adds nothing. Limit is captured
            // in this string, so paging the stored query keeps the Limit in force when Query ran.
            var url = $"database={database}" +
                        $"&q={HttpUtility.UrlEncode(value, connection.UrlEncoding)}" +
                        $"{SortStatement.Replace("sort ", "&sort=").Trim()}&limit={Limit}&xmltype={XmlType.ToString().ToLowerInvariant()}{(Highlight ? "&highlight=1" : string.Empty)}";

            if (!string.IsNullOrEmpty(language))
            {
                // The language value is sent wrapped in single quotes.
                url = url +"&language='" + language + "'";
            }

            if (fields != null && fields.Count > 0)
            {
                url= url + "&fields=" + string.Join(",", fields);
            }

            if (datasets != null && datasets.Count > 0)
            {
                url = url + "&dataset=" + string.Join(",", datasets);
            }

            // Selected facets come before included ones: selected ["a"] and included ["b", "c"]
            // give "&facets=a,b,c"; when both lists are empty nothing is added.
            if (selectedFacets != null || (includeFacets != null && includeFacets.Any()))
            {
                var facet = "";
                if (selectedFacets?.Count > 0)
                {
                    facet = string.Join(",", selectedFacets);
                    if (includeFacets?.Count > 0)
                    {
                        facet += ",";
                    }
                }
                if (includeFacets?.Count > 0)
                {
                    facet += string.Join(",", includeFacets);
                }

                string fct = facet != "" ? "&facets=" + facet : string.Empty;

                url = url + fct;
            }

            if (!string.IsNullOrWhiteSpace(QSearchId))
            {
                url = url + "&id=" + QSearchId;
            }

            // Storing the URL makes every later reload through the private Search replay this
            // query with only startFrom changed, until Search clears it.
            queryOptions = url;
            Search();
            // Fields for a Query travel inside the stored URL, so the separate field list is
            // cleared after the request.
            fieldsParameter = string.Empty;
            index = 0;
            SearchCompleted?.Invoke(this, new EventArgs());
        }

        #region Get record by index

        public PelnemexRecord this[int index]
		{
			get
			{
				// currentItem records the requested index before the range check, so it changes
				// even when the call throws.
				currentItem = index;
				if( index < 1 || index > Hits )
				{
					throw new ArgumentOutOfRangeException( "index", index, "Index out of range" );
				}

                // A Limit of 0 is replaced by the hit count, which makes the whole result one page
                // and keeps the division below from using zero.
                if (Limit == 0)
                {
                    Limit = Hits;
                }

				if( index < startFrom || index >= startFrom + Limit )
				{
					// With Limit 10 and index 23, startFrom becomes ((23-1)/10)*10 + 1 = 21, and
					// the record is child 23-21 = 2 of the reloaded page.
					startFrom = ( ( index - 1 ) / Limit )*Limit + 1;
					Search();
				}

				var recordNode = RecordListElement.ChildNodes[index - startFrom];
				var record = new PelnemexRecord( connection, database, recordNode.OuterXml );
				// When the returned record raises Updated, its record markup is copied back into
				// this set's node, so the loaded page reflects the change.
				record.Updated += ( s, e ) =>
				                      {
				                      	recordNode.InnerXml = record.RecordNode.InnerXml;
				                      };

				return record;
			}
		}
		public PelnemexRecord GetRecord( int priref )
		{
			// Looks only among the records of the loaded page; a priref on another page returns
			// null without a request.
			XmlNode recordNode = RecordListElement.SelectSingleNode( RecordElementName + "[@" + PrirefAttributeName + "='" + priref + "']" );
			if( recordNode != null )
			{
				var record = new PelnemexRecord( connection, database, recordNode.OuterXml );
				record.Updated += ( s, e ) =>
				                      {
				                      	recordNode.InnerXml = record.RecordNode.InnerXml;
				                      };
				// Sets the new record's priref attribute from the source node's attribute when the
				// source has one.
				var prirefAttribute = recordNode.Attributes[PrirefAttributeName];
				if( prirefAttribute != null )
				{
					record.RecordNode.Attributes[PrirefAttributeName].Value = prirefAttribute.Value;
				}

				return record;
			}

			return null;
		}
		#endregion

		#region Commands

        public void SelectRecord( int priref )
		{
			// Each selection command sends the current startFrom and Limit and loads the reply
			// over the whole document, so the loaded page becomes the server's page after the
			// change.
			LoadXml( connection.SendRequest( "command=selectrecord&priref=" + priref + "&startfrom=" + startFrom + "&limit=" + Limit ).OuterXml );
		}

		public void DeSelectRecord( int priref )
		{
			LoadXml( connection.SendRequest( "command=deselectrecord&priref=" + priref + "&startfrom=" + startFrom + "&limit=" + Limit ).OuterXml );
		}

		public void SelectAll()
		{
			LoadXml( connection.SendRequest( "command=selectall&startfrom=" + startFrom + "&limit=" + Limit ).OuterXml );
		}

		public void DeSelectAll()
		{
			LoadXml( connection.SendRequest( "command=deselectall&startfrom=" + startFrom + "&limit=" + Limit ).OuterXml );
		}

		public void ToggleAll()
		{
			LoadXml( connection.SendRequest( "command=toggleall&startfrom=" + startFrom + "&limit=" + Limit ).OuterXml );
		}

		public void GetSelections()
		{
			LoadXml( connection.SendRequest( string.Format( "command=getselections&startfrom={0}&limit={1}", startFrom, Limit ) ).OuterXml );
		}
		#endregion

		#region Search
		private void Search()
        {
            // A stored Query URL takes priority over the statement and is sent again with the
            // current startFrom appended.
            if (queryOptions != null)
            {
                LoadXml(connection.SendRequest(queryOptions + "&startFrom=" + startFrom).OuterXml);
                return;
            }

            // Otherwise the stored statement, fields, facets and language are sent again with the
            // current startFrom, Limit, XmlType and Highlight.
            Search(database, SearchStatement, startFrom, Limit, XmlType, Highlight, fieldsParameter, IncludeFacets, SelectedFacets, Language);
        }
        #endregion


        public void Search(string database, string searchStatement, int startFrom, int limit, XmlType xmlType, bool highlight = false, string fieldsParameter = null, List<string> includeFacets = null, List<string> selectedFacets = null, string language = null)
        {
            try
            {
                var facetOption = string.Empty;
                // Moves facets= and brieffields= pieces out of the statement into extra
                // parameters, so "title=x&facets=a" leaves "title=x" as the search and adds
                // "&facets=a". The split on '&' happens before %26 is decoded, so an encoded
                // ampersand stays inside the search text.
                if (searchStatement.Contains("&") || searchStatement.Contains("%26"))
                {
                    var splitSearch = searchStatement.Split('&');
                    if (splitSearch.Length > 1)
                    {
                        foreach (var s in splitSearch) {
                            if (s.Contains("facets="))
                            {
                                facetOption = facetOption + "&" + s;

                                searchStatement = searchStatement.Replace("&" + s, "");
                            }
                            if (s.Contains("brieffields="))
                            {
                                facetOption = facetOption + "&" + s;

                                searchStatement = searchStatement.Replace("&" + s, "");
                            }
                        }
                    }
                }

                if (searchStatement.Contains("%26"))
                {
                    // The decoded & is encoded again by UrlEncode below, so it reaches the server
                    // as part of the search value and not as a separator.
                    searchStatement = searchStatement.Replace("%26", "&");
                }
                // SortStatement is appended unencoded after a space, and sorting always comes from
                // the instance rather than from a parameter of this method.
                string url = $"database={database}&search={HttpUtility.UrlEncode(searchStatement, connection.UrlEncoding)}{(string.IsNullOrEmpty(SortStatement) ? string.Empty : " " + SortStatement)}&limit={limit}&startFrom={startFrom}{facetOption}&xmltype={xmlType.ToString().ToLowerInvariant()}{(highlight ? "&highlight=1" : string.Empty)}";
                if (!string.IsNullOrWhiteSpace(language))
                {
                    url = url + "&language='" + language + "'";
                }

                if(!string.IsNullOrEmpty(fieldsParameter))
                {
                    url = url + "&fields=" + fieldsParameter;
                }

                if (selectedFacets != null || (includeFacets != null && includeFacets.Any()))
                {
                    var facet = "";
                    if (selectedFacets?.Count > 0)
                    {
                        facet = string.Join(",", selectedFacets);
                        if (includeFacets?.Count > 0)
                        {
                            facet += ",";
                        }
                    }
                    if (includeFacets?.Count > 0) {
                        facet += string.Join(",", includeFacets);
                    }

                    string fct = facet != "" ? "&facets=" + facet : string.Empty;

                    url = url + fct;
                }

                var xmlDocument = connection.SendRequestWithFormData(string.Empty, url, "application/x-www-form-urlencoded");

                LoadXml(xmlDocument.OuterXml);
            }
            catch (Exception searchException)
            {
                throw new PelnemexDataException("Search failed.", searchException);
            }
        }

		#region IEnumerable implementation

		public IEnumerator<PelnemexRecord> GetEnumerator()
        {
            // Resets and returns this same object, so two loops over one set share a single
            // position.
            Reset();
            return this;
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        #endregion
        
        public void Dispose()
		{
			
		}

        #region IEnumerator implementation

        /// <summary>
        /// The enumerator's 1-based hit number; 0 means before the first hit.
        /// </summary>
        private int index;
        private int currentItem = 1;
        /// <summary>
        /// Comma-separated field list from the two-argument Search, sent again on each reload until
        /// another search or Query clears it.
        /// </summary>
        private string fieldsParameter;
        /// <summary>
        /// URL stored by Query; when it is not null, the private Search replays it instead of
        /// building a statement request.
        /// </summary>
        private string queryOptions;

        public int CurrentItem => currentItem;

        public int Page {
            get
            {
                if (Limit <= 1)
                    return startFrom;
                // With Limit 10 and startFrom 21 this gives 3; a Limit of 0 or 1 makes the page
                // equal to startFrom.
                return startFrom/Limit + 1;
            }
            set
            {
                var page = Limit > 1 ? startFrom/Limit + 1 : startFrom;
                if (value != page)
                {
                    // Page 3 at Limit 10 sets startFrom to 21 and reloads; setting the current
                    // page sends no request.
                    startFrom = (value - 1) * Limit + 1;
                    Search();                    
                }
            }
        }

        public int Pages {
            get
            {
                if (Hits <= 0 || Limit <= 0)
                    return 0;                
                // Rounds up: 23 hits at Limit 10 give 2 + 1 = 3 pages.
                return (Hits/Limit) + ((Hits % Limit) > 0 ? 1 : 0);
            }
        }

        /// <summary>
        /// Reading Current goes through the indexer, which may fetch another page from the server.
        /// </summary>
        public PelnemexRecord Current => this[index];

        object IEnumerator.Current => Current;

        public void Reset()
        {
            index = 0;
        }

        public bool MoveNext()
        {
            // Counts from 1 to Hits; at the end index returns to 0, so with no hits the first call
            // already returns false.
            if (index < Hits)
            {
                index++;
                return true;
            }

            index = 0;
            return false;
        }

        #endregion

        #region Structured_unstructured_diagnostic
        public XmlType XmlType { get; set; }

        public bool Highlight { get; set; }
        #endregion

        #region GetCount

        /// <summary>
        /// Get the count of a search statement by first setting the xmltype parameter to diagnostic
        /// </summary>
        /// <param name="searchStatement"></param>
        /// <returns></returns>
        public int GetCount(string searchStatement)
        {
            var xmlType = XmlType;
            // Search also raises SearchCompleted and replaces the loaded records with the
            // diagnostic reply.
            XmlType = XmlType.Diagnostic;
            try
            {
                Search(searchStatement);
            }
            finally
            {
                // The previous format is restored even when the search throws.
                XmlType = xmlType;
            }
            return Hits;
        }
        #endregion

        /// <summary>
        /// Apply a complied XSL transformation
        /// </summary>
        /// <param name="xslCompiledTransform">Complied transformation</param>
        /// <returns>transformed document</returns>
        public string Transform( XslCompiledTransform xslCompiledTransform )
        {
            return Transform( xslCompiledTransform, null );
        }

        /// <summary>
        /// Apply a complied XSL transformation
        /// </summary>
        /// <param name="xslCompiledTransform">Complied transformation</param>
        /// <param name="arguments">optional  transformation arguments</param>
        /// <returns>transformed document</returns>
        public string Transform( XslCompiledTransform xslCompiledTransform, XsltArgumentList arguments )
        {
            var stringWriter = new System.IO.StringWriter();
            // The whole document, including the diagnostic element, is the transformation input;
            // arguments may be null.
            xslCompiledTransform.Transform(this, arguments, stringWriter);
            return stringWriter.ToString();
        }

        public void Clear()
        {
            // Removes the loaded records only; the diagnostic hits element is untouched, so Hits
            // still reports the last search.
            RecordListElement.RemoveAll();
        }

    }
}
