/*
 * Sends commands to a Pelnemex web API through one shared PelnemexConnection and hands back what
 * it returns. Most methods concatenate name=value pairs into a query string, pass it to
 * SendRequest and return the XmlDocument unchanged. A few wrap the response in a PelnemexRecordSet
 * or PelnemexRecord instead. Overload chains fill in defaults one step at a time and end in a
 * single method that builds the string, so a default such as limit 10 lives in the step that
 * supplies it. Arguments are inserted as given; this class does not escape them.
 */
using System.Collections.Generic;
using System.Text;
using System.Xml;

namespace Pelnemex.Data.Api
{
    public class PelnemexApi
    {
        /// <summary>
        /// The one connection every method goes through, either built by the first constructor or
        /// supplied by the caller.
        /// </summary>
        private PelnemexConnection pelnemexConnection;

        public PelnemexApi(string baseUrl, BasicAuthenticationWebApiSettings settings)
        {
            // Builds a private connection with its two flag arguments set as shown; a caller
            // needing other flag values builds the connection itself and uses the other
            // constructor.
            this.pelnemexConnection = new PelnemexConnection(baseUrl, settings, true, false);
        }

        /// <summary>
        /// The connection is stored by reference, so any state it holds is shared with every other
        /// holder of the same instance.
        /// </summary>
        public PelnemexApi(PelnemexConnection connection)
        {
            this.pelnemexConnection = connection;
        }

        public XmlDocument ValidateAccess(string email, string password)
        {
            return pelnemexConnection.ValidateAccess(email, password);
        }

        public XmlDocument Login(string userName)
        {
            // Sends an empty password, and domain stays null, through LoginWithBasicAuth.
            return Login(userName, string.Empty);
        }

        public XmlDocument Login(string userName, string password, string domain = null)
        {
            return pelnemexConnection.LoginWithBasicAuth(userName, password, domain);
        }

        public XmlDocument Logout()
        {
            return pelnemexConnection.Logout();
        }

        public XmlDocument EndSession()
        {
            return pelnemexConnection.EndSession();
        }

        public PelnemexConnectionStatus ConnectionStatus
        {
            // Reads the status straight from the connection on each access; nothing is cached
            // here.
            get { return pelnemexConnection.ConnectionStatus; }
        }

        public XmlDocument RetrieveRecords(string database, string field, string value, string sort, string startfrom)
        {
            // A null or empty startfrom or sort adds nothing, so the request carries only database
            // and search.
            string startFromOption = string.IsNullOrEmpty(startfrom) ? string.Empty : "&startfrom= " + startfrom;
            string sortOption = string.IsNullOrEmpty(sort) ? string.Empty : " sort " + sort;
            // The sort text goes inside the search value after a space, and startfrom is a
            // separate parameter. For example, ("people", "name", "x", "name", "11") gives
            // "database=people&search=name=x sort name&startfrom= 11".
            return pelnemexConnection.SendRequest("database=" + database + "&search=" + field + "=" + value + sortOption + startFromOption);
        }

        public XmlDocument GetRecordsByPrirefList(IEnumerable<string> prirefs, string database)
        {
            // The references are joined with commas, for example {"3","7"} gives "3,7". An empty
            // sequence gives an empty string, and a null one makes string.Join throw
            // ArgumentNullException.
            var joinedPrirefs = string.Join(",", prirefs);
            return pelnemexConnection.GetRecordsByPrirefList(joinedPrirefs, database);
        }

        public XmlDocument GetSelections(string database)
        {
            // The selection commands here and below are scoped by database, while SelectRecord and
            // DeselectRecord send only a priref.
            var commands = string.Format("database={0}&command=getselections", database);
            return pelnemexConnection.SendRequest(commands);
        }

        public XmlDocument ToggleAll(string database)
        {
            var commands = string.Format("database={0}&command=toggleall", database);
            return pelnemexConnection.SendRequest(commands);
        }

        public XmlDocument DeselectAll(string database)
        {
            var commands = string.Format("database={0}&command=deselectall", database);
            return pelnemexConnection.SendRequest(commands); 
        }

        public XmlDocument SelectAll(string database)
        {
            var commands = string.Format("database={0}&command=selectall", database);
            return pelnemexConnection.SendRequest(commands);
        }

        public XmlDocument DeselectRecord(int priref)
        {
            var commands = string.Format("command=deselectrecord&priref={0}", priref);
            return pelnemexConnection.SendRequest(commands);
        }

        public XmlDocument SelectRecord(int priref)
        {
            var commands = string.Format("command=selectrecord&priref={0}", priref);
            return pelnemexConnection.SendRequest(commands);
        }

        public XmlDocument AutoComplete(string database, string index)
        {
            // The first two overloads default to an empty value and then a limit of 10.
            return AutoComplete(database, index, string.Empty);
        }

        public XmlDocument AutoComplete(string database, string index, string value)
        {
            return AutoComplete(database, index, value, 10);
        }

        public XmlDocument AutoComplete(string database, string index, string value, int limit)
        {
            return pelnemexConnection.SendRequest("database=" + database + "&autocomplete=" + index + "&value=" + value + "&limit=" + limit);
        }

        public XmlDocument AutoComplete(string database, string index, string value, int limit, string language)
        {
            // Unlike the Scan overload with language, this one always appends "&language=", even
            // when language is null or empty.
            return pelnemexConnection.SendRequest("database=" + database + "&autocomplete=" + index + "&value=" + value + "&limit=" + limit + "&language=" + language);
        }

        /// <summary>
        /// Parameters
        /// database    The name of the database (e.g. people) that you want to query. The metadata of this database is returned by the Web API.
        /// fields  A comma-separated list of the desired fields or index (e.g. name.name.unstructured,name.name.structured). The default is * (all fields and indexes).
        /// limit   Defines the limit of returned fields. For example, limit=3 means that the first 3 fields are returned. The default is 0 (no limit).
        /// startFrom   Defines the field number of the first desired field. For example, startfrom=3 means that the third field is the first to return. The default is 1.
        /// 
        /// Response
        /// The response contains a fieldtable element. This fieldtable element contains one or more field elements. Each field element represents a field in the record definition and contains the following elements:
        /// 
        /// sourcefield	The name of the element in the record definition. If type is 'index', sourcefield contains the name of the index in wwwords.ini.
        /// fieldname	The name which is shown on the client.
        /// fieldtype	The display type of the field. Example: 'substrings' or 'short_date'.
        /// type	The type of the metadata: 'field' or 'index'.
        /// created	The date/time / the user when the element was created.
        /// modified	The date/time / the user when the element was last modified.
        /// </summary>
        public XmlDocument GetMetaData(string database)
        {
            // The chain supplies "*" for fields, then limit 0, then startFrom 1.
            return GetMetaData(database, "*");
        }

        public XmlDocument GetMetaData(string database, string fieldList)
        {
            return GetMetaData(database, fieldList, 0);
        }

        public XmlDocument GetMetaData(string database, string fieldList, int limit)
        {
            return GetMetaData(database, fieldList, limit, 1);
        }

        public XmlDocument GetMetaData(string database, string fieldList, int limit, int startFrom)
        {
            return pelnemexConnection.SendRequest("command=getmetadata&database=" + database + "&fields=" + fieldList + "&startfrom=" + startFrom + "&limit=" + limit); 
        }

        /// <summary>
        /// Returns the version number of the web API
        /// </summary>
        public string GetVersion()
        {
            // The version is the "version" field of the record-set entry at index 1.
            var xmlDocument = pelnemexConnection.SendRequest("command=getversion");
            var result = new PelnemexRecordSet(xmlDocument);
            return result[1]["version"];
        }

        public PelnemexRecordSet ListDatabases()
        {
            // The chain supplies "*", then limit 0, then startFrom 1, and the result is parsed
            // into a PelnemexRecordSet.
            return ListDatabases("*");
        }

        /// <param name="databaseList">Comma-separated list - for example, people,objects</param>
        public PelnemexRecordSet ListDatabases(string databaseList)
        {
            return ListDatabases(databaseList, 0);
        }

        public PelnemexRecordSet ListDatabases(string databaseList, int limit)
        {
            return ListDatabases(databaseList, limit, 1);
        }

        public PelnemexRecordSet ListDatabases(string databaseList, int limit, int startFrom)
        {
            // For example, ListDatabases() sends
            // "command=listdatabases&database=*&limit=0&startfrom=1".
            var commands = string.Format("command=listdatabases&database={0}&limit={1}&startfrom={2}", databaseList, limit, startFrom);
            var result = pelnemexConnection.SendRequest(commands);
            return new PelnemexRecordSet(result);
        }

        /// <summary>
        /// Returns an unstructured list of available pointer files for a database with a user that is currently logged into Pelnemex.
        /// </summary>
        /// <param name="database">Name of the database</param>
        public XmlDocument ListPointerFiles(string database)
        {
            return ListPointerFiles(database, "*");
        }

        /// <summary>
        /// Returns an unstructured list of available pointer files for a database with the specified users.
        /// </summary>
        /// <param name="database">Name of the database</param>
        /// <param name="userList">List of users</param>
        public XmlDocument ListPointerFiles(string database, string userList)
        {
            return ListPointerFiles(database, userList, 0);
        }

        public XmlDocument ListPointerFiles(string database, string userList, int limit)
        {
            return ListPointerFiles(database, userList, limit, 1);
        }

        public XmlDocument ListPointerFiles(string database, string userList, int limit, int startFrom)
        {
            // Passing null for sort and sequence means neither parameter is added.
            return ListPointerFiles(database, userList, limit, startFrom, null, null);
        }

        public XmlDocument ListPointerFiles(string database, string userList, int? limit, int? startFrom, string sort, string sequence)
        {
            // Only command and database are always present; each optional parameter is appended
            // only when it has a value.
            var commands = new StringBuilder("command=listpointerfiles&database=");
            commands.Append(database);

            if (!string.IsNullOrEmpty(userList))
            {
                commands.Append("&users=");
                commands.Append(userList);
            }

            if (limit != null)
            {
                commands.Append("&limit=");
                commands.Append(limit.Value);
            }

            // The key written here is spelled "startFrom".
            if (startFrom != null)
            {
                commands.Append("&startFrom=");
                commands.Append(startFrom.Value);
            }

            // Sequence is nested under sort, so it is dropped unless a sort is given. For example,
            // ("objects", "*", 10, 1, null, "asc") sends
            // "command=listpointerfiles&database=objects&users=*&limit=10&startFrom=1".
            if (!string.IsNullOrEmpty(sort))
            {
                commands.Append("&sort=");
                commands.Append(sort);

                if (!string.IsNullOrEmpty(sequence))
                {
                    commands.Append("&sequence=");
                    commands.Append(sequence);
                }
            }

            return pelnemexConnection.SendRequest(commands.ToString());
        }

        public XmlDocument SearchPointerFiles(string database, string statement)
        {
            // The defaults are limit 10, then startFrom 1.
            return SearchPointerFiles(database, statement, 10);
        }

        public XmlDocument SearchPointerFiles(string database, string statement, int limit)
        {
            return SearchPointerFiles(database, statement, limit, 1);
        }

        public XmlDocument SearchPointerFiles(string database, string statement, int limit, int startFrom)
        {
            return pelnemexConnection.SendRequest("command=searchpointerfiles&database=" + database + "&statement=" + statement + "&startfrom=" + startFrom + "&limit=" + limit);
        }

        public XmlDocument InsertPointerFile(string database, XmlDocument xmlData)
        {
            // The pointer-file XML goes as the second SendRequest argument rather than in the
            // query string; update below works the same way.
            return pelnemexConnection.SendRequest("command=insertpointerfile&database=" + database, xmlData.InnerXml);
        }

        public XmlDocument UpdatePointerFile(string database, XmlDocument xmlData)
        {
            return pelnemexConnection.SendRequest("command=updatepointerfile&database=" + database, xmlData.InnerXml);
        }

        public XmlDocument DeletePointerFile(string database, int number)
        {
            return pelnemexConnection.SendRequest("command=deletepointerfile&database=" + database + "&number=" + number);
        }

        [System.Obsolete("WritePointerFile is now obsolete; use insertpointerfile, updatepointerfile or deletepointerfile instead.")]
        public XmlDocument WritePointerFile(string database, XmlDocument pointerFiles)
        {
            return pelnemexConnection.SendRequest("writepointerfile=" + pointerFiles.OuterXml);
        }

        public XmlDocument GetPointerFile(string database, int pfNumber)
        {
            return GetPointerFile(database, pfNumber, XmlType.Unstructured);
        }

        public XmlDocument GetPointerFile(string database, int pfNumber, XmlType xmlType)
        {
            // string.Format writes the enum name, so XmlType.Structured becomes
            // "xmltype=Structured".
            return pelnemexConnection.SendRequest(string.Format("command=getpointerfile&database={0}&number={1}&xmltype={2}", database, pfNumber, xmlType));
        }

        public void DeleteRecord(string database, int priref)
        {
            // The server response is discarded, so the caller gets nothing back from a delete.
            pelnemexConnection.SendRequest("command=deleterecord&database=" + database + "&priref=" + priref);
        }

        public XmlDocument LockRecord(string database, int priref)
        {
            // Lock and unlock return the server response for the given priref.
            return pelnemexConnection.SendRequest("command=lockrecord&database=" + database + "&priref=" + priref);
        }

        public XmlDocument UnlockRecord(string database, int priref)
        {
            return pelnemexConnection.SendRequest("command=unlockrecord&database=" + database + "&priref=" + priref);
        }

        public PelnemexRecordSet Search(string database, string statement)
        {
            // The chain supplies XmlType.Unstructured, limit 10 and startFrom 1. For example,
            // Search("people", "all") sends
            // "database=people&search=all&xmlType=Unstructured&limit=10&startfrom=1".
            return Search(database, statement, XmlType.Unstructured);
        }

        public PelnemexRecordSet Search(string database, string statement, XmlType xmlType)
        {
            return Search(database, statement, xmlType, 10);
        }

        public PelnemexRecordSet Search(string database, string statement, XmlType xmlType, int limit)
        {
            return Search(database, statement, xmlType, limit, 1);
        }

        public PelnemexRecordSet Search(string database, string statement, XmlType xmlType, int limit, int startFrom)
        {
            return new PelnemexRecordSet(pelnemexConnection.SendRequest("database=" + database + "&search=" + statement + "&xmlType=" + xmlType + "&limit=" + limit + "&startfrom=" + startFrom));
        }

        public PelnemexRecord WriteRecord(PelnemexRecord pelnemexRecord)
        {
            // Database is read from the record passed in. The returned PelnemexRecord is a new
            // object built from the write response, bound to the same connection and that
            // database.
            string database = pelnemexRecord.Database;
            var xmlDocument = pelnemexConnection.Write(pelnemexRecord);
            return new PelnemexRecord(pelnemexConnection, database, xmlDocument);
        }

        public XmlDocument Scan(string database, string index)
        {
            // The chain supplies an empty value, then limit 10, then startFrom 1.
            return Scan(database, index, string.Empty);
        }

        public XmlDocument Scan(string database, string index, string value)
        {
            return Scan(database, index, value, 10);
        }

        public XmlDocument Scan(string database, string index, string value, int limit)
        {
            return Scan(database, index, value, limit, 1);
        }

        public XmlDocument Scan(string database, string index, string value, int limit, int startFrom)
        {
            return pelnemexConnection.SendRequest("database=" + database + "&scan=" + index + "&scanval=" + value + "&limit=" + limit + "&startfrom=" + startFrom);
        }

        public XmlDocument Scan(string database, string index, string value, int limit, int startFrom, string language, string scandom = null)
        {
            // Language and scandom are appended only when non-empty. For example, language "en"
            // with no scandom adds just "&language=en".
            return pelnemexConnection.SendRequest("database=" + database + "&scan=" + index + "&scanval=" + value + "&limit=" + limit + "&startfrom=" + startFrom
                + (!string.IsNullOrEmpty(language) ? "&language=" + language : string.Empty)
                + (!string.IsNullOrEmpty(scandom) ? "&scandom=" + scandom : string.Empty));
        }

        public XmlDocument Validate(string database, string field, string value)
        {
            // The field and value go in as given for the server to check against the database.
            return pelnemexConnection.SendRequest("command=validate&database=" + database + "&field=" + field + "&value=" + value);
        }
    }
}
