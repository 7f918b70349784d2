/*
 * Checks sign-in and session behaviour, and the full life of a single PelnemexRecord, against the
 * shared server. Status moves from Disconnected to Connected only after a successful Login, and
 * both EndSession and Logout drop the last search kept for the session. The record tests insert,
 * update, write, reload, search and delete through both endpoint forms. Events confirm the order
 * in which the changes happened.
 */
using System;
using System.Collections.Generic;
using Pelnemex.Data.Api;
using Pelnemex.Data.Exceptions;
using Xunit;
using static Pelnemex.Data.Tests.ServerFixture;

namespace Pelnemex.Data.Tests
{
    [Collection("server")]
    public class SessionAndRecordTests
    {
        private readonly ServerFixture server;

        public SessionAndRecordTests(ServerFixture server)
        {
            this.server = server;
        }

        [Fact]
        public void SessionsAndSignIn()
        {
            var connection = server.Connect();
            var api = new PelnemexApi(connection);
            // A fresh connection reports Disconnected even though it was built with credentials.
            Assert.Equal(PelnemexConnectionStatus.Disconnected, connection.ConnectionStatus);
            Assert.Equal("Invalid username or password", Message(connection.Login("admin", "wrong", null)));
            // A failed sign-in comes back as an error message in the answer, and Login with only a
            // username fails as well.
            Assert.Equal("Invalid username or password", Message(api.Login("admin")));
            var unreachable = new PelnemexConnection("http://127.0.0.1:1/wwwopac.ashx", null, false);
            // When the server cannot be reached, Login throws instead of answering.
            Assert.Throws<PelnemexDataException>(() => unreachable.Login("admin", "secret", null));
            Assert.Equal((PelnemexConnectionStatus.Disconnected, PelnemexConnectionStatus.Disconnected), (api.ConnectionStatus, unreachable.ConnectionStatus));
            Assert.Equal(string.Empty, Message(connection.Login("admin", "secret", null)));
            Assert.Equal(PelnemexConnectionStatus.Connected, api.ConnectionStatus);
            // The domain form behaves the same way: the wrong password fails and the right one
            // succeeds.
            Assert.Equal("Invalid username or password", Message(connection.Login("admin", "wrong", "museum")));
            Assert.Equal(string.Empty, Message(api.Login("admin", "secret", "museum")));
            Assert.Equal("Invalid username or password", Message(api.Login("admin")));
            Assert.Equal(string.Empty, Message(api.ValidateAccess("admin", "secret")));
            Assert.NotEqual(string.Empty, Message(api.ValidateAccess("admin", "wrong")));

            // The session remembers its last search until it ends.
            Insert(connection, "sessions", ("title", "kept"));
            api.Search("sessions", "all");
            Assert.Equal(string.Empty, Message(api.SelectAll("sessions")));
            api.EndSession();
            // EndSession forgets the last search, so SelectAll has nothing to select from.
            Assert.Equal("No search to select from", Message(api.SelectAll("sessions")));
            api.Search("sessions", "all");
            api.Logout();
            // Logout also forgets the search and leaves the connection Disconnected.
            Assert.Equal(PelnemexConnectionStatus.Disconnected, api.ConnectionStatus);
            Assert.Equal("No search to select from", Message(api.SelectAll("sessions")));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void RecordLifeOnBothForms(bool cgi)
        {
            var connection = server.Connect(cgi ? server.Cgi : server.WebApi);
            // Each run uses its own database, so records from the other endpoint form do not
            // affect its counts.
            var database = cgi ? "life-cgi" : "life";
            var events = new List<string>();
            var record = new PelnemexRecord(connection, database);
            record.Inserted += (s, e) => events.Add("inserted");
            record.Updated += (s, e) => events.Add("updated");
            record.Written += (s, e) => events.Add("written");
            record.Deleted += (s, e) => events.Add("deleted");
            record["title"] = "Café Terrace at Night";
            record["note"] = "draft";
            record.Insert();
            var priref = record.Priref;
            Assert.True(priref > 0);

            record["title"] = "Café Terrace";
            // Assigning null clears the field, and the copy read back afterwards shows it empty.
            record["note"] = null;
            record.Update();
            var copy = new PelnemexRecord(connection, database);
            copy.Search("title=Café Terrace");
            Assert.Equal(priref, copy.Priref);
            Assert.Equal(string.Empty, copy["note"]);

            record["creator"] = "Van Gogh";
            record.Write();
            // Write stores the change, and Reload makes the copy read it back from the server.
            copy.Reload();
            Assert.Equal("Van Gogh", copy["creator"]);

            var empty = new PelnemexRecord(connection, database);
            // WriteEmpty stores a record without fields and still gets a new, larger priref.
            empty.WriteEmpty();
            Assert.True(empty.Priref > priref);

            record.Delete();
            Assert.Equal(new[] { "inserted", "updated", "written", "deleted" }, events);
            Assert.Equal(0, new PelnemexRecordSet(connection, database).GetCount("priref=" + priref));
            // A second Delete throws because the record is already gone.
            Assert.Throws<PelnemexDataException>(() => record.Delete());
        }

        [Fact]
        public void UpdatingAnUnknownPrirefThrows()
        {
            var connection = server.Connect();
            var record = new PelnemexRecord(connection, "life");
            record["title"] = "ghost";
            // An invalid priref makes Update fail, and the message names it.
            record.Priref = 9999;
            var error = Assert.Throws<PelnemexDataException>(() => record.Update());
            Assert.Contains("9999", error.Message);
        }

        [Fact]
        public void ReadingOneRecord()
        {
            var connection = server.Connect();
            var priref = Insert(connection, "reading", ("title", "Girl with a Pearl Earring"), ("creator", "Vermeer"), ("date", "1665"));
            var record = new PelnemexRecord(connection, "reading");
            record.Search(priref);
            Assert.Equal("Vermeer", record["creator"]);

            // The field list limits what is loaded, so creator reads empty even though it is
            // stored.
            record.Search("creator=vermeer", new List<string> { "title" });
            Assert.Equal("Girl with a Pearl Earring", record["title"]);
            Assert.Equal(string.Empty, record["creator"]);

            // Query finds the record from words given in a different order than in the title.
            record.Query("pearl girl");
            Assert.Equal(priref, record.Priref);

            var other = new PelnemexRecord(connection, "reading");
            other.Search(priref);
            other["date"] = "1666";
            other.Update();
            // Reload picks up the date changed through the other record object.
            record.Reload();
            Assert.Equal("1666", record["date"]);

            // An empty search statement and a null query throw different exception types.
            Assert.Throws<SearchStatementIsNullOrEmptyException>(() => record.Search(string.Empty));
            Assert.Throws<ArgumentNullException>(() => record.Query(null));
        }
    }
}
