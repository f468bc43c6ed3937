/*
 * Runs Example.exe as a separate process against a SQLite database served by SqlServer.exe on a
 * loopback port, then reads the tables back with SQLite directly to check which rows reclassify
 * and declassify leave. The constructor copies the program and its libraries into a private
 * temporary folder and builds central.db from the schema and example rows. It then writes
 * dbinfo.dat naming the port, starts the server and waits for its first output line before any
 * test runs. Dispose stops the server and removes the folder and the site copy.
 */
using Mono.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace OneDriveClassifier.Tests
{
    /// <summary>
    /// Runs the example program, as a user does, from a folder of its own whose dbinfo.dat points
    /// at the SQL Server stand-in on a free port, over a SQLite file made from sql/schema.sql and
    /// the example's rows.
    /// </summary>
    public class DatabaseTests : IDisposable
    {
        private readonly Sites sites = new Sites(withExample: true);
        /// <summary>
        /// A unique folder per test keeps each test's program copy, dbinfo.dat and database apart.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "example-" + Guid.NewGuid().ToString("N"));
        private readonly string database;
        private readonly Process server;

        public DatabaseTests()
        {
            Directory.CreateDirectory(folder);
            foreach (string file in new[] { "Example.exe", "OneDriveClassifier.dll", "Microsoft.SharePoint.Client.dll" })
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file), Path.Combine(folder, file));
            database = Path.Combine(folder, "central.db");
            // Schema and example rows are run as one script through Query, which returns no rows
            // here.
            Query(File.ReadAllText(Path.Combine(Sites.Repository, "sql", "schema.sql")) + File.ReadAllText(Path.Combine(Sites.Repository, "example", "rows.sql")));

            // Binding port 0 lets the system pick a free port. The listener is stopped so the
            // server can bind that port itself.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            // Written as UTF-16 (Encoding.Unicode), one setting per line. The second line gives
            // host and port separated by a comma.
            File.WriteAllLines(Path.Combine(folder, "dbinfo.dat"), new[] { "test", "127.0.0.1," + port, "0", "sa", "N/A", "OneDriveClassifier" }, Encoding.Unicode);
            server = Start(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SqlServer.exe"), port + " \"" + database + "\"");
            // Reading one line waits until the server has written output, so the first run does
            // not start ahead of it.
            server.StandardOutput.ReadLine();
        }

        public void Dispose()
        {
            // The server is ended and waited for before the folder holding its database is
            // deleted.
            server.Kill();
            server.WaitForExit();
            sites.Dispose();
            Directory.Delete(folder, true);
        }

        private static Process Start(string exe, string arguments)
        {
            // Each assembly runs under mono without the shell so standard output can be redirected
            // and read. MONO_IOMAP=all lets mono match paths regardless of case and separator.
            var start = new ProcessStartInfo("mono", "\"" + exe + "\" " + arguments) { UseShellExecute = false, RedirectStandardOutput = true };
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            return Process.Start(start);
        }

        private void Run(string action, string batch)
        {
            // Arguments are the action, then the batch file and profile from the example folder,
            // each quoted so paths with spaces survive.
            using (Process example = Start(Path.Combine(folder, "Example.exe"), action + " \"" + Path.Combine(Sites.Repository, "example", batch) + "\" \"" + Path.Combine(Sites.Repository, "example", "profile.xml") + "\""))
            {
                // Output must begin with the action and ': ', for example 'reclassify: '.
                // ReadToEnd runs before WaitForExit so a full output pipe cannot stall the child.
                Assert.Equal(action + ": ", example.StandardOutput.ReadToEnd().Substring(0, action.Length + 2));
                example.WaitForExit();
                Assert.Equal(0, example.ExitCode);
            }
        }

        private List<string> Query(string sql)
        {
            // Each row becomes its values joined with '|'. A row of 7 and RCOD gives "7|RCOD", and
            // a null value joins as an empty field.
            var rows = new List<string>();
            using (var connection = new SqliteConnection("Data Source=" + database))
            {
                connection.Open();
                using (var command = new SqliteCommand(sql, connection))
                using (var reader = command.ExecuteReader())
                    while (reader.Read())
                    {
                        var values = new object[reader.FieldCount];
                        reader.GetValues(values);
                        rows.Add(string.Join("|", values));
                    }
            }
            return rows;
        }

        [Fact]
        public void Reclassify_WritesErrorRowsAndDeletesTheRowsOfGoneAndCleanItems()
        {
            Directory.CreateDirectory(Path.Combine(folder, "AddOneDriveLog"));
            Run("reclassify", "reclassify.xml");

            // Only these three item rows remain. The rows of the renamed item and of the clean
            // notes.txt are deleted.
            Assert.Equal(new[] { "payroll.txt", "photo.png", "report.pdf" }, Query("SELECT ListItemName FROM tblOneDriveSensitiveData ORDER BY ListItemName"));
            // One error row per failure: the renamed item cannot be found, and the item on the
            // other site has no matching profile. Both carry RCOD, this machine's name and Low
            // criticality.
            Assert.Equal(new[]
            {
                "7|https://admin.contoso.example|RCOD|" + Environment.MachineName + "|https://contoso.example/personal/alice/Documents/old-name.txt|old-name.txt|5|https://contoso.example/personal/alice|/personal/alice|Documents|Could not reclassify: Object could not be found|Low",
                "7|https://admin.contoso.example|RCOD|" + Environment.MachineName + "|https://contoso.example/personal/bob/Documents/plan.txt|plan.txt|1|https://contoso.example/personal/bob|/personal/bob|Documents|Could not reclassify: No matching profile found|Low",
            }, Query("SELECT ProfileId, CentralAdminURL, ClassifierType, AgentServer, AbsolutePath, ListItemName, ListItemId, SiteCollectionURL, WebURL, ListName, ErrorMessage, Criticality FROM tblODErrorInfo ORDER BY ListItemName"));
            // ErrorTime is stored as text to the second, with a space between date and time.
            Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d$", Query("SELECT ErrorTime FROM tblODErrorInfo")[0]);
            // The run log counts all six items of the batch.
            Assert.Contains("reclassify of 6 items started", File.ReadAllText(Path.Combine(folder, "Logs", "OneDrive_log_Example.txt")));
        }

        [Fact]
        public void Reclassify_OfAnUnreachableSiteLogsThatItCouldNotContactIt()
        {
            // Without its site file the site cannot be contacted.
            File.Delete(Path.Combine(sites.Root, "contoso.example", "personal", "alice", "site.xml"));
            Run("reclassify", "declassify.xml");

            Assert.Equal(new[] { "RCOD|payroll.txt|Could not reclassify: could not contact the specified site" }, Query("SELECT ClassifierType, ListItemName, ErrorMessage FROM tblODErrorInfo"));
            // The five example rows stay as they were, because a failed contact deletes nothing.
            Assert.Equal(5, Query("SELECT * FROM tblOneDriveSensitiveData").Count);
        }

        [Fact]
        public void Declassify_UpdatesTheItemsRowWithWhatRemains()
        {
            Run("reclassify", "reclassify.xml");
            Run("declassify", "declassify.xml");

            // Item 1's row is rewritten from what remains: types joined by " ; ", risk 5, monetary
            // 11, count 2 (the same totals traced in ClassificationTests), and compliance joined
            // by ';'.
            Assert.Equal(new[] { "CreditCard ; Email|5|11|2|PII;PCI" }, Query("SELECT ClassificationType, RiskLevel, MonetaryValue, Count, Compliance FROM tblOneDriveSensitiveData WHERE ListItemId = 1"));
        }

        [Fact]
        public void Declassify_DeletesTheRowOfAnItemThatCarriesNoTags()
        {
            // Without a prior reclassify, item 1 carries no tags, so its row is deleted and no
            // error row is written.
            Run("declassify", "declassify.xml");

            Assert.Empty(Query("SELECT * FROM tblOneDriveSensitiveData WHERE ListItemId = 1"));
            Assert.Empty(Query("SELECT * FROM tblODErrorInfo"));
        }
    }
}
