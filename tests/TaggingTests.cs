/*
 * Exercises Tagging against one site written by the constructor. Its root web holds a Docs list,
 * whose item 1 has a SysazoSPDDC value but no tag columns, and a Tagged list, whose item 2 has all
 * four LSTag columns filled. Tests load items through a ClientContext for that site, call a
 * Tagging method, then read the site file back through Sites. A shared ModifyDetails and profile
 * checksum let expected tag, time and editor values be written out.
 */
using Microsoft.SharePoint.Client;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;
using XMLManager;

namespace OneDriveClassifier.Tests
{
    public class TaggingTests : IDisposable
    {
        private const string Team = "https://tenant.example/sites/team";
        /// <summary>
        /// Fixed so the column test can pass the root web's id.
        /// </summary>
        private static readonly Guid RootWebId = new Guid("0b9a4a3c-5d1e-4f6a-8b7c-9d0e1f2a3b4c");
        private readonly Sites sites = new Sites();
        private readonly Tagging tagging = new Tagging();
        private readonly ClientContext context = new ClientContext(Team);
        /// <summary>
        /// The modified time and editor that on-premises tagging writes back.
        /// </summary>
        private readonly ModifyDetails details = new ModifyDetails { ByTime = new DateTime(2024, 1, 2, 3, 4, 5), ByName = new FieldUserValue { LookupValue = "Dave" } };

        public TaggingTests()
        {
            // {0} is the list folder, {1} the extra Value elements and {2} the item id. Every item
            // starts with the same Modified and Editor.
            const string item = "<Item Id='{2}' FileRef='/sites/team/{0}/a.txt'><Value Name='Modified'>2025-05-05T05:05:05</Value><Value Name='Editor'>Carol</Value>{1}<Content>a</Content></Item>";
            sites.Add(Team, "<Web Id='" + RootWebId + "' ServerRelativeUrl='/sites/team'>"
                + "<List Title='Docs'><Field Name='Title' /><Field Name='SysazoSPDDC' />" + string.Format(item, "Docs", "<Value Name='SysazoSPDDC'>*ps;*/ps;</Value>", 1) + "</List>"
                + "<List Title='Tagged'><Field Name='LSTag1' /><Field Name='LSTag2' /><Field Name='LSTag3' /><Field Name='LSTag4' />"
                + string.Format(item, "Tagged", "<Value Name='LSTag1'>t1</Value><Value Name='LSTag2'>t2</Value><Value Name='LSTag3'>t3</Value><Value Name='LSTag4'>t4</Value>", 2) + "</List></Web>");
        }

        public void Dispose() { sites.Dispose(); }

        /// <summary>Docs holds item 1, Tagged item 2.</summary>
        private ListItem LoadItem(string listTitle, out List list)
        {
            list = context.Web.Lists.GetByTitle(listTitle);
            ListItem item = list.GetItemById(listTitle == "Docs" ? 1 : 2);
            // List and item are queued together and fetched by one ExecuteQuery, so their fields
            // are filled when returned.
            context.Load(list);
            context.Load(item);
            context.ExecuteQuery();
            return item;
        }

        private bool Tag(bool online, string listTitle, string tag)
        {
            ListItem item = LoadItem(listTitle, out List list);
            // The checksum 77 should reach LSTag2 and the compliance string <crm>x</crm> should
            // reach LSTag4.
            return tagging.TagObject(online, new Profile { ProfileChecksum = 77 }, context, list, item, "a.txt", "", context.Web, Team, tag, "", details, true, "<crm>x</crm>");
        }

        [Fact]
        public void TagObject_OnlineWritesTheFourTagsAndKeepsModifiedAndEditor()
        {
            Assert.True(Tag(true, "Tagged", "<ps><p>x</p></ps>"));

            // Online, the four tags are written in *…; form (tag, checksum, ByTime ticks,
            // compliance) and the item keeps its own Modified and Editor.
            Assert.Equal(new[] { "*ps;*p;x*/p;*/ps;", "*77;", "*" + details.ByTime.Ticks + ";", "*crm;x*/crm;", "2025-05-05T05:05:05", "Carol" },
                new[] { "LSTag1", "LSTag2", "LSTag3", "LSTag4", "Modified", "Editor" }.Select(name => sites.Value(Team, 2, name)));
        }

        [Fact]
        public void TagObject_OnPremisesPutsBackTheGivenModifiedAndEditor()
        {
            // On premises, ByTime and ByName from the details replace the item's Modified and
            // Editor.
            Assert.True(Tag(false, "Tagged", "<ps><p>x</p></ps>"));

            Assert.Equal("*ps;*p;x*/p;*/ps;", sites.Value(Team, 2, "LSTag1"));
            Assert.Equal("2024-01-02T03:04:05", sites.Value(Team, 2, "Modified"));
            Assert.Equal("Dave", sites.Value(Team, 2, "Editor"));
        }

        [Fact]
        public void TagObject_FailsWithoutATagOrWhenTheLibraryLacksTheColumns()
        {
            string log = Path.Combine(Path.GetDirectoryName(typeof(Tagging).Assembly.Location), "Logs", "SPLogs_.txt");
            // Deleted first so only this test's messages are checked.
            System.IO.File.Delete(log);

            // An empty tag returns false and leaves the existing t1 in place.
            Assert.False(Tag(true, "Tagged", ""));
            Assert.Equal("t1", sites.Value(Team, 2, "LSTag1"));
            // Docs lacks LSTag1, so the write fails and is logged with the file name.
            Assert.False(Tag(true, "Docs", "<ps><p>x</p></ps>"));
            Assert.Contains("Error in SetTaxonomy Field on List : a.txt. Error: Column 'LSTag1' does not exist", System.IO.File.ReadAllText(log));
        }

        [Fact]
        public void ColumnMethods_CreateTheTagsOnTheWebAndThenAddThemToALibrary()
        {
            string error = string.Empty;
            List docs = context.Web.Lists.GetByTitle("Docs");

            // Adding to the list fails while the columns are missing from the web. Once
            // CheckAndCreate has made them on the root web, the add succeeds.
            Assert.False(tagging.CheckAndAddIfSysazoColumnsNotExistInList(context, context.Web, docs, ref error, RootWebId));
            Assert.StartsWith("Failed to Add column LSTag1 Exception: Invalid field name.", error);
            Assert.True(tagging.CheckAndCreateIfSysazoColumnNotExistinWeb(context, context.Site.RootWeb, ref error));
            Assert.True(tagging.CheckAndAddIfSysazoColumnsNotExistInList(context, context.Web, docs, ref error, RootWebId));

            var web = sites.Load(Team).Root.Element("Web");
            string[] tags = { "LSTag1", "LSTag2", "LSTag3", "LSTag4" };
            Assert.Equal(tags, web.Elements("Field").Select(f => (string)f.Attribute("Name")));
            // Skip(2) passes over Title and SysazoSPDDC, which Docs already had.
            Assert.Equal(tags, web.Elements("List").First().Elements("Field").Select(f => (string)f.Attribute("Name")).Skip(2));
        }

        [Fact]
        public void GetTaxonomyField_ReadsTheClassificationColumnAndRemoveTaxonomyTagClearsTheFirstTwoTags()
        {
            ListItem item = LoadItem("Docs", out List docs);
            // The SysazoSPDDC value comes back in its stored form.
            Assert.Equal("*ps;*/ps;", tagging.GetTaxonomyField(context, item, docs, "a.txt", ""));

            item = LoadItem("Tagged", out List tagged);
            tagging.RemoveTaxonomyTag(context, item, tagged, "a.txt", "", "", true);
            // Only LSTag1 and LSTag2 are emptied.
            Assert.Equal(new[] { "", "", "t3", "t4" }, new[] { "LSTag1", "LSTag2", "LSTag3", "LSTag4" }.Select(name => sites.Value(Team, 2, name)));
        }

        [Fact]
        public void ExecuteQueryWithIncrementalRetry_AnswersSuccessOrWhyItFailed()
        {
            Assert.Equal("Success", tagging.ExecuteQueryWithIncrementalRetry(context, 1, 1, "test"));
            // Retry count and delay must both be above zero. Any failure is reported after
            // "Failed: ".
            Assert.Equal("Failed: Provide a retry count greater than zero.", tagging.ExecuteQueryWithIncrementalRetry(context, 0, 1, "test"));
            Assert.Equal("Failed: Provide a delay greater than zero.", tagging.ExecuteQueryWithIncrementalRetry(context, 1, 0, "test"));
            Assert.StartsWith("Failed: Outer Exception, Cannot contact site at the specified URL https://nowhere.example/",
                tagging.ExecuteQueryWithIncrementalRetry(new ClientContext("https://nowhere.example/"), 1, 1, "test"));
        }

        [Fact]
        public void TestTagging_ReturnsTheFirstTagOfItsDevelopmentItem()
        {
            // With no development site present the result is empty. Once a site with a tagged item
            // 2 in that folder exists, its LSTag1 is returned.
            Assert.Equal("", tagging.testTagging());
            sites.Add("http://sp-server.example:1856/", "<Web Id='" + Guid.NewGuid() + "' ServerRelativeUrl='/'><List Title='MyDoc1'><Field Name='LSTag1' />"
                + "<Item Id='1' FileRef='MyDoc1/other.pages' /><Item Id='2' FileRef='MyDoc1/regex data extensions (82) - Copy/data.pages'><Value Name='LSTag1'>*ps;*/ps;</Value></Item></List></Web>");

            Assert.Equal("*ps;*/ps;", tagging.testTagging());
        }

        [Fact]
        public void GetTagString_MergesSetsKeepingEachPatternsFirstValues()
        {
            string first = "<ps><p><n>SSN</n><rl>3</rl><c>2</c><cn>High</cn><mv>5</mv><t>PII</t></p></ps>";
            string second = "<ps><p><n>Email</n><rl>1</rl><c>4</c><cn>Low</cn><mv>1</mv><t>PII;HR</t></p><p><n>SSN</n><rl>9</rl><c>9</c><cn>Low</cn><mv>9</mv><t>X</t></p></ps>";
            var sets = new List<string> { first, second };

            // Patterns merge by name, and the first occurrence wins: SSN keeps rl 3 from the first
            // set over rl 9 from the second, and Email is appended. t elements are dropped unless
            // the second argument is true.
            Assert.Equal("<ps><p><n>SSN</n><rl>3</rl><c>2</c><cn>High</cn><mv>5</mv></p><p><n>Email</n><rl>1</rl><c>4</c><cn>Low</cn><mv>1</mv></p></ps>", tagging.GetTagString(sets));
            Assert.Equal("<ps><p><n>SSN</n><rl>3</rl><c>2</c><cn>High</cn><mv>5</mv><t>PII</t></p><p><n>Email</n><rl>1</rl><c>4</c><cn>Low</cn><mv>1</mv><t>PII;HR</t></p></ps>", tagging.GetTagString(sets, true));
            Assert.Equal(second, tagging.GetTagString(new List<string> { second }));
            Assert.Equal("", tagging.GetTagString(null));
            // Null gives an empty string, and one unparseable set makes the whole result empty.
            Assert.Equal("", tagging.GetTagString(new List<string> { "not xml", first }));
            // Merging builds no new serializer assembly per call.
            int assemblies = AppDomain.CurrentDomain.GetAssemblies().Length;
            tagging.GetTagString(sets);
            // Repeated calls reuse the serializer already loaded.
            Assert.Equal(assemblies, AppDomain.CurrentDomain.GetAssemblies().Length);
        }

        [Fact]
        public void TagForms_RoundTripAndGetTagsFromSPCutsOutTheValue()
        {
            Assert.Equal("*ps;*n;A*/n;*/ps;", tagging.GetSPTag("<ps><n>A</n></ps>"));
            Assert.Equal("<ps><n>A</n></ps>", tagging.GeDDTag("*ps;*n;A*/n;*/ps;"));
            // Returns the text after '*' up to ';', or to the end when there is no ';', so "x*12"
            // gives "12". A value without '*', or null, gives an empty string.
            Assert.Equal(new[] { "123", "12", "", "" }, new[] { "*123;", "x*12", "123", null }.Select(tagging.GetTagsFromSP));
            // Compliance strings are concatenated in order with no separator.
            Assert.Equal("<a/><b/>", tagging.GetComplianceTag(new List<string> { "<a/>", "<b/>" }));
        }
    }
}
