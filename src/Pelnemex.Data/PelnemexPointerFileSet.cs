/*
 * Pages through pointer files returned by the server, either listed for one owner or matched by a
 * search statement. The set remembers which of the two ran last, because Search clears the stored
 * owner. The indexer and the Page setter move the startFrom window and reload, so they repeat the
 * same kind of request. Each reply replaces the whole document, and a non-empty Message becomes a
 * PelnemexDataException.
 */
using System;
using System.Web;
using Pelnemex.Data.Exceptions;

namespace Pelnemex.Data
{
	public class PelnemexPointerFileSet : PelnemexXml	{

		private string searchStatement;

		private string owner;

		public PelnemexPointerFileSet( PelnemexConnection connection, string database )
			: base( connection, database )
		{
		}

		public void List( string owner )
		{
			this.owner = owner;
			InnerXml = connection.SendRequest( "command=listpointerfiles&database=" +
				HttpUtility.UrlEncode( database, connection.UrlEncoding ) +
				"&startfrom=" + startFrom +
				"&limit=" + Limit +
				"&users=" + HttpUtility.UrlEncode( owner, connection.UrlEncoding ) ).OuterXml;
			if( !string.IsNullOrEmpty( Message ) )
			{
				throw new PelnemexDataException( Message );
			}
		}

		public string SearchStatement
		{
			get { return searchStatement; }
		}

		public void Search( string searchStatement )
		{
			this.searchStatement = searchStatement;
			owner = null;
			Search();
		}

		private void Search()
		{
			// A stored owner means the last request was List, so paging repeats the listing
			// instead of searching.
			if( owner != null )
			{
				List( owner );
				return;
			}

			InnerXml = connection.SendRequest( "command=searchpointerfiles&database=" +
				HttpUtility.UrlEncode( database, connection.UrlEncoding ) +
				"&startfrom=" + startFrom +
				"&limit=" + Limit +
				"&statement=" + HttpUtility.UrlEncode(searchStatement, connection.UrlEncoding)).OuterXml;
		    if (!string.IsNullOrEmpty(Message))
		    {
		        throw new PelnemexDataException(Message);
		    }
		}

		public PelnemexPointerFile this[int index]
		{
			get
			{
				if( index < 1 || index > Hits )
				{
					throw new ArgumentOutOfRangeException( "index", index, "Index out of range" );
				}

				// Reloads the page holding index when it lies outside the loaded window; with
				// Limit 10 and index 23, startFrom becomes 21 and the record is child 2.
				if( index < startFrom || index >= startFrom + Limit )
				{
					startFrom = ( ( index - 1 ) / Limit )*Limit + 1;
					Search();
				}

				var recordNode = RecordListElement.ChildNodes[index - startFrom];

				// Returns a separate document built from the node, so edits to it do not change
				// this set's loaded page.
				return new PelnemexPointerFile( connection, database, recordNode.OuterXml );
			}
		}

		/// <summary>
		/// Delete selected pointerfile
		/// </summary>
		/// <param name="itemOnPage">Item number on current pagenumber. This is not the id</param>
		public void DeletePointerFile( int itemOnPage )
		{
			// The delete works on that separate copy, so the loaded page still lists the deleted
			// item until it is reloaded.
			this[itemOnPage].Delete();
		}

		/// <summary>
		/// Gets the amount of searchresults by first setting the xmltype to diagnostic
		/// </summary>
		/// <returns>Amount of searchresults</returns>
		public int GetCount( string owner )
		{
			// Sends no startfrom or limit and does not store owner; the reply replaces the loaded
			// page and only its hits count is read.
			InnerXml = connection.SendRequest( "command=listpointerfiles&database=" +
				HttpUtility.UrlEncode( database, connection.UrlEncoding ) +
				"&users=" + HttpUtility.UrlEncode( owner, connection.UrlEncoding ) +
				"&xmltype=" + XmlType.Diagnostic ).OuterXml;
			if( !string.IsNullOrEmpty( Message ) )
			{
				throw new PelnemexDataException( Message );
			}
			return Hits;
		}


		public int Page
		{
			get
			{
                if (Limit <= 1)
                    return startFrom;
				// With Limit 10 and startFrom 21 this gives 21/10 + 1 = 3.
				return startFrom/Limit + 1;
			}
			set
			{
				var page = Limit > 1 ? startFrom/Limit + 1 : startFrom;
				if (value != page)
				{
					startFrom = (value - 1) * Limit + 1;
					Search();
				}
			}
		}

		public int Pages {
			get
			{
					// Rounds up: 23 hits at Limit 10 give 2 + 1 = 3 pages.
					return (Hits/Limit) + ((Hits % Limit) > 0 ? 1 : 0);
			}
		}


    }
}
