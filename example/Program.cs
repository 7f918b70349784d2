// A short example of Pelnemex.Data: it logs in, inserts two records, searches them, prints them and logs out.
// Usage: dotnet run --project example -- BASEURL USER PASSWORD
using System;
using Pelnemex.Data;

namespace Pelnemex.Example
{
    /// <summary>
    /// The single connection is shared by every record and record set, so the login check must
    /// succeed before any insert or search, and logout runs last. Exit codes distinguish bad usage
    /// (2), failed login (1) and success (0).
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Fewer than three arguments stops before any connection is built; extra arguments are
            // ignored.
            if (args.Length < 3)
            {
                Console.Error.WriteLine("Usage: Pelnemex.Example BASEURL USER PASSWORD");
                return 2;
            }

            var connection = new PelnemexConnection(args[0], args[1], args[2]);
            // Failure is detected by an error/message element anywhere in the returned XML, not by
            // an exception.
            var error = connection.Login(args[1], args[2], null).SelectSingleNode("//error/message");
            if (error != null)
            {
                Console.Error.WriteLine("Login failed: " + error.InnerText);
                return 1;
            }

            foreach (var (title, creator) in new[] { ("The Night Watch", "Rembrandt"), ("The Milkmaid", "Vermeer") })
            {
                // A new record object per pair, so each Insert adds a separate record whose Priref
                // is read afterwards.
                var record = new PelnemexRecord(connection, "example");
                record["title"] = title;
                record["creator"] = creator;
                record.Insert();
                Console.WriteLine("Inserted priref " + record.Priref + ": " + title);
            }

            var records = new PelnemexRecordSet(connection, "example") { Sort = "title" };
            records.Search("creator=Rembrandt,Vermeer");
            Console.WriteLine(records.Hits + " records found:");
            foreach (var record in records)
            {
                Console.WriteLine("  " + record.Priref + "  " + record["title"] + " (" + record["creator"] + ")");
            }

            connection.Logout();
            return 0;
        }
    }
}
