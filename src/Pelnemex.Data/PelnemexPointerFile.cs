/*
 * Wraps one pointer-file record in the shared pelnemexXML document and exposes its fields as typed
 * properties that read and write through the base indexer. The constructor that takes markup
 * replaces the record list with it, so the object holds whatever record the caller passes, such as
 * a node copied from a PelnemexPointerFileSet page. Write, Insert, Update and Delete pass the
 * document to the connection and load the returned document over it. A non-empty Message then
 * becomes a PelnemexDataException, and only on success is the matching event raised.
 */
using System;
using System.Xml;
using Pelnemex.Data.Exceptions;

namespace Pelnemex.Data
{
	public class PelnemexPointerFile : PelnemexXml
	{
		public const string NumberElementName = "number";
		private const string TitleElementName = "title";
		private const string SelectionElementName = "selection";
		private const string OwnerElementName = "owner";
		/// <summary>
		/// Names the record's hits field, a stored count, not the diagnostic hit count that the
		/// base Hits property reads.
		/// </summary>
		public const string HitsElementName = "hits";
		private const string HitElementName = "hit";

	    public event EventHandler Written;

		public event EventHandler Inserted;

		public event EventHandler Updated;

		public event EventHandler Deleted;

		public PelnemexPointerFile( PelnemexConnection connection, string database )
			: base( connection, database )
		{
		}

		public PelnemexPointerFile( PelnemexConnection connection, string database, string xml )
			: base( connection, database )
		{
			// Replaces the skeleton record with the given markup and marks the object modified, so
			// the first Write or Insert is not skipped.
			RecordListElement.InnerXml = xml;
			isModified = true;
		}

		#region Properties

		public int Number
		{
			// Int32.Parse throws when the field is absent, because the indexer then returns an
			// empty string.
			get { return Int32.Parse( this[NumberElementName] ); }
			set { this[NumberElementName] = value.ToString(); }
		}

		public string Title
		{
			get { return this[TitleElementName]; }
			set { this[TitleElementName] = value; }
		}

		public string Selection
		{
			get { return this[SelectionElementName]; }
			set { this[SelectionElementName] = value; }
		}

		public string Owner
		{
			get { return this[OwnerElementName]; }
			set { this[OwnerElementName] = value; }
		}

		public int HitsCount
		{
			get { return Int32.Parse( this[HitsElementName] ); }
			set { this[HitsElementName] = value.ToString(); }
		}

		public int[] HitList
		{
			get { return GetHitList(); }
			set { SetHitList( value ); }
		}

		private void SetHitList( int[] values )
		{
			// Element i goes to occurrence i+1, and missing occurrences are created; occurrences
			// beyond the array length are left in place.
			for( int i = 0; i < values.Length; i++ )
			{
				this[HitElementName, i + 1] = values[i].ToString();
			}
		}

		private int[] GetHitList()
		{
			// Only direct hit children of the record are read, unlike the indexer, which also
			// searches nested elements.
			XmlNodeList xmlNodeList = RecordElement.SelectNodes( HitElementName );
			var returnList = new int[xmlNodeList.Count];
			for( var i = 0; i < xmlNodeList.Count; i++ )
			{
				returnList[i] = Int32.Parse( xmlNodeList[i].InnerText );
			}
			return returnList;
		}

		#endregion

		#region Entity methods

		public void Write()
		{
			if( isModified )
			{
				// The reply replaces the whole document, so Message reflects the server's answer;
				// when it throws, isModified stays true and a later call sends again.
				LoadXml( connection.Write( this ).OuterXml );
				if( !string.IsNullOrEmpty( Message ) )
				{
					throw new PelnemexDataException( Message );
				}
				isModified = false;
				if( Written != null )
				{
					Written( this, new EventArgs() );
				}
			}
		}

		public void Insert()
		{
			if( isModified )
			{
				LoadXml( connection.Write( this ).OuterXml );
				if( !string.IsNullOrEmpty( Message ) )
				{
					throw new PelnemexDataException( Message );
				}
				isModified = false;
				if( Inserted != null )
				{
					Inserted( this, new EventArgs() );
				}
			}
		}

		public void Update()
		{
			// Unlike Write and Insert, this sends regardless of isModified and leaves the flag as
			// it was.
			LoadXml( connection.Update( this ).OuterXml );
			if( !string.IsNullOrEmpty( Message ) )
			{
				throw new PelnemexDataException( Message );
			}

			if( Updated != null )
			{
				Updated( this, new EventArgs() );
			}
		}

		public void Delete()
		{
			LoadXml( connection.Delete( this ).OuterXml );
			if( !string.IsNullOrEmpty( Message ) )
			{
				throw new PelnemexDataException( Message );
			}

			if( Deleted != null )
			{
				Deleted( this, new EventArgs() );
			}
		}

        #endregion


    }
}
