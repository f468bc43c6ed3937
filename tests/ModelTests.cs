/*
 * Unit checks that need no site or database. They cover which credential type CredentialHelper
 * returns, the short element names the result classes serialize to, how the permission classes
 * copy in Clone, and how WriteErrorLog treats its folder and old files. Serialize lets expected
 * XML be written out as exact strings.
 */
using Microsoft.SharePoint.Client;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml;
using System.Xml.Serialization;
using Xunit;

namespace OneDriveClassifier.Tests
{
    /// <summary>Credentials, the result formats as XML, the permission model's copies, and the trace log.</summary>
    public class ModelTests
    {
        private static string Serialize<T>(T value)
        {
            var namespaces = new XmlSerializerNamespaces();
            // An empty prefix and namespace pair stops XmlSerializer from adding its xsi and xsd
            // declarations to the root.
            namespaces.Add(string.Empty, string.Empty);
            using (var writer = new StringWriter())
            {
                // The XmlWriter is disposed before the StringWriter is read, so its buffered
                // output has been flushed.
                using (var xml = XmlWriter.Create(writer, new XmlWriterSettings { OmitXmlDeclaration = true }))
                    new XmlSerializer(typeof(T)).Serialize(xml, value, namespaces);
                return writer.ToString();
            }
        }

        [Fact]
        public void GetCredentials_GivesWindowsCredentialsForADomainUserAndOnlineCredentialsOtherwise()
        {
            var windows = Assert.IsType<NetworkCredential>(CredentialHelper.GetCredentials("CONTOSO\\bob", "pw"));
            Assert.Equal("CONTOSO\\bob", windows.UserName);
            Assert.Equal("pw", windows.Password);
            Assert.IsType<SharePointOnlineCredentials>(CredentialHelper.GetCredentials(new SPCredentials { UserName = "bob@contoso.example", Password = "pw" }));
            Assert.Throws<NullReferenceException>(() => CredentialHelper.GetCredentials("bob", null));
        }

        [Fact]
        public void ClassifierResults_AreWrittenWithTheirShortElementNames()
        {
            var pattern = new PatternDDC { Name = "SSN", RiskLevel = 3, Count = 2, Confidence = "High" };
            // A PatternDDC writes only n, rl, c and cn. The collection adds pr, fp and srvk and is
            // rooted at pfhjs.
            Assert.Equal("<pfhjs><p><n>SSN</n><rl>3</rl><c>2</c><cn>High</cn></p><pr>7</pr><fp>f</fp><srvk>s</srvk></pfhjs>",
                Serialize(new PatternCollection { Patterns = new[] { pattern }, ProfileId = 7, FilePath = "f", ServerName = "s" }));
            Assert.Equal("<tps><tp><n>ISBN</n><tg><n>tag</n><p><n>SSN</n><rl>3</rl><c>2</c><cn>High</cn></p></tg></tp><fp>f</fp><lmdt>d</lmdt></tps>",
                Serialize(new Templates { Template = new[] { new TagTemplate { Name = "ISBN", Tags = new[] { new XmlTag { Name = "tag", Patterns = new[] { pattern } } } } }, FilePath = "f", LastModificationTime = "d" }));
        }

        [Fact]
        public void SharePointResults_ListEachRecordUnderTheRootAndReadBackAsPlainPatterns()
        {
            var set = new PatternSPDDCSet { PatternsSP = new[] { new PatternSPDDC { Name = "SSN", RiskLevel = 3, Count = 2, Confidence = "High", Monetary = 5, TemplateNames = "PII;HR" } } };
            // The second collection has only an error message, so it writes just em.
            string xml = Serialize(new PatternSPTotalValue { PatternCollection = new[] { new PatternSPCollection { PatternsSP = new[] { set }, ProfileId = "7" }, new PatternSPCollection { ErrorMessage = "e" } } });

            Assert.Equal("<TV><pfs><ps><p><n>SSN</n><rl>3</rl><c>2</c><cn>High</cn><mv>5</mv><t>PII;HR</t></p></ps><pi>7</pi></pfs><pfs><em>e</em></pfs></TV>", xml);
            // The p elements cut out of the ps block are parsed as PatternCollection.
            // XmlSerializer skips the unknown mv and t, so a SharePoint result reads back as plain
            // patterns.
            var asPlain = (PatternCollection)new XmlSerializer(typeof(PatternCollection)).Deserialize(new StringReader("<pfhjs>" + xml.Substring(xml.IndexOf("<p>"), xml.IndexOf("</ps>") - xml.IndexOf("<p>")) + "</pfhjs>"));
            Assert.Equal("SSN:3:2:High", string.Join(";", asPlain.Patterns.Select(p => p.Name + ":" + p.RiskLevel + ":" + p.Count + ":" + p.Confidence)));
        }

        [Fact]
        public void RoleAssignmentClone_CopiesTheMemberAndThePermissionsDeeply()
        {
            var user = new SPUser { DisplayName = "Ann", id = 1 };
            var assignment = new SPRoleAssignment
            {
                PrincipalType = MemberPrincipalType.Group,
                Member = new SPMember { Group = new SPCGroup { GroupName = "Readers", Users = new List<SPUser> { user } } },
                RoleDefBindings = new SPRoleDefBindings { RoleName = "Read", Permissions = new List<SPBasePermissions> { new SPBasePermissions { PermissionName = "View" } } }
            };
            var copy = (SPRoleAssignment)assignment.Clone();
            // Changing the original after Clone shows whether the copy shares the user, the user
            // list or the permission list.
            user.DisplayName = "Changed";
            assignment.Member.Group.Users.Add(new SPUser());
            assignment.RoleDefBindings.Permissions[0].PermissionName = "Edit";

            Assert.Equal("Ann", Assert.Single(copy.Member.Group.Users).DisplayName);
            Assert.Equal("View", copy.RoleDefBindings.Permissions[0].PermissionName);
            // A group member is copied with no user.
            Assert.Null(copy.Member.User);
            Assert.Equal(MemberPrincipalType.Group, copy.PrincipalType);
        }

        [Fact]
        public void SiteGroupsAndUsersClone_MakeNewListsOfCopiesAndNeedTheirLists()
        {
            var groups = new SPSiteGroups { SiteGroups = new List<SPCGroup> { new SPCGroup { GroupName = "Readers", Users = new List<SPUser> { new SPUser { DisplayName = "Ann" } } } } };
            var users = new SPSiteUsers { SiteUsers = new List<SPUser> { new SPUser { DisplayName = "Bob" } } };
            var groupsCopy = (SPSiteGroups)groups.Clone();
            var usersCopy = (SPSiteUsers)users.Clone();
            // Both copies must hold their own lists and users.
            groups.SiteGroups[0].Users[0].DisplayName = "Changed";
            users.SiteUsers[0].DisplayName = "Changed";

            Assert.Equal("Ann", groupsCopy.SiteGroups[0].Users[0].DisplayName);
            Assert.Equal("Bob", usersCopy.SiteUsers[0].DisplayName);
            // Clone needs its list set, so an instance without one throws NullReferenceException.
            Assert.Throws<NullReferenceException>(() => new SPSiteUsers().Clone());
            Assert.Throws<NullReferenceException>(() => new SPCGroup().Clone());
        }

        [Fact]
        public void WriteErrorLog_AppendsOnlyToAnExistingFolderAndDropsLogsOverOneMegabyte()
        {
            string folder = Path.Combine(Path.GetTempPath(), "logs-" + Guid.NewGuid().ToString("N"));
            var classification = new ODREDEClassification();
            // The folder does not exist, so nothing is written and the folder is not created.
            classification.WriteErrorLog("trace", "first", folder);
            Assert.False(Directory.Exists(folder));

            Directory.CreateDirectory(folder);
            // 1,100,000 single-byte characters exceed one megabyte (1,048,576 bytes), so the next
            // write deletes this file.
            System.IO.File.WriteAllText(Path.Combine(folder, "old.txt"), new string('x', 1100000));
            classification.WriteErrorLog("trace", "second", folder);

            // An entry is padded before its message and ends with a newline.
            Assert.EndsWith("      second" + Environment.NewLine, System.IO.File.ReadAllText(Path.Combine(folder, "trace.txt")));
            Assert.False(System.IO.File.Exists(Path.Combine(folder, "old.txt")));
            Directory.Delete(folder, true);
        }
    }
}
