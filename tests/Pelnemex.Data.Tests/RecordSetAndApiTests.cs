/*
 * Drives PelnemexRecordSet and PelnemexApi against the shared server. It covers paging, sorting
 * and facets over a 25-record database, selection state kept for the last search, the API's read,
 * write, metadata and locking calls, and raw requests sent through PelnemexConnection. Records are
 * seeded with ServerFixture.Insert, and answers are read back by XPath through Texts and Message.
 * The locking steps depend on their order, since a lock taken before Logout still stands
 * afterwards.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using Pelnemex.Data.Api;
using Pelnemex.Data.Exceptions;
using Pelnemex.StandIn;
using Xunit;
using static Pelnemex.Data.Tests.ServerFixture;

namespace Pelnemex.Data.Tests
{
    [Collection("server")]
    public class RecordSetAndApiTests
    {
        private readonly ServerFixture server;

        public RecordSetAndApiTests(ServerFixture server)
        {
            this.server = server;
        }

        [Fact]
        public void RecordSetPagesSortsAndCounts()
        {
            var connection = server.Connect();
            for (var i = 1; i <= 25; i++)
            {
                // Titles are zero-padded so text order matches number order; even numbers get kind
                // "even", giving 12 even and 13 odd records.
                Insert(connection, "paging", ("title", $"Title {i:00}"), ("kind", i % 2 == 0 ? "even" : "odd"));
            }

            var set = new PelnemexRecordSet(connection, "paging");
            set.Search("all");
            // With 25 hits on three pages the page size is 10, so the pages hold 10, 10 and 5
            // records; Page starts at 1.
            Assert.Equal((25, 3, 1), (set.Hits, set.Pages, set.Page));
            // The indexer counts over all hits, so asking for record 12 loads the page holding it
            // and moves Page to 2.
            Assert.Equal("Title 12", set[12]["title"]);
            Assert.Equal(2, set.Page);
            var titles = set.Select(r => r["title"]).ToList();
            // Enumeration walks every page in turn and yields all 25 titles, not just the current
            // page.
            Assert.Equal(Enumerable.Range(1, 25).Select(i => $"Title {i:00}"), titles);
            Assert.Equal("Title 01", set.First()["title"]);
            Assert.Equal(titles, set.Select(r => r["title"]).ToList());

            set.Sort = "title";
            set.Sequence = PelnemexRecordSet.SortSequence.Descending;
            set.Search("kind=odd");
            // Descending title order over the 13 odd records puts "Title 25" first.
            Assert.Equal((13, "Title 25"), (set.Hits, set[1]["title"]));
            set.Sort = string.Empty;
            // Sort is cleared so that SortList applies: kind ascending, then title descending.
            set.SortList = new Dictionary<string, PelnemexRecordSet.SortSequence> { ["kind"] = PelnemexRecordSet.SortSequence.Ascending, ["title"] = PelnemexRecordSet.SortSequence.Descending };
            set.Search("title=Title 0* or title=Title 1*", new List<string> { "title" });
            // The patterns match Title 01–09 and 10–19, 19 hits. "even" sorts before "odd" and
            // titles descend, so 18 comes first. The field list loads only title, so kind reads as
            // empty.
            Assert.Equal((19, "Title 18", ""), (set.Hits, set[1]["title"], set[1]["kind"]));

            var priref = set[2].Priref;
            // Record 2 is "Title 16", the next even title; GetRecord fetches it by priref and
            // returns null for an unknown priref.
            Assert.Equal("Title 16", set.GetRecord(priref)["title"]);
            Assert.Null(set.GetRecord(-1));

            Assert.Equal(12, set.GetCount("kind=even"));
            set.Search("kind=even");
            // SortList still applies, so the first even record is Title 24.
            Assert.Equal("Title 24", set[1]["title"]);
            set.SearchDiagnostic("kind=odd");
            Assert.Equal(13, set.Hits);
            // SearchDiagnostic sets Hits to 13 without loading any record nodes into the set.
            Assert.Null(set.SelectSingleNode("//record"));
            Assert.Throws<System.ArgumentOutOfRangeException>(() => set.Search(string.Empty));

            var query = new PelnemexRecordSet(connection, "paging");
            query.Query("title", includeFacets: new List<string> { "kind" });
            // The word "title" occurs in every record, so Query finds all 25; HitsOnDisplay counts
            // the 10 records on the current page.
            Assert.Equal((25, 10), (query.Hits, query.HitsOnDisplay));
            Assert.Equal("Title 12", query[12]["title"]);
            Assert.Equal(new[] { "13", "12" }, Texts(query, "//facet[@name='kind']/term/@count"));
            // The kind facet lists each term with its count, here odd (13) before even (12).
            Assert.Equal(new[] { "odd", "even" }, Texts(query, "//facet[@name='kind']/term"));
        }

        [Fact]
        public void SelectionsFollowTheLastSearch()
        {
            var connection = server.Connect();
            var first = Insert(connection, "selections", ("title", "one"));
            var second = Insert(connection, "selections", ("title", "two"));
            var set = new PelnemexRecordSet(connection, "selections");
            set.Search("all");
            // SelectRecord takes a priref, and Selected on the loaded records reflects it without
            // a new search.
            set.SelectRecord(first);
            Assert.Equal((true, false), (set[1].Selected, set[2].Selected));
            set.DeSelectRecord(first);
            Assert.False(set[1].Selected);
            set.SelectAll();
            Assert.True(set[1].Selected && set[2].Selected);
            set.DeSelectAll();
            set.SelectRecord(second);
            // ToggleAll flips every record, so with only the second selected the first becomes
            // selected and the second does not.
            set.ToggleAll();
            Assert.Equal((true, false), (set[1].Selected, set[2].Selected));
            set.GetSelections();
            // GetSelections replaces the set's contents with only the selected records.
            Assert.Equal((1, first), (set.Hits, set[1].Priref));
        }

        [Fact]
        public void ApiCallsWorkThroughTheConnection()
        {
            var connection = server.Connect();
            var api = new PelnemexApi(connection);
            var alpha = Insert(connection, "api", ("title", "Alpha"), ("kind", "x"));
            var beta = Insert(connection, "api", ("title", "Beta"), ("kind", "x"));
            var gamma = Insert(connection, "api", ("title", "Gamma"), ("kind", "y"));

            // Of the two kind x records in descending title order, Beta then Alpha, the answer
            // with "2" holds only Alpha.
            Assert.Equal(new[] { "Alpha" }, Texts(api.RetrieveRecords("api", "kind", "x", "title descending", "2"), "//title"));
            Assert.Equal(new[] { "Alpha", "Gamma" }, Texts(api.GetRecordsByPrirefList(new[] { alpha.ToString(), gamma.ToString() }, "api"), "//title"));
            // SelectAll answers from the session's last search, the priref list above, so Beta is
            // absent.
            Assert.Equal(new[] { "Alpha", "Gamma" }, Texts(api.SelectAll("api"), "//title"));
            var found = api.Search("api", "title=beta");
            Assert.Equal((1, beta), (found.Hits, found[1].Priref));

            var delta = new PelnemexRecord("api");
            delta["title"] = "Delta";
            // WriteRecord returns the stored record, which supplies the priref for DeleteRecord.
            var written = api.WriteRecord(delta);
            Assert.Equal("Delta", written["title"]);
            api.DeleteRecord("api", written.Priref);
            Assert.Equal("0", api.GetRecordsByPrirefList(new[] { written.Priref.ToString() }, "api").SelectSingleNode("//hits").InnerText);
            // Validate matches "X" against the stored "x" without regard to case.
            Assert.Equal(new[] { "Alpha", "Beta" }, Texts(api.Validate("api", "kind", "X"), "//title"));

            Assert.Equal(typeof(PelnemexServer).Assembly.GetName().Version.ToString(), api.GetVersion());
            var databases = api.ListDatabases("api,nowhere");
            // Unknown names in the comma list are dropped, which leaves one hit.
            Assert.Equal((1, "api"), (databases.Hits, databases[1]["name"]));
            Assert.Contains("api", Texts(api.ListDatabases(), "//name"));
            // The source fields come back in alphabetical order, not in the order they were first
            // written.
            Assert.Equal(new[] { "kind", "title" }, Texts(api.GetMetaData("api"), "//fieldtable/field/sourcefield"));
            Assert.Equal(new[] { "title" }, Texts(api.GetMetaData("api", "*", 1, 2), "//fieldtable/field/fieldname"));

            var record = new PelnemexRecord(connection, "api");
            record.Search(alpha);
            api.LockRecord("api", alpha);
            // Unlocking straight after locking leaves the record free, so the update after Logout
            // succeeds.
            api.UnlockRecord("api", alpha);
            api.Logout();
            record["kind"] = "z";
            record.Update();
            // An empty message means the lock was taken.
            Assert.Equal(string.Empty, Message(api.LockRecord("api", alpha)));
            api.Logout();
            record["kind"] = "w";
            // The lock outlives Logout, so the record's next update and another LockRecord on the
            // same connection are both refused as locked.
            Assert.Contains("locked", Assert.Throws<PelnemexDataException>(() => record.Update()).Message);
            Assert.Contains("locked", Message(api.LockRecord("api", alpha)));
        }

        [Fact]
        public async Task RawCalls()
        {
            var connection = server.Connect();
            var priref = Insert(connection, "raw", ("title", "Raw"));
            // SendRequest takes a query string relative to the connection's URL.
            Assert.Equal("1", connection.SendRequest("database=raw&search=all").SelectSingleNode("//hits").InnerText);
            // SendRequestWithFormData puts the command in the URL and the remaining fields in the
            // form body.
            Assert.Equal(new[] { "Raw" }, Texts(connection.SendRequestWithFormData("command=validate", "database=raw&field=title&value=raw"), "//title"));
            // GetString takes a full URL, whereas GetBytes below takes only the query part.
            Assert.Contains("<title>Raw</title>", await connection.GetString(server.WebApi + "?database=raw&search=priref=" + priref));
            Assert.Contains("<hits>1</hits>", Encoding.UTF8.GetString(await connection.GetBytes("database=raw&q=raw")));
            // UpdateActivity sends record XML for the given database and replaces the title stored
            // under that priref.
            connection.UpdateActivity($"<pelnemexXML><recordList><record priref=\"{priref}\"><title>Cooked</title></record></recordList></pelnemexXML>", "raw");
            Assert.Equal(new[] { "Cooked" }, Texts(connection.SendRequest("database=raw&search=all"), "//title"));
        }
    }
}
