/*
 * Exercises index keys, pointer files and image downloads against the server shared by the
 * "server" collection. Each test signs in through ServerFixture.Connect and seeds records with the
 * static Insert helper. It then reads them back through the typed classes (PelnemexKeySet,
 * PelnemexPointerFile, PelnemexPointerFileSet) or through PelnemexApi, whose XML answers are read
 * with Texts and Message. The two tests writing to "objects" use different owner names, so their
 * counts and lists stay apart. The image test writes its file into server.ContentFolder before any
 * request names it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;
using Pelnemex.Data.Api;
using Pelnemex.Data.Exceptions;
using Pelnemex.Data.Helpers;
using Xunit;
using static Pelnemex.Data.Tests.ServerFixture;

namespace Pelnemex.Data.Tests
{
    /// <summary>
    /// Joining the "server" collection makes xUnit pass the one shared ServerFixture into the
    /// constructor and keeps these tests from running in parallel with the other classes of that
    /// collection.
    /// </summary>
    [Collection("server")]
    public class KeyPointerFileAndImageTests
    {
        private readonly ServerFixture server;

        public KeyPointerFileAndImageTests(ServerFixture server)
        {
            this.server = server;
        }

        [Fact]
        public void KeysAreScannedPagedAndCompleted()
        {
            var connection = server.Connect();
            // Seven names, with "apple" twice and mixed case; kind is "long" for names over four
            // letters, so "fig" and "date" are short and the rest are long.
            foreach (var name in new[] { "fig", "apple", "Banana", "cherry", "date", "elder", "apple" })
            {
                Insert(connection, "keys", ("name", name), ("kind", name.Length > 4 ? "long" : "short"));
            }

            // With Limit 2 each page holds two keys; keys come out in case-insensitive order with
            // the duplicate "apple" once, so from "b" the pages are Banana and cherry, then date
            // and elder, then fig.
            var keys = new PelnemexKeySet(connection, "keys") { Limit = 2 };
            // Scan starts at the first key at or after "b", regardless of case, so this first page
            // has no earlier page before it.
            keys.Scan("name", "b");
            Assert.Equal(new[] { "Banana", "cherry" }, keys.Select(k => k.Term));
            Assert.Equal((true, false), (keys.NextPagePossible, keys.PreviousPagePossible));
            // Two NextPage calls reach the last page, which holds only "fig".
            keys.NextPage();
            keys.NextPage();
            Assert.Equal(new[] { "fig" }, keys.Select(k => k.Term));
            Assert.Equal((false, true), (keys.NextPagePossible, keys.PreviousPagePossible));
            keys.PreviousPage();
            Assert.Equal(new[] { "date", "elder" }, keys.Select(k => k.Term));
            // First() and a second enumeration both see the current page; enumerating does not
            // move the key set to another page.
            Assert.Equal("date", keys.First().Term);
            Assert.Equal(new[] { "date", "elder" }, keys.Select(k => k.Term));
            // The three-argument Scan yields the distinct values of kind, one key per value,
            // starting from the empty term.
            keys.Scan("name", "kind", string.Empty);
            Assert.Equal(new[] { "long", "short" }, keys.Select(k => k.Term));

            var domain = new PelnemexKeySet(connection, "keys");
            domain.Scan("name", "kind", string.Empty);
            Assert.Equal(new[] { "long", "short" }, domain.Select(k => k.Term));
            // AutoComplete matches the prefix without regard to case and, unlike Scan, stops at
            // terms that no longer start with it, so only "cherry" comes back.
            domain.AutoComplete("name", "CH");
            Assert.Equal(new[] { "cherry" }, domain.Select(k => k.Term));
            // Scan from "f" yields only "fig" because it is the last key.
            domain.Scan("name", "f");
            Assert.Equal(new[] { "fig" }, domain.Select(k => k.Term));
            // A null start term raises PelnemexDataException, whereas the empty string scans from
            // the beginning.
            Assert.Throws<PelnemexDataException>(() => domain.Scan("name", null));

            var api = new PelnemexApi(connection);
            // The API form answers with XML whose TE nodes hold the terms; a count of 2 from "c"
            // gives cherry and date.
            Assert.Equal(new[] { "cherry", "date" }, Texts(api.Scan("keys", "name", "c", 2), "//TE"));
            // Starting at "m" over the kind values leaves only "short", since "long" sorts before
            // it.
            Assert.Equal(new[] { "short" }, Texts(api.Scan("keys", "name", "m", 5, 1, null, "kind"), "//TE"));
            // The two "apple" records produce a single completion.
            Assert.Equal(new[] { "apple" }, Texts(api.AutoComplete("keys", "name", "a"), "//TE"));
        }

        [Fact]
        public void ThesaurusKeysCarryNarrowerAndBroaderTerms()
        {
            var connection = server.Connect();
            Insert(connection, "thesaurus", ("term", "animal"), ("NT", "dog"), ("NT", "cat"));
            // The broader term is stored on the narrower record: "dog" names "animal" in BT, while
            // "cat" has no record of its own and so no key.
            Insert(connection, "thesaurus", ("term", "dog"), ("BT", "animal"));
            var keys = new PelnemexKeySet(connection, "thesaurus");
            keys.Scan("term", string.Empty);
            // GetKey is 1-based; key 1 is "animal", whose narrower terms keep their stored order
            // rather than alphabetical order.
            Assert.Equal(new[] { "dog", "cat" }, keys.GetKey(1).NarrowerTerms.Select(k => k.Term));
            // A key without a BT value reports an empty broader term rather than null.
            Assert.Equal((string.Empty, "animal"), (keys.GetKey(1).BroaderTerm, keys.GetKey(2).BroaderTerm));
        }

        [Fact]
        public void PointerFilesAreWrittenListedSearchedAndDeleted()
        {
            var connection = server.Connect();
            var events = new List<string>();
            var file = new PelnemexPointerFile(connection, "objects") { Title = "Favourites", Owner = "pf-admin", Selection = "all" };
            file.HitList = new[] { 3, 1, 2 };
            // HitsCount is set to 9, but the listed file later reports 3, the length of the hit
            // list.
            file.HitsCount = 9;
            file.Inserted += (s, e) => events.Add("inserted");
            file.Updated += (s, e) => events.Add("updated");
            file.Deleted += (s, e) => events.Add("deleted");
            // Insert assigns Number; the file inserted after it gets a larger one.
            file.Insert();
            Assert.True(file.Number > 0);
            file.Title = "Best";
            file.Update();
            var other = new PelnemexPointerFile(connection, "objects") { Title = "Others", Owner = "pf-guest" };
            other.Insert();
            Assert.True(other.Number > file.Number);

            var set = new PelnemexPointerFileSet(connection, "objects");
            // List filters by owner, so only the admin's file appears, already carrying the title
            // set by Update.
            set.List("pf-admin");
            Assert.Equal((1, "Best"), (set.Hits, set[1].Title));
            // The hit list keeps its stored order instead of being sorted.
            Assert.Equal(new[] { 3, 1, 2 }, set[1].HitList);
            Assert.Equal(3, set[1].HitsCount);
            // GetCount takes a comma-separated owner list and counts the files of every name in
            // it.
            Assert.Equal(2, set.GetCount("pf-admin,pf-guest"));
            set.Search("owner=pf-guest");
            Assert.Equal((1, other.Number), (set.Hits, set[1].Number));
            // DeletePointerFile takes a 1-based position in the current list, here the guest file
            // found by Search.
            set.DeletePointerFile(1);
            Assert.Equal(0, set.GetCount("pf-guest"));

            // Each event fires once, in call order; after Delete the file no longer exists, so
            // Update throws.
            file.Delete();
            Assert.Equal(new[] { "inserted", "updated", "deleted" }, events);
            Assert.Throws<PelnemexDataException>(() => file.Update());

            foreach (var (title, owner) in new[] { ("first", "pf-x"), ("other", "pf-y"), ("second", "pf-x") })
            {
                // A database name containing apostrophes checks that listing and counting still
                // find the files stored under it.
                new PelnemexPointerFile(connection, "O'Keeffe's pages") { Title = title, Owner = owner }.Insert();
            }

            var paged = new PelnemexPointerFileSet(connection, "O'Keeffe's pages") { Limit = 1 };
            paged.List("pf-x");
            // With Limit 1 the list still reports two hits for pf-x, and index 2 reaches the
            // second file, "second", in insertion order.
            Assert.Equal((2, "second", 2), (paged.Hits, paged[2].Title, paged.GetCount("pf-x")));
        }

        [Fact]
        public void ApiPointerFileCalls()
        {
            var api = new PelnemexApi(server.Connect());
            var xml = new XmlDocument();
            xml.LoadXml("<pelnemexXML><recordList><record><title>Api 1</title><owner>pf-api</owner><hit>5</hit></record></recordList></pelnemexXML>");
            // InsertPointerFile answers with the stored file, whose number node gives the new
            // number.
            var number = int.Parse(api.InsertPointerFile("objects", xml).SelectSingleNode("//number").InnerText);
            // With the number in the record, UpdatePointerFile changes that file instead of adding
            // one.
            xml.LoadXml($"<pelnemexXML><recordList><record><number>{number}</number><title>Api 2</title><owner>pf-api</owner></record></recordList></pelnemexXML>");
            api.UpdatePointerFile("objects", xml);
            Assert.Equal(new[] { "Api 2" }, Texts(api.GetPointerFile("objects", number), "//title"));
            xml.LoadXml($"<pelnemexXML><recordList><record><number>{number}</number><title>Api 3</title><owner>pf-api</owner></record><record><title>Api 4</title><owner>pf-api</owner></record></recordList></pelnemexXML>");
#pragma warning disable CS0618
            // WritePointerFile handles each record on its own: the one with a number updates that
            // file to "Api 3", and the one without is inserted as "Api 4". The call is marked
            // obsolete, so warning CS0618 is switched off around it.
            api.WritePointerFile("objects", xml);
#pragma warning restore CS0618
            Assert.Equal(new[] { "Api 4", "Api 3" }, Texts(api.ListPointerFiles("objects", "pf-api", 0, 1, "title", "descending"), "//title"));
            // The condition "api 3" matches "Api 3", so the search ignores case.
            Assert.Equal(new[] { "Api 3" }, Texts(api.SearchPointerFiles("objects", "owner=pf-api and title=api 3"), "//title"));
            api.DeletePointerFile("objects", number);
            // Reading a deleted file gives an error document naming its number rather than
            // throwing.
            Assert.Equal("No pointer file " + number, Message(api.GetPointerFile("objects", number)));
        }

        [Fact]
        public void ImagesAreDownloaded()
        {
            Directory.CreateDirectory(Path.Combine(server.ContentFolder, "images"));
            var bytes = new byte[] { 137, 80, 78, 71, 13, 10, 26, 10, 1, 2, 3 };
            File.WriteAllBytes(Path.Combine(server.ContentFolder, "images", "pot.png"), bytes);
            // found asks for a scaled png, yet the assertion below expects the exact stored bytes
            // back.
            var found = new ImageRequest(server.WebApi, "images", "pot.png", 100, 80, ScaleMode.Fit, "white", "png");
            var missing = new ImageRequest(server.WebApi, "images", "lost.png");
            // ConcurrentBag lets the callbacks add entries from whatever thread runs them; the
            // check sorts the entries so it does not depend on their order.
            var seen = new ConcurrentBag<string>();
            var downloader = new ImageDownloader { BeforeDownload = r => seen.Add("before " + r.Id), AfterDownload = r => seen.Add("after " + r.Id) };
            // No final callback is passed; the assertions right after the call expect every
            // request to be finished by then.
            downloader.GetImage(new IImageRequest[] { found, missing }, null);
            // A missing file leaves its request completed but not succeeded, without an exception.
            Assert.Equal((true, false, true), (found.Succeeded, missing.Succeeded, missing.IsCompleted));
            Assert.Equal(bytes, found.ImageStreamBytes);
            Assert.Equal(new[] { "after lost.png", "after pot.png", "before lost.png", "before pot.png" }, seen.OrderBy(s => s));

            byte[] result = null;
            var later = new ImageRequest(server.WebApi, "images", "pot.png");
            var complete = later.WhenCompleteDo;
            // The default WhenCompleteDo is kept and called after capturing Result, so the
            // request's own completion work still runs.
            later.WhenCompleteDo = (client, completed) => { result = completed.Result; complete(client, completed); };
            var lost = new ImageRequest(server.WebApi, "images", "gone.png");
            var unreachable = new ImageRequest("http://127.0.0.1:1/wwwopac.ashx", "images", "pot.png");
            Exception error = null;
            // This request targets a local port with no server on it; its handler only records
            // Error and replaces the default one.
            unreachable.WhenCompleteDo = (client, completed) => error = completed.Error;
            var finished = new ManualResetEventSlim();
            var completedFirst = false;
            // The final callback checks that the other two requests finished and the failure was
            // seen before it ran, then releases the wait.
            new AsyncImageDownloader().GetImage(new IImageRequest[] { later, lost, unreachable }, () => { completedFirst = later.IsCompleted && lost.IsCompleted && error != null; finished.Set(); });
            Assert.True(finished.Wait(10000) && completedFirst);
            Assert.Equal((true, false), (later.Succeeded, lost.Succeeded));
            Assert.Equal(bytes, result);
        }
    }
}
