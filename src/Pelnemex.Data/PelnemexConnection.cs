using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Xml;
using Pelnemex.Data.Exceptions;

namespace Pelnemex.Data
{
	/// <summary>
	/// A Pelnemex connection enables you to connect to a Pelnemex database with the use of the CGI and Web API technology. 
	/// Use one of the class constructors to make a connection.
	/// </summary>
	public class PelnemexConnection : IPelnemexConnection
	{
        /// <summary>
		/// Gets the base url.
		/// </summary>
		/// <value>The base url.</value>
		public string BaseUrl { get; }

		/// <summary>
		/// Gets the URL encoding used for this connection.
		/// </summary>
		public Encoding UrlEncoding
		{
			// Depends on apiType. The settings-only constructor leaves apiType at its default,
			// WebApi.
			get
			{
				if (this.apiType == WwwopacType.WebApi)
				{
					return Encoding.UTF8;
				}

				return Encoding.GetEncoding("iso-8859-1");
			}
		}

        private readonly bool useDefaultCredentials;

        /// <summary>
        /// Static, so every PelnemexConnection in the process shares one cookie jar and so one
        /// server session.
        /// </summary>
        private static CookieContainer cookieContainer;

        // Creating a cookie container
        private static CookieContainer CookieContainer
        {
            // Created on first access.
            get => cookieContainer ?? (cookieContainer = new CookieContainer());

            set
            {
                cookieContainer = value;
            }
        }


        private readonly WwwopacType apiType;

        /// <summary>
        /// Null unless enabled settings or the username/password constructor supplied it. When
        /// null, no Authorization header is added.
        /// </summary>
        private BasicAuthenticationWebApiSettings webApiSettings;

        /// <summary>
		/// Indicates the current status of the connection.
		/// </summary>
		public PelnemexConnectionStatus ConnectionStatus { get; private set; } = PelnemexConnectionStatus.Disconnected;

        /// <summary>
        /// Initializes an instance of the <see cref="PelnemexConnection" /> class.
        /// </summary>
        /// <param name="settings">The settings.</param>
        public PelnemexConnection(BasicAuthenticationWebApiSettings settings)
        {
            // Null or disabled settings are ignored. BaseUrl stays null with this constructor.
            if (settings != null && settings.Enabled)
            {
                webApiSettings = settings;
            }
        }

        /// <summary>
        /// Instantiates a new instance of the <see cref="PelnemexConnection" /> class.
        /// </summary>
        /// <param name="baseUrl">The URL to the dll file.</param>
        /// <param name="userName">The username.</param>
        /// <param name="password">The password.</param>
        /// <param name="domain">The domain</param>
        public PelnemexConnection(string baseUrl, string userName, string password, string domain = null)
        {
            // Always enabled, so AddWebApiCredentials attaches these credentials to every request.
            this.webApiSettings = new BasicAuthenticationWebApiSettings {Username = userName, Password = password, Domain = domain, Enabled = true};

            this.BaseUrl = baseUrl;
            this.useDefaultCredentials = false;

            // The suffix test ignores case, so "api.ASHX" selects WebApi. A null BaseUrl throws
            // NullReferenceException here.
            if (this.BaseUrl.EndsWith(".ashx", true, CultureInfo.CurrentCulture))
            {
                this.apiType = WwwopacType.WebApi;
            }
            else
            {
                this.apiType = WwwopacType.Cgi;
            }

            // Always true in a constructor, so a startsession request is sent at once. A network
            // failure surfaces here as PelnemexDataException.
            if (this.ConnectionStatus == PelnemexConnectionStatus.Disconnected)
            {
                var httpRequest = this.CreateRequest("command=startsession");
                this.Request(httpRequest);
            }
        }

        /// <summary>
        /// Instantiates a new instance of the <see cref="PelnemexConnection" /> class.
        /// </summary>
        /// <param name="baseUrl">The URL to the dll file.</param>
        /// <param name="settings">The settings.</param>
        /// <param name="useDefaultCredentials">if set to <c>true</c> then the Windows credentials of the current user are used.</param>
        /// <param name="startSession">if set to <c>true</c> then a session is started.</param>
        public PelnemexConnection(string baseUrl, BasicAuthenticationWebApiSettings settings, bool useDefaultCredentials = true, bool startSession = false)
        {
            if (settings != null && settings.Enabled)
            {
                this.webApiSettings = settings;
            }

            this.BaseUrl = baseUrl;
            this.useDefaultCredentials = useDefaultCredentials;

            if (this.BaseUrl.EndsWith(".ashx", true, CultureInfo.CurrentCulture))
            {
                this.apiType = WwwopacType.WebApi;
            }
            else
            {
                this.apiType = WwwopacType.Cgi;
            }

            // A session is started only when startSession is true.
            if (this.ConnectionStatus == PelnemexConnectionStatus.Disconnected & startSession)
            {
                var httpRequest = this.CreateRequest("command=startsession");
                this.Request(httpRequest);
            }
        }

        /// <summary>
        /// Instantiates a new instance of the <see cref="PelnemexConnection" /> class.
        /// </summary>
        /// <param name="baseUrl">The URL to the dll file.</param>
        /// <param name="userName">The username.</param>
        /// <param name="password">The password.</param>
        /// <param name="settings">The settings.</param>
        /// <param name="domain">The domain.</param>
        public PelnemexConnection(string baseUrl, string userName, string password, BasicAuthenticationWebApiSettings settings, string domain = null) : this(baseUrl, settings, true)
        {
            // Runs after the settings constructor, with default credentials on and no session
            // started. Login then posts the credentials as a form.
            this.Login(userName, password, domain);
        }

        /// <summary>
        /// Starts a session and logs in the user using basic authentication.
        /// </summary>
        /// <param name="userName">Name of the user.</param>
        /// <param name="password">The password.</param>
        /// <param name="domain">The domain.</param>
        /// <returns></returns>
        public XmlDocument LoginWithBasicAuth(string userName, string password, string domain = null)
        {
            var httpRequest = this.CreateRequest("command=login");

            var combinedUsernamePassword = userName + ":" + password;

            if (!string.IsNullOrEmpty(domain))
            {
                combinedUsernamePassword += ":" + domain;
            }

            // Encoding.Default depends on the platform, while AddWebApiCredentials uses
            // ISO-8859-1. Non-ASCII credentials can therefore encode differently in the two
            // places.
            var headerValue = "Basic " + Convert.ToBase64String(Encoding.Default.GetBytes(combinedUsernamePassword));

            // Setting the indexer replaces any Authorization header that CreateRequest added from
            // webApiSettings.
            httpRequest.Headers["Authorization"] = headerValue;

            var xmlDocument = this.Request(httpRequest);

            // Any response without a diagnostic/error node counts as success, including an empty
            // document from a non-XML reply.
            if (xmlDocument.SelectSingleNode("//diagnostic/error") == null)
            {
                this.ConnectionStatus = PelnemexConnectionStatus.Connected;
            }

            return xmlDocument;
        }


        /// <summary>
        /// Performs login on the pelnemex website.
        /// </summary>
        /// <param name="userName">Name of the user.</param>
        /// <param name="password">The password.</param>
        /// <param name="domain">The domain.</param>
        /// <returns></returns>
        public XmlDocument Login(string userName, string password, string domain)
        {
            // A blank password leaves the password field out. For example, user "a b" gives
            // "username=a+b&command=login".
            var url = string.IsNullOrWhiteSpace(password) ? @"username=" + HttpUtility.UrlEncode(userName) : @"username=" + HttpUtility.UrlEncode(userName) + "&password=" + HttpUtility.UrlEncode(password);
            url += string.IsNullOrEmpty(domain) ? "" : "&domain=" + HttpUtility.UrlEncode(domain);
            url += @"&command=login";

            // Not built by CreateRequest, so it has no default credentials and no settings header.
            // Request still attaches the shared cookie jar because the body is non-empty.
            var request = (HttpWebRequest) WebRequest.Create(this.BaseUrl);
            var xmlDocument = this.Request(request, url, "application/x-www-form-urlencoded");
            if (xmlDocument.SelectSingleNode("//diagnostic/error") == null)
            {
                this.ConnectionStatus = PelnemexConnectionStatus.Connected;
            }
            return xmlDocument;
        }

        /// <summary>
        /// Gets the records by priref list.
        /// </summary>
        /// <param name="joinedPrirefs">The joined prirefs.</param>
        /// <param name="database">The database.</param>
        /// <returns></returns>
        public XmlDocument GetRecordsByPrirefList(string joinedPrirefs, string database)
        {
            // For example, "3,7" on database "people" requests
            // "?database=people&search=priref=3,7&limit=0".
            var searchStatement = "?database=" + database + "&search=priref=" + joinedPrirefs + "&limit=0";

            var request = this.CreateRequestForUrl(this.BaseUrl + searchStatement);

            var xmlDocument = this.Request(request);

            // Marked Connected after any response that did not throw, without checking for a
            // diagnostic error.
            this.ConnectionStatus = PelnemexConnectionStatus.Connected;

            return xmlDocument;
        }

        /// <summary>
        /// Validates the access.
        /// </summary>
        /// <param name="email">The email.</param>
        /// <param name="password">The password.</param>
        /// <returns></returns>
        public XmlDocument ValidateAccess(string email, string password)
        {
            // Email and password are URL-encoded, unlike most commands.
            return this.SendRequest(@"command=validateaccess&email=" + HttpUtility.UrlEncode(email) + "&password=" + HttpUtility.UrlEncode(password));
        }

        /// <summary>
        /// Performs the logout.
        /// </summary>
        /// <returns>The response of the logout request.</returns>
        public XmlDocument Logout()
        {
            var xmlDocument = this.SendRequest("command=logout");
            // Status and cookies are reset only after the logout request returns. If it throws,
            // neither changes.
            this.ConnectionStatus = PelnemexConnectionStatus.Disconnected;

            // Replacing the static jar drops the session cookies for every instance in the
            // process.
            CookieContainer = new CookieContainer();

            return xmlDocument;
        }

        /// <summary>
		/// Writes a PelnemexRecord to the database (Creates a new record).
		/// </summary>
		/// <param name="pelnemexRecord">The <see cref="PelnemexRecord" />.</param>
		public XmlDocument Write(PelnemexRecord pelnemexRecord)
        {
            return this.Write(pelnemexRecord, pelnemexRecord.XmlType);
        }

        /// <summary>
		/// Writes a PelnemexRecord to the database (Creates a new record).
		/// </summary>
		/// <param name="pelnemexRecord">The PelnemexRecord.</param>
		/// <param name="xmlType">The xml type.</param>
		public XmlDocument Write(PelnemexRecord pelnemexRecord, XmlType xmlType)
        {
            // For CGI, the record goes through the PelnemexXml write, which posts with no command
            // parameter.
            if (this.apiType == WwwopacType.Cgi)
            {
                return this.Write((PelnemexXml)pelnemexRecord, xmlType);
            }

            return this.Write("insertrecord", pelnemexRecord, xmlType);
        }

		/// <summary>
		/// Writes a PelnemexPointerFile to the database (Creates a new pointer file).
		/// </summary>
		/// <param name="pointerFile">The PelnemexPointerFile.</param>
		public XmlDocument Write(PelnemexPointerFile pointerFile)
        {
            return this.Write(pointerFile, XmlType.Grouped);
        }

        /// <summary>
        /// Writes a PelnemexPointerFile to the database (Creates a new pointer file).
        /// </summary>
        /// <param name="pointerFile">The <see cref="PelnemexPointerFile"/>.</param>
        /// <param name="xmlType">Type of the XML.</param>
        public XmlDocument Write(PelnemexPointerFile pointerFile, XmlType xmlType)
        {
            return this.Write("insertpointerfile", pointerFile, xmlType);
        }

        /// <summary>
		/// Updates the specified PelnemexRecord in the database.
		/// </summary>
		/// <param name="pelnemexRecord">The PelnemexRecord.</param>
		public XmlDocument Update(PelnemexRecord pelnemexRecord)
        {
            return this.Update(pelnemexRecord, pelnemexRecord.XmlType);
        }

        /// <summary> 
		/// Updates the specified PelnemexRecord in the database.
		/// </summary>
		/// <param name="pelnemexRecord">The PelnemexRecord.</param>
		/// <param name="xmlType">The xml type.</param>
		public XmlDocument Update(PelnemexRecord pelnemexRecord, XmlType xmlType)
        {
            if (this.apiType == WwwopacType.Cgi)
            {
                // For CGI, Update sends exactly the same request as Write.
                return this.Write(pelnemexRecord, xmlType);
            }

            return this.Write("updaterecord", pelnemexRecord, xmlType);
        }

        /// <summary>
        /// Updates the specified pointer file in the database.
        /// </summary>
        /// <param name="pointerFile">The pointer file.</param>
        public XmlDocument Update(PelnemexPointerFile pointerFile)
        {
            return this.Update(pointerFile, XmlType.Grouped);
        }

        /// <summary>
        /// Updates the specified pointer file in the database.
        /// </summary>
        /// <param name="pointerFile">The pointer file.</param>
        /// <param name="xmlType">Type of the XML.</param>
        public XmlDocument Update(PelnemexPointerFile pointerFile, XmlType xmlType)
        {
            return this.Write("updatepointerfile", pointerFile, xmlType);
        }


        /// <summary>
		/// Deletes the specified PelnemexRecord from the database.
		/// </summary>
		/// <param name="pelnemexRecord">The PelnemexRecord.</param>
		public XmlDocument Delete(PelnemexRecord pelnemexRecord)
        {
            if (this.apiType == WwwopacType.Cgi)
            {
                // CGI deletion writes the record back with its priref negated, e.g. 42 becomes
                // -42. This changes the caller's record, and a second call flips it back to 42.
                pelnemexRecord.Priref = -1*pelnemexRecord.Priref;
                // Keeps the priref field in the posted XML in step with the property.
                pelnemexRecord["priref"] = pelnemexRecord.Priref.ToString();
                return this.Write(pelnemexRecord, XmlType.Grouped);
            }

            // The Web API path always uses Grouped.
            return this.Delete(pelnemexRecord, XmlType.Grouped);
        }

        /// <summary>
		/// Deletes the specified PelnemexRecord from the database.
		/// </summary>
		/// <param name="pelnemexRecord">The PelnemexRecord.</param>
		/// <param name="xmlType">The xml type.</param>
		public XmlDocument Delete(PelnemexRecord pelnemexRecord, XmlType xmlType)
        {
            // Only the database and priref are sent; the record's content is not.
            var commands = $"command=deleterecord&database={pelnemexRecord.Database}&xmltype={xmlType}&priref={pelnemexRecord.Priref}";
            return this.Request(commands);
        }

        /// <summary>
        /// Deletes the specified pointer file from the database.
        /// </summary>
        /// <param name="pointerFile">The pointer file.</param>
        public XmlDocument Delete(PelnemexPointerFile pointerFile)
        {
            return this.Delete(pointerFile, XmlType.Grouped);
        }

        /// <summary>
        /// Deletes the specified pointer file from the database.
        /// </summary>
        /// <param name="pointerFile">The pointer file.</param>
        /// <param name="xmlType">Type of the XML.</param>
        public XmlDocument Delete(PelnemexPointerFile pointerFile, XmlType xmlType)
        {

            var commands = string.Format("command=deletepointerfile&database={0}&xmltype={1}&number={2}", pointerFile.Database, xmlType, pointerFile.Number);
            return this.Request(commands);
        }

        /// <summary>
		/// Writes a PelnemexXml to the database (Creates a new record).
		/// </summary>
		/// <param name="pelnemexXml">The PelnemexXml.</param>
		public XmlDocument Write(PelnemexXml pelnemexXml)
        {
            return this.Write(pelnemexXml, XmlType.Grouped);
        }

        /// <summary>
		/// Writes a PelnemexXml to the database (Creates a new record).
		/// </summary>
		/// <param name="pelnemexXml">The PelnemexXml.</param>
		/// <param name="xmlType">The xml type.</param>
		public XmlDocument Write(PelnemexXml pelnemexXml, XmlType xmlType)
        {
            // Starts with "&", so the URL becomes "?&database=..." with no command. isutf8=1 goes
            // with the UTF-8 body that Request writes.
            var commands = $"&database={pelnemexXml.Database}&xmltype={xmlType}&isutf8=1";

            return this.Request(commands, pelnemexXml.InnerXml);
        }

        /// <summary>
        /// Writes.
        /// </summary>
        /// <param name="command">The command.</param>
        /// <param name="pelnemexXml">The pelnemex XML.</param>
        public XmlDocument Write(string command, PelnemexXml pelnemexXml)
        {
            return this.Write(command, pelnemexXml, XmlType.Grouped);
        }

        /// <summary>
        /// Writes the specified command.
        /// </summary>
        /// <param name="command">The command.</param>
        /// <param name="pelnemexXml">The pelnemex XML.</param>
        /// <param name="xmlType">Type of the XML.</param>
        public XmlDocument Write(string command, PelnemexXml pelnemexXml, XmlType xmlType)
        {
            // For example, "insertrecord", "people" and Grouped give
            // "command=insertrecord&database=people&xmltype=Grouped".
            var commands = $"command={command}&database={pelnemexXml.Database}&xmltype={xmlType}";

            return this.Request(commands, pelnemexXml.InnerXml);
        }

      

        /// <summary>
        /// Sends the request.
        /// </summary>
        /// <param name="commands">The commands.</param>
        /// <returns></returns>
        public XmlDocument SendRequest(string commands)
        {
            // With no data, the request goes out as a GET with no body.
            return this.Request(commands);
        }

        /// <summary>
        /// Sends the request.
        /// </summary>
        /// <param name="commands">The commands.</param>
        /// <param name="data">The data.</param>
        /// <returns></returns>
        public XmlDocument SendRequest(string commands, string data)
        {
            // Non-empty data makes this a POST with content type text/xml. Empty or null data
            // falls back to a GET.
            return this.Request(commands, data);
        }

        /// <summary>
        /// Sends the request with form data.
        /// </summary>
        /// <param name="commands">The commands.</param>
        /// <param name="data">The data.</param>
        /// <param name="contentType">Type of the content.</param>
        /// <returns></returns>
        public XmlDocument SendRequestWithFormData(string commands, string data, string contentType = "application/x-www-form-urlencoded")
        {
            return this.Request(commands, data, contentType);
        }

        /// <summary>
		/// Access to a WebRequest class derived from the baseurl assigned to the connection instance.
		/// </summary>
		/// <param name="commands">The command.</param>
		public HttpWebRequest CreateRequest(string commands)
        {
            // Commands are appended after "?" unchanged. A scheme that is not HTTP makes the cast
            // yield null, and the next line then throws.
            var webRequest = WebRequest.Create(this.BaseUrl + "?" + commands) as HttpWebRequest;

            webRequest.UseDefaultCredentials = this.useDefaultCredentials;
            // The shared jar carries the session cookie from one request to the next.
            webRequest.CookieContainer = CookieContainer;
            this.AddWebApiCredentials(webRequest);
            return webRequest;
        }

        /// <summary>
        /// Creates the request for a URL.
        /// </summary>
        /// <param name="url">The URL.</param>
        public HttpWebRequest CreateRequestForUrl(string url)
        {
            // A null url becomes "", which WebRequest.Create rejects with UriFormatException.
            var webRequest = WebRequest.Create(url??"") as HttpWebRequest;

            webRequest.UseDefaultCredentials = this.useDefaultCredentials;
            webRequest.CookieContainer = CookieContainer;
            this.AddWebApiCredentials(webRequest);
            return webRequest;
        }

        /// <summary>
		/// Requests the specified commands.
		/// </summary>
		/// <param name="commands">The commands.</param>
		/// <param name="data">The data.</param>
		/// <param name="contentType">Type of the content.</param>
		/// <returns></returns>
		private XmlDocument Request(string commands, string data = null, string contentType = "text/xml")
        {
            var httpRequest = this.CreateRequest(commands);
            httpRequest.CookieContainer = CookieContainer;
            return this.Request(httpRequest, data, contentType);
        }

        /// <summary>
        /// Gets the string.
        /// </summary>
        /// <param name="url">The URL.</param>
        /// <returns></returns>
        public async Task<string> GetString(string url)
        {
           // Not wrapped, so failures surface as WebException rather than PelnemexDataException.
           var webRequest = this.CreateRequestForUrl(url);
            
            WebResponse webResponse = await webRequest.GetResponseAsync();

            using (StreamReader stream = new StreamReader(webResponse.GetResponseStream()))
            {
                return await stream.ReadToEndAsync();
            }
        }

        /// <summary>
		/// Requests the specified commands.
		/// </summary>
		/// <param name="commands">The commands.</param>
		/// <returns></returns>
		public async Task<byte[]> GetBytes(string commands)
        {
            // As with GetString, errors propagate without wrapping.
            var httpRequest = this.CreateRequest(commands);

            using (var mstream = new MemoryStream())
            {
                WebResponse response = await httpRequest.GetResponseAsync();

                using (var stream = response?.GetResponseStream())
                {
                    if (stream == null)
                    {
                        // Returns an empty array when there is no response stream.
                        return new byte[0];
                    }

                    await stream.CopyToAsync(mstream);
                }

                return mstream.ToArray();
            }
        }


        private void AddWebApiCredentials(HttpWebRequest httpRequest)
        {
            if (this.webApiSettings == null)
            {
                return;
            }

            // The Authorization header is set explicitly below, so the credentials go out on the
            // first request as well.
            httpRequest.PreAuthenticate = true;

            // The domain is not included here, e.g. "u:pw".
            var combinedUsernamePassword = this.webApiSettings.Username + ":" + this.webApiSettings.Password;

            // Uses ISO-8859-1 bytes, so characters outside Latin-1 are replaced with "?".
            var headerValue = "Basic " + Convert.ToBase64String(Encoding.GetEncoding("ISO-8859-1").GetBytes(combinedUsernamePassword));

            httpRequest.Headers.Add("Authorization", headerValue);
        }

        /// <summary>
		/// Request the specified httpRequest as POST, GET ,PUT or DELETE with data.
		/// </summary>
		/// <param name="httpRequest">The http request.</param>
		/// <param name="data">The data.</param>
		/// <param name="contentType">Type of the content.</param>
		/// <param name="ascii">if set to <c>true</c> [ascii].</param>
		/// <returns></returns>
		/// <exception cref="PelnemexDataException">Post request failed.</exception>
		/// <exception cref="System.Exception"></exception>
		private XmlDocument Request(HttpWebRequest httpRequest, string data = null, string contentType = "text/xml", bool ascii = false)
        {
            // Only a request with a body becomes a POST. The 100000 ms timeout is 100 seconds.
            if (!string.IsNullOrEmpty(data))
            {
                byte[] bytes = null;

                if (ascii)
                {
                    bytes = Encoding.ASCII.GetBytes(data);
                }
                else
                {
                    bytes = Encoding.UTF8.GetBytes(data);
                }

                httpRequest.Method = "POST";
                httpRequest.ContentType = contentType;
                // ContentLength counts bytes, not characters; "é" is 2 bytes in UTF-8.
                httpRequest.ContentLength = bytes.Length;
                httpRequest.CookieContainer = CookieContainer;
                httpRequest.Timeout = 100000;

                // The body is written outside the try, so a failure while sending throws
                // unwrapped.
                using (Stream requestStream = httpRequest.GetRequestStream())
                {
                    requestStream.Write(bytes, 0, bytes.Length);
                }
            }

            try
            {
                using (var webResponse = httpRequest.GetResponse())
                {
                    var xmlDocument = new XmlDocument();

                    // Only XML content types are parsed. Any other type returns an empty
                    // XmlDocument with no DocumentElement.
                    if (webResponse.ContentType.StartsWith("text/xml") || webResponse.ContentType.StartsWith("application/xml"))
                    {
                        using (var streamReader = new StreamReader(webResponse.GetResponseStream()))
                        {
                            var contents = streamReader.ReadToEnd();
                            // Malformed XML throws XmlException, which is wrapped below.
                            xmlDocument.LoadXml(contents);
                        }
                    }

                    return xmlDocument;
                }
            }
            catch (Exception ex)
            {
                // Every failure, including HTTP error statuses raised by GetResponse, becomes
                // PelnemexDataException with the original exception inside.
                throw new PelnemexDataException("Post request failed." , ex);
            }
        }

        /// <summary>
        /// Unlike Logout, this changes neither ConnectionStatus nor the cookie jar.
        /// </summary>
        internal XmlDocument EndSession()
        {
            return this.SendRequest("command=endsession");
        }

        public XmlDocument UpdateActivity(string activityXml, string database)
        {
            // An empty activityXml turns this into a GET with no body.
            return Request("command=updaterecord&database="+database, activityXml, "text/xml");
        }
    }
}
