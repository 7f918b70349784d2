/*
 * Covers code that needs no server: in-memory editing of PelnemexRecord fields and repeats, and
 * the list view returned by RepeatedField. It also covers XSL transforms of a PelnemexRecordSet
 * built from XML, HtmlEncoder, the ISO date and time extensions, and the combined Basic
 * credentials. Occurrence numbers in these calls are 1-based, and missing occurrences read as
 * empty strings.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Xsl;
using Pelnemex.Data;
using Pelnemex.Data.Exceptions;
using Pelnemex.Encode;
using Xunit;

namespace Pelnemex.Data.Tests
{
    public class OfflineTests
    {
        [Fact]
        public void RecordFieldsAreEditedInMemory()
        {
            var record = new PelnemexRecord("objects");
            record["title"] = "Night";
            record["title", 2] = "Day";
            // An index without an occurrence means occurrence 1; a language code stores a separate
            // value for that occurrence.
            record["title", 1, "en"] = "Night (en)";
            Assert.Equal("Day", record["title", 2]);
            Assert.Equal("Night (en)", record["title", 1, "en"]);
            // Reading past the last occurrence gives an empty string, not an exception.
            Assert.Equal(string.Empty, record["title", 3]);
            Assert.Equal(2, record.RepCount("title"));
            // RepCount with a language counts only the values in that language.
            Assert.Equal(1, record.RepCount("title", "en"));
            Assert.True(record.IsModified);

            record.RepIns("title", 1, "Dawn");
            record.RepIns("title", 5, "Dusk");
            // RepIns shifts later values up; GetRepeats lists the language value among the plain
            // ones and keeps an empty entry before Dusk.
            Assert.Equal(new[] { "Dawn", "Night", "Day", "Night (en)", "", "Dusk" }, record.GetRepeats("title"));
            record.RepIns("title", 1, "en", "Dawn (en)");
            record.RepIns("title", 3, "nl", "Nacht");
            Assert.Equal("Dawn (en)", record["title", 1, "en"]);
            // Inserting in a language shifts only that language's values, so "Night (en)" moves to
            // occurrence 2.
            Assert.Equal("Night (en)", record["title", 2, "en"]);
            // An "nl" value inserted at 3 leaves occurrence 1 in that language empty.
            Assert.Equal(("", "Nacht"), (record["title", 1, "nl"], record["title", 3, "nl"]));
            record["date", 2] = "1642";
            // Setting occurrence 2 of an unused field pads occurrence 1 with an empty string.
            Assert.Equal(new[] { "", "1642" }, record.GetRepeats("date"));

            Assert.Equal(3, record.RepFind("title", "day", true));
            // RepFind returns the 1-based occurrence, ignores case only when asked, and gives 0
            // when nothing matches.
            Assert.Equal(0, record.RepFind("title", "day"));

            Assert.Throws<FieldNameNullOrEmptyException>(() => record["", 1]);
            // Occurrence 0 is refused both when writing and when inserting.
            Assert.Throws<InvalidOccurrenceException>(() => record["title", 0] = "x");
            Assert.Throws<InvalidOccurrenceException>(() => record.RepIns("title", 0, "x"));
        }

        [Fact]
        public void RepeatedFieldActsAsAList()
        {
            var record = new PelnemexRecord("objects");
            var creators = record.RepeatedField("creator");
            creators.Add("Rembrandt");
            creators.Add("Vermeer");
            // Insert uses 1-based positions, so position 1 puts the new value first.
            creators.Insert(1, "Hals");
            Assert.Equal(new[] { "Hals", "Rembrandt", "Vermeer" }, creators.ToArray());
            Assert.Equal(3, creators.Count);
            // Nested enumerations of the same list run independently: 3 values times 2 others
            // gives 6 pairs.
            Assert.Equal(6, creators.SelectMany(outer => creators.Where(inner => inner != outer)).Count());
            Assert.Equal(2, creators.IndexOf("Rembrandt"));
            // IndexOf is 1-based, and the true flag ignores case.
            Assert.Equal(3, creators.IndexOf("vermeer", true));
            var before = creators.Contains("Hals");
            Assert.True(creators.Remove("Hals"));
            Assert.Equal((true, false), (before, creators.Contains("Hals")));
            Assert.False(creators.Remove("Hals"));
            // Remove blanks the matching occurrence instead of shifting the rest, so three entries
            // remain, the first of them empty.
            Assert.Equal(new[] { "", "Rembrandt", "Vermeer" }, creators.ToList());
        }

        [Fact]
        public void RecordSetIsTransformedWithXsl()
        {
            var xml = new XmlDocument();
            xml.LoadXml("<pelnemexXML><recordList><record priref=\"1\"><title>A &amp; B</title></record><record priref=\"2\"><title>C</title></record></recordList><diagnostic><hits>2</hits></diagnostic></pelnemexXML>");
            var recordSet = new PelnemexRecordSet(xml);
            var xsl = new XslCompiledTransform();
            xsl.Load(XmlReader.Create(new StringReader(
                "<xsl:stylesheet version=\"1.0\" xmlns:xsl=\"http://www.w3.org/1999/XSL/Transform\"><xsl:output method=\"text\"/>" +
                "<xsl:template match=\"/\"><xsl:for-each select=\"//record\"><xsl:value-of select=\"@priref\"/>:<xsl:value-of select=\"title\"/>;</xsl:for-each></xsl:template></xsl:stylesheet>")));
            // The text output gives each priref and title, with the &amp; entity turned back into
            // &.
            Assert.Equal("1:A & B;2:C;", recordSet.Transform(xsl));
        }

        [Fact]
        public void HtmlEncoderEncodesTheFiveEntities()
        {
            // The five XML special characters become named entities, while é passes through
            // unchanged.
            Assert.Equal("&lt;a href=&quot;x&quot;&gt;Tom &amp; Jerry&apos;s&lt;/a&gt; é", HtmlEncoder.Encode("<a href=\"x\">Tom & Jerry's</a> é"));
        }

        [Fact]
        public void DatesAndTimesAreWrittenInIsoForm()
        {
            var moment = new DateTime(2026, 3, 7, 14, 5, 9);
            Assert.Equal("2026-03-07", moment.IsoDate());
            Assert.Equal("14:05:09", PelnemexExtensions.IsoTime(moment));
            var culture = CultureInfo.CurrentCulture;
            try
            {
                // Thai culture uses the Buddhist calendar by default and Finnish culture separates
                // time parts with periods, so the unchanged results show both methods ignore the
                // current culture.
                CultureInfo.CurrentCulture = new CultureInfo("th-TH");
                Assert.Equal("2026-03-07", moment.IsoDate());
                CultureInfo.CurrentCulture = new CultureInfo("fi-FI");
                Assert.Equal("14:05:09", PelnemexExtensions.IsoTime(moment));
            }
            finally
            {
                // Restoring the culture keeps the change from leaking into other tests on the same
                // thread.
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void CombinedUsernamePasswordCarriesTheDomain()
        {
            var settings = new BasicAuthenticationWebApiSettings { Username = "admin", Password = "secret" };
            Assert.Equal("admin:secret", settings.GetCombinedUsernamePassword());
            settings.Domain = "museum";
            // Username and password are joined with a colon; once Domain is set, it is put in
            // front with a backslash.
            Assert.Equal("museum\\admin:secret", settings.GetCombinedUsernamePassword());
        }
    }
}
