// Stand-in for the Pelnemex web API server, which can't be had here. It serves every path on
// http://127.0.0.1:PORT/: a path ending in .ashx is the Web API form (UTF-8 query strings), any
// other path the CGI form (Latin-1 query strings and form bodies). It keeps records, sessions,
// locks, selections and pointer files in memory and computes every answer from them; sign-in is a
// plain check against the --user list.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Xml.Linq;

namespace Pelnemex.StandIn
{
    /// <summary>The stand-in Pelnemex server.</summary>
    public class PelnemexServer : IDisposable
    {
        private const string CookieName = "PelnemexSession";

        private readonly HttpListener listener = new HttpListener();
        private readonly HashSet<string> users;
        private readonly string contentFolder;
        private readonly object sync = new object();
        private readonly Dictionary<string, Session> sessions = new Dictionary<string, Session>();
        private readonly Dictionary<string, SortedDictionary<int, XElement>> databases = new Dictionary<string, SortedDictionary<int, XElement>>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<(string, int), string> locks = new Dictionary<(string, int), string>();
        private readonly SortedDictionary<int, XElement> pointerFiles = new SortedDictionary<int, XElement>();

        /// <summary>Creates the server for a port, the `user:password` entries that may sign in and the folder of getcontent.</summary>
        public PelnemexServer(int port, IEnumerable<string> users, string contentFolder = null)
        {
            BaseAddress = "http://127.0.0.1:" + port + "/";
            this.users = new HashSet<string>(users);
            this.contentFolder = contentFolder;
            listener.Prefixes.Add(BaseAddress);
        }

        /// <summary>The address the server listens on.</summary>
        public string BaseAddress { get; }

        /// <summary>Starts listening.</summary>
        public void Start()
        {
            listener.Start();
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = await listener.GetContextAsync();
                    }
                    catch (Exception)
                    {
                        return;
                    }

                    _ = Task.Run(() => Handle(context));
                }
            });
        }

        /// <summary>Stops listening.</summary>
        public void Dispose()
        {
            listener.Close();
        }

        private void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;
            var encoding = request.Url.AbsolutePath.EndsWith(".ashx", StringComparison.OrdinalIgnoreCase) ? Encoding.UTF8 : Encoding.Latin1;
            var query = request.RawUrl.IndexOf('?') < 0 ? string.Empty : request.RawUrl.Substring(request.RawUrl.IndexOf('?') + 1);
            var parameters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            AddParameters(parameters, query, encoding);
            string body = null;
            if (request.HasEntityBody)
            {
                using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
                body = reader.ReadToEnd();
                if (request.ContentType != null && request.ContentType.StartsWith("application/x-www-form-urlencoded", StringComparison.OrdinalIgnoreCase))
                {
                    AddParameters(parameters, body, encoding);
                    body = null;
                }
            }

            var command = Get(parameters, "command")?.ToLowerInvariant();
            byte[] bytes;
            if (command == "getcontent")
            {
                var file = contentFolder == null ? null : Path.Combine(contentFolder, Get(parameters, "server") ?? string.Empty, Get(parameters, "value") ?? string.Empty);
                if (file != null && File.Exists(file))
                {
                    var extension = Path.GetExtension(file).TrimStart('.').ToLowerInvariant();
                    response.ContentType = "image/" + (extension == "jpg" ? "jpeg" : extension == "tif" ? "tiff" : extension);
                    Send(response, File.ReadAllBytes(file));
                    return;
                }

                bytes = Xml(Error(command, "No such file: " + Get(parameters, "value")));
            }
            else
            {
                lock (sync)
                {
                    var cookie = request.Cookies[CookieName];
                    if (cookie == null || !sessions.TryGetValue(cookie.Value, out var session) || command == "startsession")
                    {
                        session = new Session();
                        sessions[session.Id] = session;
                        response.AppendCookie(new Cookie(CookieName, session.Id, "/"));
                    }

                    XElement answer;
                    try
                    {
                        answer = Dispatch(command, session, parameters, body, request.Headers["Authorization"]);
                        if ("diagnostic".Equals(Get(parameters, "xmltype"), StringComparison.OrdinalIgnoreCase))
                        {
                            answer.Elements().Where(e => e.Name != "diagnostic").Remove();
                        }
                    }
                    catch (Exception e)
                    {
                        answer = Error(command, e.Message);
                    }

                    bytes = Xml(answer);
                }
            }

            response.ContentType = "text/xml; charset=utf-8";
            Send(response, bytes);
        }

        private XElement Dispatch(string command, Session session, Dictionary<string, string> p, string body, string authorization)
        {
            if (command == null)
            {
                command = body != null ? "write" : p.ContainsKey("writepointerfile") ? "writepointerfile" : p.ContainsKey("scan") ? "scan"
                    : p.ContainsKey("autocomplete") ? "autocomplete" : p.ContainsKey("search") || p.ContainsKey("q") ? "search" : string.Empty;
            }

            var database = Get(p, "database");
            XElement answer;
            switch (command)
            {
                case "startsession":
                    return Answer(new XElement[0], 0);
                case "login":
                    var user = Get(p, "username");
                    var password = Get(p, "password") ?? string.Empty;
                    if (user == null && authorization != null)
                    {
                        var basic = authorization.Substring("Basic ".Length);
                        var parts = Encoding.UTF8.GetString(Convert.FromBase64String(basic)).Split(':');
                        user = parts[0];
                        password = parts.Length > 1 ? parts[1] : string.Empty;
                    }

                    CheckUser(user, password);
                    return Answer(new[] { new XElement("record", new XElement("username", user)) }, 1);
                case "validateaccess":
                    CheckUser(Get(p, "email"), Get(p, "password") ?? string.Empty);
                    return Answer(new[] { new XElement("record", new XElement("email", Get(p, "email"))) }, 1);
                case "logout":
                case "endsession":
                    sessions.Remove(session.Id);
                    return Answer(new XElement[0], 0);
                case "insertrecord":
                    return Store(session, database, Posted(body), true);
                case "updaterecord":
                    return Store(session, database, Posted(body), false);
                case "write":
                    var posted = Posted(body);
                    var priref = Priref(posted);
                    return priref < 0 ? Delete(session, database, -priref) : Store(session, database, posted, priref == 0);
                case "deleterecord":
                    return Delete(session, database, Number(p, "priref", 0));
                case "lockrecord":
                case "unlockrecord":
                    priref = Number(p, "priref", 0);
                    var record = Existing(session, database, priref);
                    if (command == "lockrecord")
                    {
                        locks[(database.ToLowerInvariant(), priref)] = session.Id;
                    }
                    else
                    {
                        locks.Remove((database.ToLowerInvariant(), priref));
                    }

                    return Answer(new[] { Render(session, database, priref, record, null) }, 1);
                case "validate":
                    var term = new Statement(Get(p, "field") + "=\"" + Get(p, "value") + "\"");
                    var valid = Records(database).Where(r => term.Matches(r.Key, r.Value)).Select(r => Render(session, database, r.Key, r.Value, null)).ToList();
                    return Answer(valid, valid.Count);
                case "search":
                    return Search(session, database, p);
                case "selectrecord":
                case "deselectrecord":
                case "selectall":
                case "deselectall":
                case "toggleall":
                    return Select(session, command, p);
                case "getselections":
                    var selected = session.Selected.Where(s => database == null || s.Item1 == database.ToLowerInvariant())
                        .Where(s => Records(s.Item1).ContainsKey(s.Item2)).OrderBy(s => s.Item1).ThenBy(s => s.Item2)
                        .Select(s => Render(session, s.Item1, s.Item2, Records(s.Item1)[s.Item2], null)).ToList();
                    return Answer(Page(selected, p), selected.Count);
                case "getversion":
                    return Answer(new[] { new XElement("record", new XElement("version", typeof(PelnemexServer).Assembly.GetName().Version.ToString())) }, 1);
                case "listdatabases":
                    var names = databases.Keys.Where(name => database == "*" || (database ?? string.Empty).Split(',').Contains(name, StringComparer.OrdinalIgnoreCase))
                        .OrderBy(name => name, StringComparer.OrdinalIgnoreCase).ToList();
                    return Answer(Page(names, p).Select(name => new XElement("record", new XElement("name", name))), names.Count);
                case "getmetadata":
                    var wanted = Get(p, "fields") ?? "*";
                    var fields = Records(database).Values.SelectMany(r => r.Elements()).Select(e => e.Name.LocalName).Distinct()
                        .Where(name => wanted == "*" || wanted.Split(',').Contains(name, StringComparer.OrdinalIgnoreCase)).OrderBy(name => name).ToList();
                    answer = Answer(new XElement[0], fields.Count);
                    answer.Element("recordList").AddAfterSelf(new XElement("fieldtable", Page(fields, p).Select(name => new XElement("field",
                        new XElement("sourcefield", name), new XElement("fieldname", name), new XElement("type", "field")))));
                    return answer;
                case "scan":
                    var field = Get(p, "scandom") ?? Get(p, "scan");
                    var scanned = Keys(database, field).Where(key => string.Compare(key, Get(p, "scanval") ?? string.Empty, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
                    var page = Page(scanned, p);
                    answer = KeyAnswer(database, field, page);
                    if (Number(p, "startfrom", 1) - 1 + page.Count < scanned.Count)
                    {
                        answer.Element("diagnostic").Add(new XElement("forward", 1));
                    }

                    if (Number(p, "startfrom", 1) > 1)
                    {
                        answer.Element("diagnostic").Add(new XElement("backward", 1));
                    }

                    return answer;
                case "autocomplete":
                    field = Get(p, "autocomplete");
                    return KeyAnswer(database, field, Page(Keys(database, field).Where(key => key.StartsWith(Get(p, "value") ?? string.Empty, StringComparison.OrdinalIgnoreCase)).ToList(), p));
                case "insertpointerfile":
                case "updatepointerfile":
                    return Answer(new[] { StorePointerFile(Posted(body), command == "insertpointerfile") }, 1);
                case "writepointerfile":
                    var files = XDocument.Parse(Get(p, "writepointerfile")).Descendants("record").ToList()
                        .Select(file => StorePointerFile(file, !pointerFiles.ContainsKey(PointerFileNumber(file)))).ToList();
                    return Answer(files, files.Count);
                case "getpointerfile":
                case "deletepointerfile":
                    var number = Number(p, "number", 0);
                    if (!pointerFiles.TryGetValue(number, out var pointerFile))
                    {
                        throw new ArgumentException("No pointer file " + number);
                    }

                    if (command == "deletepointerfile")
                    {
                        pointerFiles.Remove(number);
                    }

                    return Answer(new[] { new XElement(pointerFile) }, 1);
                case "listpointerfiles":
                case "searchpointerfiles":
                    var owners = (Get(p, "users") ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries);
                    var statement = new Statement(Get(p, "statement"));
                    statement.Sort.AddRange(Statement.ParseSort(Get(p, "sort") + " " + Get(p, "sequence")));
                    var listed = statement.Order(pointerFiles.Where(f => statement.Matches(f.Key, f.Value)
                        && (owners.Length == 0 || owners.Contains("*") || owners.Contains((string)f.Value.Element("owner"), StringComparer.OrdinalIgnoreCase)))).ToList();
                    return Answer(Page(listed, p).Select(f => new XElement(f.Value)), listed.Count);
                default:
                    throw new ArgumentException("Unknown command: " + command);
            }
        }

        private XElement Store(Session session, string database, XElement posted, bool insert)
        {
            var records = Records(database);
            var priref = Priref(posted);
            if (insert && priref <= 0)
            {
                priref = records.Count == 0 ? 1 : records.Keys.Max() + 1;
            }
            else if (!insert || records.ContainsKey(priref))
            {
                Existing(session, database, priref);
            }

            var stored = new XElement("record", posted.Elements().Where(e => e.Name.LocalName != "priref" && e.Value.Length > 0));
            if (!databases.ContainsKey(database))
            {
                databases[database] = records;
            }

            records[priref] = stored;
            return Answer(new[] { Render(session, database, priref, stored, null) }, 1);
        }

        private XElement Delete(Session session, string database, int priref)
        {
            var record = Existing(session, database, priref);
            Records(database).Remove(priref);
            return Answer(new[] { Render(session, database, priref, record, null) }, 1);
        }

        private XElement Existing(Session session, string database, int priref)
        {
            if (!Records(database).TryGetValue(priref, out var record))
            {
                throw new ArgumentException("No record with priref " + priref + " in database " + database);
            }

            if (locks.TryGetValue((database.ToLowerInvariant(), priref), out var owner) && owner != session.Id)
            {
                throw new InvalidOperationException("Record " + priref + " is locked by another session");
            }

            return record;
        }

        private XElement Search(Session session, string database, Dictionary<string, string> p)
        {
            var q = Get(p, "q");
            var statement = new Statement(q == null ? Get(p, "search") : null);
            if (q != null)
            {
                statement.Sort.AddRange(Statement.ParseSort(Get(p, "sort")));
            }

            var words = Statement.Words(q ?? string.Empty).ToList();
            var hits = statement.Order(Records(database).Where(r => statement.Matches(r.Key, r.Value)
                && words.All(w => r.Value.Descendants().Any(e => Statement.Words(e.Value).Contains(w)))));
            session.LastDatabase = database;
            session.LastHits = hits.Select(r => r.Key).ToList();
            var fields = Get(p, "fields")?.Split(',').ToList();
            var answer = Answer(Page(hits, p).Select(r => Render(session, database, r.Key, r.Value, fields)), hits.Count);
            var facets = Get(p, "facets");
            if (!string.IsNullOrEmpty(facets))
            {
                answer.Element("recordList").AddAfterSelf(new XElement("facets", facets.Split(',').Select(facet => new XElement("facet", new XAttribute("name", facet),
                    hits.SelectMany(r => Statement.Values(r.Key, r.Value, facet).Distinct()).GroupBy(v => v).OrderByDescending(g => g.Count()).ThenBy(g => g.Key)
                        .Select(g => new XElement("term", new XAttribute("count", g.Count()), g.Key))))));
            }

            return answer;
        }

        private XElement Select(Session session, string command, Dictionary<string, string> p)
        {
            if (session.LastDatabase == null)
            {
                throw new InvalidOperationException("No search to select from");
            }

            var database = session.LastDatabase.ToLowerInvariant();
            var prirefs = command == "selectrecord" || command == "deselectrecord" ? new List<int> { Number(p, "priref", 0) } : session.LastHits;
            foreach (var priref in prirefs)
            {
                var key = (database, priref);
                if (command == "selectrecord" || command == "selectall" || (command == "toggleall" && !session.Selected.Contains(key)))
                {
                    session.Selected.Add(key);
                }
                else
                {
                    session.Selected.Remove(key);
                }
            }

            var records = Records(database);
            var hits = session.LastHits.Where(records.ContainsKey).ToList();
            return Answer(Page(hits, p).Select(priref => Render(session, database, priref, records[priref], null)), hits.Count);
        }

        private List<string> Keys(string database, string field)
        {
            return Records(database).SelectMany(r => Statement.Values(r.Key, r.Value, field)).Where(v => v.Length > 0).Distinct()
                .OrderBy(v => v, StringComparer.OrdinalIgnoreCase).ThenBy(v => v, StringComparer.Ordinal).ToList();
        }

        private XElement KeyAnswer(string database, string field, List<string> keys)
        {
            return Answer(keys.Select(key =>
            {
                var thesaurus = Records(database).Where(r => Statement.Values(r.Key, r.Value, field).Contains(key)).Select(r => r.Value).ToList();
                return new XElement("record", new XElement("TE", key),
                    thesaurus.SelectMany(r => r.Elements("NT")).Select(e => e.Value).Distinct().Select(narrower => new XElement("NT", new XElement("TE", narrower))),
                    thesaurus.SelectMany(r => r.Elements("BT")).Take(1).Select(e => new XElement("BT", e.Value)));
            }), keys.Count);
        }

        private XElement StorePointerFile(XElement posted, bool insert)
        {
            var number = PointerFileNumber(posted);
            if (insert && number <= 0)
            {
                number = pointerFiles.Count == 0 ? 1 : pointerFiles.Keys.Max() + 1;
            }
            else if (!insert && !pointerFiles.ContainsKey(number))
            {
                throw new ArgumentException("No pointer file " + number);
            }

            var stored = new XElement("record", new XElement("number", number), posted.Elements().Where(e => e.Name != "number" && e.Name != "hits" && e.Value.Length > 0));
            stored.Add(new XElement("hits", stored.Elements("hit").Count()));
            pointerFiles[number] = stored;
            return new XElement(stored);
        }

        private static int PointerFileNumber(XElement pointerFile)
        {
            return int.TryParse((string)pointerFile.Element("number"), out var number) ? number : 0;
        }

        private void CheckUser(string user, string password)
        {
            if (!users.Contains(user + ":" + password))
            {
                throw new ArgumentException("Invalid username or password");
            }
        }

        private SortedDictionary<int, XElement> Records(string database)
        {
            return database != null && databases.TryGetValue(database, out var records) ? records : new SortedDictionary<int, XElement>();
        }

        private static XElement Render(Session session, string database, int priref, XElement record, List<string> fields)
        {
            return new XElement("record", new XAttribute("priref", priref),
                new XAttribute("selected", session.Selected.Contains((database.ToLowerInvariant(), priref)) ? "True" : "False"),
                record.Elements().Where(e => fields == null || fields.Contains(e.Name.LocalName, StringComparer.OrdinalIgnoreCase)).Select(e => new XElement(e)));
        }

        private static XElement Posted(string body)
        {
            return XDocument.Parse(body ?? string.Empty).Descendants("record").FirstOrDefault() ?? throw new ArgumentException("No record posted");
        }

        private static int Priref(XElement record)
        {
            var priref = (string)record.Attribute("priref") ?? (string)record.Element("priref");
            return string.IsNullOrWhiteSpace(priref) ? 0 : int.Parse(priref);
        }

        private static XElement Answer(IEnumerable<XElement> records, int hits)
        {
            var list = records.ToList();
            return new XElement("pelnemexXML", new XElement("recordList", list),
                new XElement("diagnostic", new XElement("hits", hits), new XElement("hits_on_display", list.Count)));
        }

        private static XElement Error(string command, string message)
        {
            return new XElement("pelnemexXML", new XElement("diagnostic",
                new XElement("error", new XElement("info", command), new XElement("message", message))));
        }

        private static List<T> Page<T>(List<T> all, Dictionary<string, string> p)
        {
            var limit = Number(p, "limit", 10);
            var rest = all.Skip(Number(p, "startfrom", 1) - 1);
            return (limit == 0 ? rest : rest.Take(limit)).ToList();
        }

        private static string Get(Dictionary<string, string> parameters, string name)
        {
            return parameters.TryGetValue(name, out var value) ? value : null;
        }

        private static int Number(Dictionary<string, string> parameters, string name, int absent)
        {
            var value = Get(parameters, name);
            return string.IsNullOrWhiteSpace(value) ? absent : int.Parse(value.Trim());
        }

        private static void AddParameters(Dictionary<string, string> parameters, string text, Encoding encoding)
        {
            var collection = HttpUtility.ParseQueryString(text, encoding);
            foreach (string name in collection)
            {
                if (name != null)
                {
                    parameters[name] = collection[name];
                }
            }
        }

        private static byte[] Xml(XElement answer)
        {
            return Encoding.UTF8.GetBytes(answer.ToString(SaveOptions.DisableFormatting));
        }

        private static void Send(HttpListenerResponse response, byte[] bytes)
        {
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }

        private class Session
        {
            public string Id { get; } = Guid.NewGuid().ToString("N");

            public string LastDatabase { get; set; }

            public List<int> LastHits { get; set; } = new List<int>();

            public HashSet<(string, int)> Selected { get; } = new HashSet<(string, int)>();
        }
    }
}
