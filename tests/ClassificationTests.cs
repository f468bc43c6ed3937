/*
 * Runs ODREDEClassification's reclassify and declassify passes in this process against copied
 * example site files, then checks item fields through Sites and the success and failure reports
 * written beside the library. Each test gets its own Sites copy and its own profile. The
 * constructor clears report folders left by earlier tests, and Dispose removes the site copy.
 * Declassify tests reclassify first, because declassify works on the tags that pass wrote.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;
using XMLManager;

namespace OneDriveClassifier.Tests
{
    /// <summary>
    /// Reclassify and declassify run in this process on the example's site, batches and profile.
    /// The database is not reached here (see DatabaseTests).
    /// </summary>
    public class ClassificationTests : IDisposable
    {
        private const string Alice = "https://contoso.example/personal/alice";
        /// <summary>
        /// Expected LSTag1 after reclassify. It is the pattern set XML in stored form, with each
        /// &lt; written as * and each &gt; as ; (the TagForms test in TaggingTests shows this
        /// mapping). It lists SSN, CreditCard and Email, each with its rl, c, cn and mv values.
        /// </summary>
        private const string PayrollTag = "*ps;*p;*n;SSN*/n;*rl;3*/rl;*c;2*/c;*cn;High*/cn;*mv;5*/mv;*/p;*p;*n;CreditCard*/n;*rl;4*/rl;*c;1*/c;*cn;High*/cn;*mv;10*/mv;*/p;*p;*n;Email*/n;*rl;1*/rl;*c;1*/c;*cn;Medium*/cn;*mv;1*/mv;*/p;*/ps;";
        /// <summary>
        /// Folder of the library assembly. Reports and logs land beneath it, so it is shared by
        /// every test in the process.
        /// </summary>
        private static readonly string Library = Path.GetDirectoryName(typeof(ODREDEClassification).Assembly.Location);
        /// <summary>
        /// xUnit builds a new class instance per test, so each test edits its own copy of the
        /// example sites.
        /// </summary>
        private readonly Sites sites = new Sites(withExample: true);
        /// <summary>
        /// Read fresh per test, so the mask and selection changes made by some tests do not reach
        /// others.
        /// </summary>
        private readonly Profile profile = Sites.Example<Profile>("profile.xml");

        public ClassificationTests()
        {
            // Leftover reports from an earlier test would break the Assert.Single checks in
            // Records, so both folders are removed first.
            foreach (string folder in new[] { "OneDriveSuccessData", "OneDriveFailedData" })
                if (Directory.Exists(Path.Combine(Library, folder))) Directory.Delete(Path.Combine(Library, folder), true);
        }

        public void Dispose() { sites.Dispose(); }

        private static List<XElement> Records(string folder)
        {
            // HR.tmp holds a run of pfs elements with no single root. Wrapping the text in <r>
            // makes it parse as one document.
            return XDocument.Parse("<r>" + File.ReadAllText(Path.Combine(Library, folder, "HR.tmp")) + "</r>").Root.Elements("pfs").ToList();
        }

        private void Reclassify(List<ODDeclassification> batch, params Profile[] profiles)
        {
            // ClassifySelectedOD takes the profiles as a Lazy list, so the list is built only if
            // the call reads it.
            new ODREDEClassification().ClassifySelectedOD(batch, new Lazy<List<Profile>>(() => profiles.ToList()));
        }

        private void Declassify(List<ODDeclassification> batch, params Profile[] profiles)
        {
            new ODREDEClassification().DeClassifyOD(batch, new Lazy<List<Profile>>(() => profiles.ToList()));
        }

        [Fact]
        public void Reclassify_TagsEachItemWithTheFoundPatternsAndReportsIt()
        {
            Reclassify(Sites.Example<List<ODDeclassification>>("reclassify.xml"), profile);

            Assert.Equal(PayrollTag, sites.Value(Alice, 1, "LSTag1"));
            Assert.Equal("*424242;", sites.Value(Alice, 1, "LSTag2"));
            // LSTag3 holds the ticks of the item's Modified time, wrapped in * and ;.
            Assert.Equal("*" + new DateTime(2026, 11, 2, 9, 15, 0).Ticks + ";", sites.Value(Alice, 1, "LSTag3"));
            Assert.Equal("*crm;*cps;*t;PII*/t;*t;PCI*/t;*/cps;*rlt;11*/rlt;*mvt;21*/mvt;*count;4*/count;*/crm;", sites.Value(Alice, 1, "LSTag4"));
            // Modified is unchanged by tagging.
            Assert.Equal("2026-11-02T09:15:00", sites.Value(Alice, 1, "Modified"));
            // notes.txt holds nothing, photo.png is an image with OCR off, report.pdf is outside the
            // include mask, and old-name.txt was renamed away.
            foreach (int id in new[] { 2, 3, 4, 5 })
                Assert.Null(sites.Value(Alice, id, "LSTag1"));

            // Only payroll.txt yields a success record. Its lmdt is the modified time with a space
            // separator.
            XElement record = Assert.Single(Records("OneDriveSuccessData"));
            Assert.Equal(Alice + "/Documents/payroll.txt", record.Element("ap").Value);
            Assert.Equal("2026-11-02 09:15:00", record.Element("lmdt").Value);
            Assert.Equal(new[] { "SSN:2:PII", "CreditCard:1:PCI", "Email:1:PII" },
                record.Element("ps").Elements("p").Select(p => p.Element("n").Value + ":" + p.Element("c").Value + ":" + p.Element("t").Value));
        }

        [Fact]
        public void Reclassify_ExcludeMaskSkipsItsTypesAndOcrLetsImagesThrough()
        {
            // Excluding pdf and turning OCR on reverses both skips. Item 3 (the image) gains a
            // tag, while item 4 stays untagged because its type is now excluded.
            profile.FileMask.Mode = "Exclude Selected";
            profile.FileMask.Masks.FileTypes = new List<string> { "pdf" };
            profile.FileMask.OCREnabled = 1;
            Reclassify(Sites.Example<List<ODDeclassification>>("reclassify.xml"), profile);

            Assert.NotNull(sites.Value(Alice, 3, "LSTag1"));
            Assert.Null(sites.Value(Alice, 4, "LSTag1"));
        }

        [Fact]
        public void Reclassify_FindsAnItemByNameWhenItsIdIsGone()
        {
            var batch = Sites.Example<List<ODDeclassification>>("declassify.xml");
            // No item has id 99, so the lookup has to fall back to the item's name.
            batch[0].ListItemId = 99;
            Reclassify(batch, profile);

            Assert.Equal(PayrollTag, sites.Value(Alice, 1, "LSTag1"));
        }

        [Fact]
        public void Reclassify_RecordsAnUnreadableFileAsFailed()
        {
            XDocument site = sites.Load(Alice);
            // Removing the first item's Content makes reading the file fail. The edited document
            // is saved over the copy so the classifier sees it.
            site.Descendants("Item").First().Element("Content").Remove();
            site.Save(Path.Combine(sites.Root, "contoso.example", "personal", "alice", "site.xml"));
            Reclassify(Sites.Example<List<ODDeclassification>>("declassify.xml"), profile);

            XElement failed = Assert.Single(Records("OneDriveFailedData"));
            Assert.Equal("payroll.txt", failed.Element("lin").Value);
            // The failure message carries the 404 from the failed read.
            Assert.Contains("404", failed.Element("em").Value);
            Assert.Null(sites.Value(Alice, 1, "LSTag1"));
        }

        [Fact]
        public void Reclassify_TracesABatchWithANonNumericProfileIdInItsOwnLog()
        {
            string logs = Path.Combine(Library, "Logs", "ODLog");
            // WriteErrorLog writes only into a folder that already exists (see ModelTests), so the
            // log folder is made first.
            Directory.CreateDirectory(logs);
            var batch = Sites.Example<List<ODDeclassification>>("declassify.xml");
            // A non-numeric ProfileId makes number parsing fail. The error goes to the trace log
            // and the item stays untagged.
            batch[0].ProfileId = "seven";
            Reclassify(batch, profile);

            Assert.Contains("Error Input string was not in a correct format.", File.ReadAllText(Path.Combine(logs, "ODReclassification.txt")));
            Assert.Null(sites.Value(Alice, 1, "LSTag1"));
        }

        [Fact]
        public void Declassify_RemovesTheBatchTypeAndKeepsTheOthersWithTheirOwnValues()
        {
            Reclassify(Sites.Example<List<ODDeclassification>>("reclassify.xml"), profile);
            Declassify(Sites.Example<List<ODDeclassification>>("declassify.xml"), profile);

            Assert.Equal("*ps;*p;*n;CreditCard*/n;*rl;4*/rl;*c;1*/c;*cn;High*/cn;*mv;10*/mv;*/p;*p;*n;Email*/n;*rl;1*/rl;*c;1*/c;*cn;Medium*/cn;*mv;1*/mv;*/p;*/ps;", sites.Value(Alice, 1, "LSTag1"));
            // The totals weight each pattern by its count. Before declassify, risk is 3×2+4×1+1×1
            // = 11 and monetary is 5×2+10+1 = 21 over a count of 4. Removing SSN leaves 5, 11 and
            // 2.
            Assert.Equal("*crm;*cps;*t;PII*/t;*t;PCI*/t;*/cps;*rlt;5*/rlt;*mvt;11*/mvt;*count;2*/count;*/crm;", sites.Value(Alice, 1, "LSTag4"));
            // Declassify writes a stamp one tick after the modified time, so it differs from the
            // stamp reclassify wrote.
            Assert.Equal("*" + (new DateTime(2026, 11, 2, 9, 15, 0).Ticks + 1) + ";", sites.Value(Alice, 1, "LSTag3"));

            // Reading the item's tag builds no new serializer assembly per item.
            int assemblies = AppDomain.CurrentDomain.GetAssemblies().Length;
            // The second run reuses whatever serializer the first one loaded.
            Declassify(Sites.Example<List<ODDeclassification>>("declassify.xml"), profile);
            Assert.Equal(assemblies, AppDomain.CurrentDomain.GetAssemblies().Length);
        }

        [Fact]
        public void Declassify_UsesAnotherProfileThatSelectsTheSiteAndPutsBackModifiedAndEditor()
        {
            Reclassify(Sites.Example<List<ODDeclassification>>("reclassify.xml"), profile);
            Profile other = Sites.Example<Profile>("profile.xml");
            // The other profile has a different id and component. The first profile no longer
            // selects the site collection, so declassify has to pick a profile by its site
            // selection.
            other.ProfileID = 9;
            other.Dataset.Component = "SharePoint Server";
            profile.Dataset.Sharefolders[0].SiteCollectionSelected = 0;
            Declassify(Sites.Example<List<ODDeclassification>>("declassify.xml"), profile, other);

            Assert.DoesNotContain("SSN", sites.Value(Alice, 1, "LSTag1"));
            Assert.Equal("2026-11-02T09:15:00", sites.Value(Alice, 1, "Modified"));
            Assert.Equal("Alice", sites.Value(Alice, 1, "Editor"));
        }
    }
}
