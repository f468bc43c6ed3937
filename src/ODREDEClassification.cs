/*
 * Reconciles stored sensitive-data findings for SharePoint and OneDrive items with the live items.
 * ClassifySelectedOD re-runs classification and re-tags each found object, and DeClassifyOD strips
 * chosen classification types from an item's existing tags. Both group a flat list of findings by
 * site collection, match a profile whose share folder for that site is selected, and open a
 * ClientContext with the profile's decoded credentials. They then regroup by AbsolutePath so each
 * object is handled once, re-locating it by list item ID or, failing that, by file name in its
 * stored folder. Rows in tblOneDriveSensitiveData are deleted or updated to match, failures go to
 * tblODErrorInfo through logError and ExecuteCommand, and progress goes to text files through
 * WriteErrorLog.
 */
using DAL;

using Microsoft.SharePoint.Client;

using System;

using System.Collections.Generic;

using System.IO;

using System.Linq;

using System.Text;

using XMLManager;

using TAG = XMLManager.Tag;

using System.Reflection;

using System.Runtime;


using System.Data.SqlClient;

using System.Data.SqlTypes;

using System.Data;

using Microsoft.Online.SharePoint.TenantAdministration;

using System.Xml.Serialization;



using System.Data.OleDb;


using AsposeNote = Aspose.Note.Saving;

namespace OneDriveClassifier

{
    /// <summary>
    /// Keeps no state between calls apart from the public ErrorString field. Every SQL connection,
    /// SharePoint ClientContext, Tagging and OneDriveClassification object is created and disposed
    /// inside the method that uses it, so ClassifySelectedOD and DeClassifyOD can be called in any
    /// order and repeatedly on one instance. Both entry points catch their own exceptions and
    /// return normally, so a caller learns of problems only through the error table and the text
    /// logs.
    /// </summary>
    public class ODREDEClassification

    {

        #region Public Variables

        public String ErrorString = "";



        #endregion

        #region Decrypt Password
        /// <summary>
        /// Decodes a stored profile password. The whole string is reversed, then read two hex
        /// digits at a time. Each pair's value is XOR-ed with a fixed constant, and only the low
        /// eight bits are kept as one character. Text that is not hex makes Convert.ToByte throw a
        /// FormatException; both callers catch it and use the stored value unchanged, so a
        /// plain-text password also works.
        /// </summary>
        private static string DecryptString(string input)
        {
            // Reversing flips both the order of the pairs and the two digits inside each pair.
            // Stored 1A2B is therefore read as the pairs B2 and A1, in that order.
            input = new string(input.Reverse().ToArray());
            int len = input.Length;
            string plainString = "";
            while (input.Length > 0)
            {
                // Takes two characters while at least two remain. With a single character left,
                // that character is taken on its own and the next line empties input, which ends
                // the loop, so odd-length input decodes its last digit as a one-digit hex value.
                string str = input.Length > 1 ? input.Substring(0, 2) : input;
                input = input.Length > 2 ? input.Substring(2) : "";
                // Base-16 parsing throws FormatException on characters outside 0-9 and A-F. Its
                // message text is what the callers test to decide whether to fall back to the raw
                // password.
                byte y = Convert.ToByte(str, 16);
                int val = Convert.ToInt32(y);
                // The XOR result can exceed one byte, and the cast to byte discards the upper
                // bits. Each pair therefore always yields exactly one character in the range 0 to
                // 255.
                val = val ^ 9000;
                byte data = (byte)val;
                plainString += Convert.ToChar(data);
            }
            return plainString;
        }
        #endregion

        #region Error Log

        /// <summary>
        /// This method will write all the error logs into a given folder with given file name.
        /// </summary>
        public void WriteErrorLog(string fileName, string Error, string LogFolderpath = "", bool bIsFailed = false, bool bIsSQL = false)
        {
            // Appends one line, made of the local time, six spaces and the message, to fileName
            // plus .txt in the log folder. An empty folder argument means Logs\ODLog under the
            // folder of the executing assembly. Every exception, from path building, appending or
            // deleting, is swallowed, so logging never interrupts the classification that called
            // it.
            try
            {
                if (string.IsNullOrEmpty(LogFolderpath))
                {

                    // GetExecutingAssembly is the assembly containing this class. It can differ
                    // from the entry executable that GetCurrentPath uses to find dbinfo.dat, so
                    // logs and database settings may live in different folders.
                    string sAppPath = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                    LogFolderpath = sAppPath.TrimEnd('\\') + "\\Logs\\ODLog";
                }

                // The folder is never created here. Without an existing ODLog directory, every
                // call returns without writing anything and without reporting it.
                if (System.IO.Directory.Exists(LogFolderpath))
                {
                    System.IO.File.AppendAllText(LogFolderpath + "\\" + fileName + ".txt", DateTime.Now.ToString() + "      " + Error + System.Environment.NewLine);
                    // After each append, every .txt file in the folder is checked, not only the
                    // one just written. Any file over 1 MB is deleted outright, including the
                    // current log, so a log file restarts empty the first time it passes that size
                    // rather than being trimmed.
                    IEnumerable<string> files = Directory.EnumerateFiles(LogFolderpath, "*.txt");
                    foreach (string fileInfo in files)
                    {
                        // Files are enumerated lazily, so one can disappear before it is reached.
                        // Even without this check, GetFileSizeInMB would report 0 for a missing
                        // file, and 0 never triggers deletion.
                        if (System.IO.File.Exists(fileInfo))
                        {
                            if (GetFileSizeInMB(fileInfo) > 1)
                            {
                                System.IO.File.Delete(fileInfo);
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {

            }
        }
        /// <summary>
        /// Divides the byte length by 1024 twice in floating point, so 1,572,864 bytes gives 1.5.
        /// Any failure, including a missing or locked file, leaves the result at 0. A file that
        /// cannot be measured is therefore never deleted by WriteErrorLog.
        /// </summary>
        private double GetFileSizeInMB(String str_FilePath)
        {
            double dLength = 0;
            try
            {
                System.IO.FileInfo fInfo = new System.IO.FileInfo(str_FilePath);
                long numBytes = fInfo.Length;
                dLength = numBytes / 1024f / 1024f;
            }
            catch (System.Exception)
            {

            }
            return dLength;
        }


        #endregion


        #region Properties
        /// <summary>
        /// Returns the folder holding the entry executable, and dbinfo.dat is looked for there.
        /// Appending a backslash makes Directory.GetParent treat the executable's own path as a
        /// directory name and return it, and Parent then steps up to the containing folder. An
        /// entry assembly at C:\App\bin\agent.exe gives C:\App\bin.
        /// </summary>
        internal static string GetCurrentPath
        {
            get
            {
                var strExeFilePath = Assembly.GetEntryAssembly().Location;
                var strWorkPath = strExeFilePath.TrimEnd('\\');
                DirectoryInfo parentDirectory = Directory.GetParent(strWorkPath.EndsWith("\\") ? strWorkPath : strWorkPath + "\\");
                var strRootFolderPath = parentDirectory.Parent.FullName;
                return strRootFolderPath;
            }
        }


        #endregion


        #region Internal Methods
        /// <summary>
        /// Same reverse, hex-pair and XOR scheme as DecryptString, used for the database password
        /// in dbinfo.dat. Each decoded byte is converted from Encoding.Default to UTF-16, and only
        /// the first byte of the result is kept as the character. Input is consumed strictly in
        /// pairs: an odd length makes Substring throw on the last digit. That error, or any parse
        /// error, is swallowed and only the characters decoded so far are returned, so malformed
        /// input never throws.
        /// </summary>
        internal static string DecryptString2(string inputString)
        {
            StringBuilder plainString = new StringBuilder();
            try
            {
                string temp = "";
                // Builds the reversed text one character at a time, giving the same string as
                // reversing the input in one step. An empty input skips the loop and returns an
                // empty password.
                foreach (char ch in inputString.Reverse())
                {
                    temp = temp + ch;
                }
                while (temp.Length != 0)
                {
                    string s = temp.Substring(0, 2);
                    temp = temp.Substring(2);
                    // Two hex digits never exceed 255, so narrowing the Int64 to int cannot
                    // overflow.
                    Int64 y = Convert.ToInt64(s, 16);
                    int val = Convert.ToInt32(y);
                    val = val ^ 9000;
                    byte[] byteArray = { (byte)val };
                    // Encoding.Unicode is UTF-16 little-endian, so the first byte of the converted
                    // array is the low byte of the resulting code unit. For bytes below 128 this
                    // is the same value as the input.
                    byte[] unicodeByte = System.Text.Encoding.Convert(System.Text.Encoding.Default, System.Text.Encoding.Unicode, byteArray);
                    plainString.Append(Convert.ToChar(unicodeByte[0]));
                }
            }
            catch (Exception)
            { 
            }
            return plainString.ToString();
        }

        #endregion

        #region Private Functions
        /// <summary>
        /// Rebuilds the central SQL Server connection string from dbinfo.dat on every call, reading
        /// the file as UTF-16 (Encoding.Unicode). Values are taken by line position, not by key.
        /// When the file is absent, an empty string is returned; opening a connection with it then
        /// fails inside ExecuteCommand and is only logged.
        /// </summary>
        private string GetCentralDbConnString()
        {
            var connectionString = string.Empty;
            SqlConnectionStringBuilder stringBuilder = new SqlConnectionStringBuilder();
            var dbInfoPath = GetCurrentPath + "\\dbinfo.dat";

            if (System.IO.File.Exists(dbInfoPath))
            {

                // v is the index of the line being read: 0 is skipped, 1 is the server, 2 the
                // integrated-security flag, 3 the user, 4 the encoded password and 5 the database.
                // A file with fewer lines leaves the remaining builder properties unset.
                int v = 0;
                foreach (var line in System.IO.File.ReadAllLines(dbInfoPath, Encoding.Unicode))
                {
                    switch (v)
                    {
                        // The first line is read but carries nothing used here.
                        case 0:
                            v++;
                            break;

                        case 1:
                            stringBuilder.DataSource = line;
                            v++;

                            break;

                        case 2:
                            // Only the exact text 1 enables integrated security; values such as
                            // true, 1 followed by a space, or an empty line leave it off.
                            stringBuilder.IntegratedSecurity = line.Equals("1", StringComparison.Ordinal);
                            v++;
                            break;

                        case 3:
                            // The literal N/A, compared exactly and case-sensitively, marks an
                            // absent user name and becomes an empty user ID.
                            stringBuilder.UserID = line.Equals("N/A") ? string.Empty : line;
                            v++;
                            break;

                        case 4:
                            // Anything other than N/A is decoded with DecryptString2. That method
                            // returns a partial or empty password instead of throwing when the
                            // stored text is malformed, so a bad value surfaces later as a login
                            // failure.
                            stringBuilder.Password = line.Equals("N/A") ? string.Empty : DecryptString2(line);
                            v++;
                            break;

                        // v is not advanced here, so every line from the sixth onward also lands
                        // in this case, and the last line of the file becomes the catalog.
                        case 5:
                            stringBuilder.InitialCatalog = line;
                            break;
                    }
                }

                // SqlConnectionStringBuilder writes the Boolean flag as Integrated Security=True
                // or Integrated Security=False. The first is rewritten to the SSPI form, and the
                // second is removed, so SQL logins are described only by user ID and password.
                connectionString = stringBuilder.ConnectionString.Replace("Integrated Security=True", "Integrated Security=SSPI").Replace("Integrated Security=False", "");
            }

            return connectionString;
        }
        /// <summary>
        /// Opens a new connection for each statement, using a connection string reread from
        /// dbinfo.dat, runs the command once with the given parameters and disposes both. Any
        /// failure is written to the ODSQL text log and swallowed: a missing settings file, a login
        /// failure or an SQL error. Callers therefore never learn whether a DELETE, UPDATE or
        /// INSERT took effect, and they continue as if it had.
        /// </summary>
        private void ExecuteCommand(string sqlCommand, params SqlParameter[] parameters)
        {
            try
            {
                using (var connection = new SqlConnection(GetCentralDbConnString()))
                {
                    using (var command = new SqlCommand(sqlCommand, connection))
                    {
                        command.Parameters.AddRange(parameters);
                        connection.Open();
                        command.ExecuteNonQuery();
                        connection.Close();
                    }
                }
            }
            catch (Exception e)
            {
                WriteErrorLog("ODSQL", "Error " + e.Message);
            }
        }
        /// <summary>
        /// Inserts one row into tblODErrorInfo for an object that could not be processed. The row
        /// is stamped with the local time and this machine's name as AgentServer. Because the
        /// insert goes through ExecuteCommand, a failed insert is only written to the ODSQL text
        /// log. This method's own catch sees only exceptions raised while building the parameters.
        /// </summary>
        public void logError(int nProfileId, String CentralAdminURL, String ClassifierType, String AbsolutePath,
                            String ListItemName, int id, String siteURL, string WebURL, String ListName, String ObjectName,
                            String ObjectType, String ErrorMsg, String Criticality)
        {
            try
            {
                DateTime thisDay = DateTime.Now;
                // Six separate format calls read the same captured moment and give the
                // year-month-day hour:minute:second pattern in 24-hour local time. The value is
                // sent as text, not as a DateTime parameter.
                String DDate = thisDay.ToString("yyyy") + "-" + thisDay.ToString("MM") + "-" + thisDay.ToString("dd") + " " + thisDay.ToString("HH") + ":" + thisDay.ToString("mm") + ":" + thisDay.ToString("ss");

                // The table name and column list are fixed text, and all values travel as
                // parameters, so names and paths containing quotes cannot change the statement.
                String sqlCommand = "INSERT INTO [tblODErrorInfo] (ProfileId,CentralAdminURL,ClassifierType,AgentServer,AbsolutePath,ListItemName,ListItemId," +
                                            "SiteCollectionURL,WebURL,ListName,ObjectType,ObjectName,ErrorMessage,ErrorTime,Criticality) Values (@ProfileId, @CentralAdminURL, @ClassifierType, " +
                                            "@AgentServer, @AbsolutePath, @ListItemName, @ListItemId, @SiteCollectionURL, @WebURL, @ListName, @ObjectType, @ObjectName, @ErrorMessage, @ErrorTime, @Criticality)";
                // Parameters are bound by name, so their order need not follow the column list;
                // ObjectType and ObjectName appear in opposite orders in the two places.
                ExecuteCommand(sqlCommand,
                    new SqlParameter("@ProfileId", nProfileId),
                    new SqlParameter("@CentralAdminURL", CentralAdminURL),
                    new SqlParameter("@ClassifierType", ClassifierType),
                    new SqlParameter("@AgentServer", Environment.MachineName),
                    new SqlParameter("@AbsolutePath", AbsolutePath),
                    new SqlParameter("@ListItemName", ListItemName),
                    new SqlParameter("@ListItemId", id),
                    new SqlParameter("@SiteCollectionURL", siteURL),
                    new SqlParameter("@WebURL", WebURL),
                    new SqlParameter("@ListName", ListName),
                    new SqlParameter("@ObjectType", ObjectType),
                    new SqlParameter("@ObjectName", ObjectName),
                    new SqlParameter("@ErrorMessage", ErrorMsg),
                    new SqlParameter("@ErrorTime", DDate),
                    new SqlParameter("@Criticality", Criticality));
            }
            catch (Exception e)
            {
                WriteErrorLog("ODSQL", "Error " + e.Message);
            }
        }
        #endregion

        #region SharePoint Reclassification

        /// <summary>
        /// This method will classify SharePoint Server data.
        /// </summary>
        public void ClassifySelectedOD(List<ODDeclassification> pODReclassificationDetail, Lazy<List<Profile>> pProfileList)
        {
            // Processes findings one site collection at a time. It resolves the profile, opens a
            // ClientContext and, for each distinct AbsolutePath, re-locates the live item and
            // applies the profile's file-mask and image rules. It then reclassifies the item
            // through OneDriveClassification.ClassifyListItemMain and re-tags it. Objects that are
            // gone, renamed or no longer sensitive have their tblOneDriveSensitiveData rows
            // deleted, and missing ones also get an RCOD error row. Errors are caught at item and
            // site level, so one failure does not stop the other items or sites.
            try
            {
                WriteErrorLog("ODReclassification", "Reclassification function entered");

                // An empty list skips straight to the exit log line. A null list throws here and
                // is caught by the outermost handler, which only writes to the text log.
                if (pODReclassificationDetail.Count > 0)
                {
                    // Get List of Found Objects under the same site collection
                    IEnumerable<IGrouping<string, ODDeclassification>> siteCollectionGroups = pODReclassificationDetail.ToList()
                                                                .GroupBy(x => x.SiteCollectionURL);
                    WriteErrorLog("ODReclassification", "Profile ID: " + pODReclassificationDetail.FirstOrDefault().ProfileId + " and Object Count: " +
                                pODReclassificationDetail.Count.ToString());
                    // Use this group by data for further process i.e. Reclassify
                    foreach (IGrouping<string, ODDeclassification> siteCollectionGroup in siteCollectionGroups)
                    {
                        #region Build List of sites

                        // The group key equals this URL. Reading it from the first element
                        // supplies the address for the ClientContext and the value compared with
                        // the profile's share folders.
                        String siteUrl = siteCollectionGroup.FirstOrDefault().SiteCollectionURL;
                        // The profile ID and CentralAdminURL come from the first entry of the
                        // whole input, not of this group. Every site collection in one call is
                        // therefore processed and reported under the same profile. int.Parse
                        // throws on a non-numeric ID outside the per-site try blocks, so that ends
                        // the entire run in the outermost catch.
                        String sProfileId = pODReclassificationDetail.FirstOrDefault().ProfileId;
                        int nProfileId = int.Parse(sProfileId);
                        String CentralAdminURL = pODReclassificationDetail.FirstOrDefault().CentralAdminURL;
                        WriteErrorLog("ODReclassification", "Site Collection URL: " + siteUrl);
                        WriteErrorLog("ODReclassification", "Objects under the above Site Collection: " + siteCollectionGroup.Count().ToString());
                        // Becomes true only when the profile lists this exact site URL as a share
                        // folder with SiteCollectionSelected equal to 1.
                        bool bIsProfileFoundForSiteCollection = false;
                        // Holds field-by-field copies of this group's entries. The error handlers
                        // below regroup these copies by AbsolutePath to report every object of the
                        // site when the whole site fails.
                        List<ODDeclassification> webGroupedValues = new List<ODDeclassification>();

                        // Copies eleven fields per entry into new ODDeclassification objects; any
                        // field not listed here keeps its default value in the copy.
                        for (int i = 0; i < siteCollectionGroup.Count(); i++)
                        {
                            ODDeclassification item = new ODDeclassification();
                            item.ContentType = siteCollectionGroup.ElementAt(i).ContentType;
                            item.ListItemId = siteCollectionGroup.ElementAt(i).ListItemId;
                            item.ListName = siteCollectionGroup.ElementAt(i).ListName;
                            item.ProfileId = siteCollectionGroup.ElementAt(i).ProfileId;
                            item.SiteCollectionURL = siteCollectionGroup.ElementAt(i).SiteCollectionURL;
                            item.WebURL = siteCollectionGroup.ElementAt(i).WebURL;
                            item.AbsolutePath = siteCollectionGroup.ElementAt(i).AbsolutePath;
                            item.CentralAdminURL = siteCollectionGroup.ElementAt(i).CentralAdminURL;
                            item.ObjectName = siteCollectionGroup.ElementAt(i).ObjectName;
                            item.ObjectType = siteCollectionGroup.ElementAt(i).ObjectType;
                            item.ListItemName = siteCollectionGroup.ElementAt(i).ListItemName;
                            webGroupedValues.Add(item);
                        }

                        #endregion

                        try
                        {
                            try
                            {
                                #region Match Profile From Profile List

                                // Lazy.Value builds the profile list on first use. An exception
                                // while building it is raised here and handled by the site-level
                                // catch, which reports every object of this site.
                                var profileDetailsList = pProfileList.Value.AsEnumerable().Where(profile => profile.ProfileID == nProfileId);
                                Profile profileDetail = profileDetailsList.FirstOrDefault();
                                if (profileDetail != null)
                                {
                                    // FolderPath is compared with String.Equals, which is ordinal
                                    // and case-sensitive. A share folder URL that differs only in
                                    // letter case or a trailing slash does not count as a match.
                                    var selectedFolderPath = profileDetail.Dataset.Sharefolders.Where(x => x.FolderPath.Equals(siteUrl))
                                                       .Where(y => y.SiteCollectionSelected == 1);
                                    if (selectedFolderPath.Count() != 0)
                                    {
                                        bIsProfileFoundForSiteCollection = true;
                                    }
                                }

                                #endregion

                                // Without a matching profile, no connection is made and nothing is
                                // deleted; each object is only reported through logError in the
                                // else branch.
                                if (bIsProfileFoundForSiteCollection)
                                {
                                    WriteErrorLog("ODReclassification", "Profile Found with site collection selected in it");

                                    // The engine is created once per site collection and is
                                    // disposed with the group's client context.
                                    DDEngine.DataDiscovery objDDClassifier = new DDEngine.DataDiscovery(profileDetail);
                                    if (pODReclassificationDetail.Count > 0)
                                    {
                                        #region Connect to SharePoint Site

                                        // The matched profile's dataset account is used for the
                                        // whole site collection.
                                        string LoginName = profileDetail.Dataset.Username;
                                        string Password = "";
                                        // DecryptString throws FormatException, with one of the
                                        // two tested messages, when the stored password is not hex
                                        // text; the stored value is then used unchanged. Any other
                                        // exception leaves Password empty, and the connection is
                                        // still attempted with it.
                                        try
                                        {
                                            Password = DecryptString(profileDetail.Dataset.Password);
                                        }
                                        catch (Exception e)
                                        {
                                            if (e.Message.Contains("Could not find any recognizable digits.") || e.Message.Contains("Additional non-parsable characters"))
                                            {
                                                Password = profileDetail.Dataset.Password;
                                            }
                                        }                            
                                        // cred carries the site URL, user name and password into
                                        // CredentialHelper.GetCredentials, which supplies the
                                        // context's credentials.
                                        SPCredentials cred = new SPCredentials();
                                        cred.Site = siteUrl;
                                        cred.UserName = LoginName;
                                        cred.Password = Password;
                                        var Cont = new ClientContext(siteUrl);

                                        #endregion

                                        try
                                        {
                                            // The first ExecuteQuery loads the site, its root web
                                            // and the root web's subwebs in one round trip.
                                            // Authentication or connection problems surface here
                                            // and escape to the site-level catch, which reports
                                            // every object of the site with a contact or
                                            // message-based error.
                                            Cont.Credentials = CredentialHelper.GetCredentials(cred);
                                            var sitecontext = Cont.Site;
                                            var rootweb = sitecontext.RootWeb;
                                            Cont.Load(sitecontext);
                                            Cont.Load(rootweb);
                                            var allsubwebs = rootweb.Webs;
                                            Cont.Load(allsubwebs);
                                            Cont.ExecuteQuery();
                                            WriteErrorLog("ODReclassification", "Client context successfully created");

                                            // Grouping by AbsolutePath makes each stored object
                                            // one unit of work even when it has several rows, such
                                            // as one per content type. Only the first row's
                                            // metadata is used for lookups and error rows.
                                            var group_byListItem = webGroupedValues.ToList()
                                                           .GroupBy(x => x.AbsolutePath);

                                            // One OneDriveClassification instance serves the whole
                                            // site for path resolution and classification. The
                                            // finally below disposes it before the context is
                                            // disposed.
                                            OneDriveClassification objODClassifier = new OneDriveClassification();
                                            try
                                            {
                                                // Declared once for the site; each item's
                                                // ClassifyListItemMain result overwrites it before
                                                // it is read.
                                                List<String> existingClassificationTypeDetails = new List<string>();
                                                foreach (IGrouping<string, ODDeclassification> groupValue in group_byListItem)

                                                {


                                                    #region Set Info for sensitive data to be inserted in CA Database.

                                                    // The t-prefixed values are the stored location of
                                                    // the object. They drive the lookups below and fill
                                                    // every error row; tListItemName is later replaced
                                                    // by the live name once the item is confirmed.
                                                    String tWebURL = groupValue.ElementAt(0).WebURL;
                                                    String tListName = groupValue.ElementAt(0).ListName;
                                                    int tListItemId = groupValue.ElementAt(0).ListItemId;
                                                    String tAbsolutePath = groupValue.ElementAt(0).AbsolutePath;

                                                    String tListItemName = groupValue.ElementAt(0).ListItemName;

                                                    #endregion

                                                    WriteErrorLog("ODReclassification", "Processing list item: " + tListItemName);

                                                    try
                                                    {
                                                        // OpenWeb takes the stored WebURL. Web, lists, list
                                                        // and item are each fetched with their own
                                                        // ExecuteQuery, so a missing web or list throws at
                                                        // that step and is reported by the per-item catch.
                                                        var webRecord = sitecontext.OpenWeb(tWebURL);

                                                        Cont.Load(webRecord);
                                                        Cont.ExecuteQuery();

                                                        Cont.Load(webRecord.Lists);
                                                        Cont.ExecuteQuery();

                                                        #region Fetch List Record

                                                        // GetByTitle matches the list's display title. A
                                                        // renamed or deleted list makes the following
                                                        // ExecuteQuery throw rather than return an empty
                                                        // list.
                                                        var listRecords = webRecord.Lists.GetByTitle(tListName);
                                                        Cont.Load(listRecords);
                                                        Cont.ExecuteQuery();

                                                        #endregion

                                                        #region Get List Item by List Item ID

                                                        // Stays null only if GetItemById itself throws. The
                                                        // proxy is assigned before ExecuteQuery runs, so a
                                                        // failed load still leaves it set.
                                                        ListItem targetListItem = null;

                                                        try
                                                        {
                                                            // A failed load leaves targetListItem as a non-null
                                                            // proxy. Only a message containing Item does not
                                                            // exist starts the name-based search. For any other
                                                            // error the code goes on with the unloaded proxy,
                                                            // and the reload further down raises the error again
                                                            // into the per-item catch.
                                                            targetListItem = listRecords.GetItemById(tListItemId);
                                                            Cont.Load(targetListItem);
                                                            Cont.ExecuteQuery();
                                                        }
                                                        catch (Exception x)
                                                        {

                                                            if (x.Message.Contains("Item does not exist"))
                                                            {

                                                                #region Get List Item by Name

                                                                String sRelativeUrl = "";
                                                                // The item ID no longer exists, so the file is
                                                                // looked for at its stored path. The text returned
                                                                // by GetExactSite is removed from the absolute path
                                                                // to leave a server-relative URL. A
                                                                // GetFileByServerRelativeUrl request with
                                                                // ExecuteQuery then tests whether something still
                                                                // exists there.
                                                                try
                                                                {
                                                                    OneDriveClassification objODClassification = new OneDriveClassification();

                                                                    try
                                                                    {
                                                                        String sStoredSite = objODClassification.GetExactSite(tAbsolutePath);
                                                                        sRelativeUrl = tAbsolutePath.Replace(sStoredSite, "");

                                                                        // The returned file object is never read; the call
                                                                        // only makes ExecuteQuery throw when nothing exists
                                                                        // at the old URL. It runs against Cont.Web, the web
                                                                        // the context was opened on, not against webRecord.
                                                                        Cont.Web.GetFileByServerRelativeUrl(sRelativeUrl);
                                                                        Cont.ExecuteQuery();
                                                                    }
                                                                    finally
                                                                    {
                                                                        if (objODClassification != null)
                                                                        {
                                                                            objODClassification.Dispose();
                                                                        }
                                                                    }
                                                                }
                                                                catch (Exception web)
                                                                {
                                                                    // Only a message containing not found is taken as
                                                                    // proof that the object is gone. Its rows are
                                                                    // deleted, an RCOD error is logged, and the loop
                                                                    // moves to the next object. Any other failure is
                                                                    // ignored, and the folder query below still runs.
                                                                    if (web.Message.Contains("not found"))
                                                                    {
                                                                        String sqlCommand = "DELETE FROM [tblOneDriveSensitiveData] WHERE AbsolutePath = @AbsolutePath";
                                                                        ExecuteCommand(sqlCommand, new SqlParameter("@AbsolutePath", tAbsolutePath));
                                                                        WriteErrorLog("ODReclassification", "List Item does not exist with the same name or id");
                                                                        logError(nProfileId, CentralAdminURL, "RCOD", tAbsolutePath, tListItemName, tListItemId, siteUrl, tWebURL,
                                                                                tListName, "", "", "Could not reclassify: Object could not be found", "Low");

                                                                        continue;
                                                                    }
                                                                }
                                                                // Removing the item name turns the file URL into its
                                                                // folder URL, so /docs/a/report.docx becomes
                                                                // /docs/a/. An empty result leaves the query at the
                                                                // list root.
                                                                sRelativeUrl = sRelativeUrl.Replace(tListItemName, "");
                                                                CamlQuery oCamlQuery = new CamlQuery();
                                                                if (sRelativeUrl != "")
                                                                {
                                                                    oCamlQuery.FolderServerRelativeUrl = sRelativeUrl;
                                                                }
                                                                // FileLeafRef is the file name.
                                                                // SecurityElement.Escape turns characters such as
                                                                // ampersand and less-than into XML entities, so a
                                                                // name like a&b.docx keeps the CAML valid. The query
                                                                // matches the stored name exactly.
                                                                String camlQuery = "<View><Query><Where><Eq><FieldRef Name='FileLeafRef' /><Value Type='Text'>" + System.Security.SecurityElement.Escape(tListItemName) + "</Value></Eq></Where></Query></View>";
                                                                oCamlQuery.ViewXml = camlQuery;
                                                                var getListItems = listRecords.GetItems(oCamlQuery);
                                                                Cont.Load(getListItems);
                                                                Cont.ExecuteQuery();

                                                                // When several items match, the first one returned
                                                                // is used. No match means the object is treated as
                                                                // deleted: its rows go and an error is recorded.
                                                                if (getListItems.Count > 0)
                                                                    targetListItem = getListItems.First();
                                                                else
                                                                {
                                                                    String sqlCommand = "DELETE FROM [tblOneDriveSensitiveData] WHERE AbsolutePath = @AbsolutePath";
                                                                    ExecuteCommand(sqlCommand, new SqlParameter("@AbsolutePath", tAbsolutePath));
                                                                    WriteErrorLog("ODReclassification", "List Item does not exist with the same name or id");
                                                                    logError(nProfileId, CentralAdminURL, "RCOD", tAbsolutePath, tListItemName, tListItemId, siteUrl, tWebURL,
                                                                            tListName, "", "", "Could not reclassify: Object could not be found", "Low");
                                                                    continue;
                                                                }


                                                                #endregion
                                                            }

                                                        }

                                                        #endregion

                                                        #region Get Existing Tag Information

                                                        // All fields of the list are loaded. Their internal
                                                        // names, minus the rejected ones, form the set of
                                                        // columns passed to ClassifyListItemMain for this
                                                        // item.
                                                        FieldCollection holdfields = listRecords.Fields;
                                                        List<string> columnNameToBeValidate = new List<String>();
                                                        Cont.Load(holdfields);
                                                        Cont.ExecuteQuery();

                                                        // Columns named in this list are left out of
                                                        // classification; every other field of the list is
                                                        // passed on.
                                                        List<String> colNameToReject = new List<string>();
                                                        colNameToReject.Add("Description");
                                                        colNameToReject.Add("Check in Comment");
                                                        colNameToReject.Add("Location");
                                                        colNameToReject.Add("Company");
                                                        colNameToReject.Add("Business Phone");
                                                        colNameToReject.Add("Home Phone");
                                                        colNameToReject.Add("Email Address");
                                                        colNameToReject.Add("Address");
                                                        colNameToReject.Add("City");
                                                        colNameToReject.Add("Country/Region");
                                                        colNameToReject.Add("Fax Number");
                                                        colNameToReject.Add("Job Title");
                                                        colNameToReject.Add("Mobile Number");
                                                        colNameToReject.Add("Notes");
                                                        colNameToReject.Add("State/Province");
                                                        colNameToReject.Add("Web Page");
                                                        colNameToReject.Add("ZIP/Postal Code");
                                                        colNameToReject.Add("Body");
                                                        colNameToReject.Add("Owner Email");
                                                        colNameToReject.Add("Category");
                                                        colNameToReject.Add("Issue Status");
                                                        colNameToReject.Add("Priority");
                                                        colNameToReject.Add("Comments");
                                                        colNameToReject.Add("ErrorsAndWarnings");
                                                        colNameToReject.Add("StatusMessage");
                                                        colNameToReject.Add("URL");
                                                        colNameToReject.Add("Explanation");
                                                        colNameToReject.Add("Remedy");
                                                        colNameToReject.Add("Rule Settings");
                                                        colNameToReject.Add("Severity");
                                                        colNameToReject.Add("Type your question here…");
                                                        colNameToReject.Add("Wiki Content");
                                                        colNameToReject.Add("Keywords");
                                                        colNameToReject.Add("Report Description");

                                                        foreach (var field in holdfields)
                                                        {
                                                            // The list holds display names, so rejection compares
                                                            // it with the Title as well as the InternalName,
                                                            // exactly, including case and spaces.
                                                            if (!colNameToReject.Contains(field.InternalName) && !colNameToReject.Contains(field.Title))
                                                            {
                                                                columnNameToBeValidate.Add(field.InternalName);
                                                            }
                                                        }

                                                        #endregion

                                                        // Reloading the item confirms it is still reachable
                                                        // and brings FileRef, FileLeafRef and Title into
                                                        // FieldValues for the comparisons below.
                                                        if (targetListItem != null)
                                                        {

                                                            #region Match Target List Item Name With the Actual One

                                                            Cont.Load(targetListItem);
                                                            Cont.ExecuteQuery();
                                                            // The live absolute path is GetExactSite's result
                                                            // followed by the server-relative FileRef. It is
                                                            // compared with the stored path to detect an item
                                                            // that was moved or renamed, or an ID now used by
                                                            // another file.
                                                            var fileRef = targetListItem.FieldValues["FileRef"].ToString();
                                                            var sExactSite = objODClassifier.GetExactSite(tAbsolutePath);

                                                            var absPath = sExactSite + fileRef;
                                                            // When the live path contains _. and the stored one
                                                            // does not, the FileLeafRef text in the live path is
                                                            // swapped for the item's Title before comparing. A
                                                            // null Title makes ToString throw into the per-item
                                                            // catch.
                                                            if (absPath.Contains("_.") && !tAbsolutePath.Contains("_."))
                                                            {
                                                                var fileLeaf = targetListItem.FieldValues["FileLeafRef"].ToString();
                                                                var titleFile = targetListItem.FieldValues["Title"].ToString();
                                                                absPath = absPath.Replace(fileLeaf, titleFile);
                                                            }
                                                            // A differing path means the item at this ID may be
                                                            // a different file. The stored path is probed and
                                                            // the item is searched for by name in its stored
                                                            // folder, exactly as in the missing-ID case, and
                                                            // targetListItem is replaced by the search result.
                                                            if (absPath != tAbsolutePath)
                                                            {
                                                                WriteErrorLog("ODReclassification", "List Item moved or renamed");
                                                                String sRelativeUrl = "";
                                                                try
                                                                {
                                                                    OneDriveClassification objODClassification = new OneDriveClassification();

                                                                    try
                                                                    {
                                                                        String sStoredSite = objODClassification.GetExactSite(tAbsolutePath);
                                                                        sRelativeUrl = tAbsolutePath.Replace(sStoredSite, "");

                                                                        Cont.Web.GetFileByServerRelativeUrl(sRelativeUrl);
                                                                        Cont.ExecuteQuery();
                                                                    }
                                                                    finally
                                                                    {
                                                                        if (objODClassification != null)
                                                                        {
                                                                            objODClassification.Dispose();
                                                                        }
                                                                    }
                                                                }
                                                                catch (Exception web)
                                                                {
                                                                    // As above, only a not found message proves the
                                                                    // object is gone; other probe failures fall through
                                                                    // to the name search.
                                                                    if (web.Message.Contains("not found"))
                                                                    {
                                                                        String sqlCommand = "DELETE FROM [tblOneDriveSensitiveData] WHERE AbsolutePath = @AbsolutePath";
                                                                        ExecuteCommand(sqlCommand, new SqlParameter("@AbsolutePath", tAbsolutePath));

                                                                        WriteErrorLog("ODReclassification", "List Item does not exist with the same name or id");
                                                                        logError(nProfileId, CentralAdminURL, "RCOD", tAbsolutePath, tListItemName, tListItemId, siteUrl, tWebURL,
                                                                            tListName, "", "", "Could not reclassify: Object could not be found", "Low");
                                                                        continue;
                                                                    }
                                                                }


                                                                // Same folder derivation as in the missing-ID case.
                                                                // The search uses the stored name, so an item
                                                                // renamed in place is not found and ends in the
                                                                // deletion branch.
                                                                sRelativeUrl = sRelativeUrl.Replace(tListItemName, "");
                                                                CamlQuery oCamlQuery = new CamlQuery();
                                                                if (sRelativeUrl != "")
                                                                {
                                                                    oCamlQuery.FolderServerRelativeUrl = sRelativeUrl;
                                                                }
                                                                String camlQuery = "<View><Query><Where><Eq><FieldRef Name='FileLeafRef' /><Value Type='Text'>" + System.Security.SecurityElement.Escape(tListItemName) + "</Value></Eq></Where></Query></View>";
                                                                oCamlQuery.ViewXml = camlQuery;
                                                                var getListItems = listRecords.GetItems(oCamlQuery);
                                                                Cont.Load(getListItems);
                                                                Cont.ExecuteQuery();

                                                                if (getListItems.Count > 0)
                                                                    targetListItem = getListItems.First();
                                                                else
                                                                {
                                                                    String sqlCommand = "DELETE FROM [tblOneDriveSensitiveData] WHERE AbsolutePath = @AbsolutePath";
                                                                    ExecuteCommand(sqlCommand, new SqlParameter("@AbsolutePath", tAbsolutePath));

                                                                    logError(nProfileId, CentralAdminURL, "RCOD", tAbsolutePath, tListItemName, tListItemId, siteUrl, tWebURL,
                                                                            tListName, "", "", "Could not reclassify: Object could not be found", "Low");
                                                                    continue;
                                                                }
                                                            }

                                                            // Derives the name to compare. FileLeafRef is used
                                                            // normally, but when the text after the last dot
                                                            // parses as an integer, the Title is used instead:
                                                            // for report.17, the Title replaces the name. A name
                                                            // with no dot is tested as a whole, since
                                                            // LastIndexOf returns -1 and Substring starts at 0.
                                                            // A null Title throws and an empty one is rejected,
                                                            // both falling back to FileLeafRef.
                                                            var targetItemName = targetListItem.FieldValues["FileLeafRef"].ToString();
                                                            var extstr = targetItemName.Substring(targetItemName.LastIndexOf('.') + 1);
                                                            int n;
                                                            if (int.TryParse(extstr, out n))
                                                            {
                                                                try
                                                                {
                                                                    targetItemName = targetListItem.FieldValues["Title"].ToString();
                                                                }
                                                                catch (Exception)
                                                                {
                                                                    targetItemName = targetListItem.FieldValues["FileLeafRef"].ToString();
                                                                }
                                                                if (targetItemName == "")
                                                                {
                                                                    targetItemName = targetListItem.FieldValues["FileLeafRef"].ToString();
                                                                }
                                                            }

                                                            WriteErrorLog("ODReclassification", "Target List Item aquired :"+ targetItemName);
                                                            // The comparison ignores letter case through
                                                            // ToLower, so Report.docx matches report.DOCX. Any
                                                            // other difference means the stored object no longer
                                                            // matches the live item, so its rows are deleted, an
                                                            // error is logged and the item is skipped.
                                                            if (targetItemName.ToLower() != tListItemName.ToLower())
                                                            {
                                                                String sqlCommand = "DELETE FROM [tblOneDriveSensitiveData] WHERE AbsolutePath = @AbsolutePath";
                                                                ExecuteCommand(sqlCommand, new SqlParameter("@AbsolutePath", tAbsolutePath));

                                                                logError(nProfileId, CentralAdminURL, "RCOD", tAbsolutePath, tListItemName, tListItemId, siteUrl, tWebURL,
                                                                        tListName, "", "", "Could not reclassify: Object could not be found", "Low");
                                                                continue;
                                                            }
                                                            // From here on tListItemName holds the live name, so
                                                            // later error rows report it rather than the stored
                                                            // spelling.
                                                            tListItemName = targetItemName;

                                                            #endregion

                                                            #region Classify List Item

                                                            // These locals are filled by ClassifyListItemMain
                                                            // through its ref parameters, then read by Tagging
                                                            // and by the success and failure report writers
                                                            // below.
                                                            String sReportMessage = string.Empty;
                                                            String sFailedData = string.Empty;
                                                            String sTagString = string.Empty;
                                                            String sComplianceTag = string.Empty;
                                                            String sSensitiveDataTag = string.Empty;
                                                            Microsoft.SharePoint.Client.File targetFile = null;
                                                            String sObjectPath = string.Empty;
                                                            String sFileRelativeUrl = string.Empty;
                                                            // The component text must equal OneDrive for
                                                            // Business exactly for this flag to be set; any
                                                            // other value, including different letter case, sets
                                                            // it false.
                                                            bool bIsOneDriveForBusiness = profileDetail.Dataset.Component == "OneDrive for Business";
                                                            bool bIsReclassification = true;
                                                            ModifyDetails modifiedDetail = new ModifyDetails();
                                                            String sLastModifiedTime = string.Empty;
                                                            bool bIsTagRequired = true;
                                                            // Characters that mark a file-type entry as a
                                                            // wildcard pattern rather than a plain extension.
                                                            string WildCardString = "&?[]!-#*%";
                                                            List<String> wildCardMasks = new List<string>();
                                                            List<String> fileExtensions = new List<string>();

                                                            // Extension lists are built only for the two
                                                            // selective modes. In any other mode fileExtensions
                                                            // stays empty, and the include and exclude checks
                                                            // below are never reached.
                                                            if (profileDetail.FileMask.Mode == "Include Selected" || profileDetail.FileMask.Mode == "Exclude Selected")
                                                            {
                                                                // IndexOfAny starts at index 1, so the leading star
                                                                // of *.pdf does not make it a wildcard, while *.do?
                                                                // is one because the question mark comes later.
                                                                wildCardMasks = profileDetail.FileMask.Masks.FileTypes.FindAll(x => x.IndexOfAny(WildCardString.ToCharArray(), 1) != -1);
                                                                // Each entry is normalised to a dot-prefixed
                                                                // extension: *.pdf and .pdf both become .pdf, and
                                                                // pdf becomes .pdf.
                                                                foreach (string fileType in profileDetail.FileMask.Masks.FileTypes)
                                                                {
                                                                    if (fileType.StartsWith("*."))
                                                                    {
                                                                        fileExtensions.Add(fileType.TrimStart('*'));
                                                                    }
                                                                    else if (fileType.StartsWith("."))
                                                                    {
                                                                        fileExtensions.Add(fileType);
                                                                    }
                                                                    else
                                                                    {
                                                                        fileExtensions.Add("." + fileType);
                                                                    }
                                                                }
                                                                // Except removes entries whose text equals a
                                                                // wildcard entry as written, and also collapses
                                                                // duplicate extensions into one.
                                                                fileExtensions = fileExtensions.Except(wildCardMasks).ToList();
                                                            }

                                                            // Extensions treated as images. When the profile has
                                                            // OCR disabled, items with any of these extensions
                                                            // are skipped without being classified.
                                                            List<String> imageExtensions = new List<string>();
                                                            imageExtensions.Add(".png");
                                                            imageExtensions.Add(".jpg");
                                                            imageExtensions.Add(".bmp");
                                                            imageExtensions.Add(".tif");
                                                            imageExtensions.Add(".gif");
                                                            imageExtensions.Add(".ico");
                                                            imageExtensions.Add(".tga");
                                                            imageExtensions.Add(".pcx");
                                                            imageExtensions.Add(".wbmp");
                                                            imageExtensions.Add(".wmf");
                                                            imageExtensions.Add(".jp2");
                                                            imageExtensions.Add(".jpc");
                                                            imageExtensions.Add(".pgx");
                                                            imageExtensions.Add(".pnm");
                                                            imageExtensions.Add(".ras");
                                                            imageExtensions.Add(".mng");
                                                            imageExtensions.Add(".ska");
                                                            imageExtensions.Add(".raw");
                                                            imageExtensions.Add(".psd");
                                                            imageExtensions.Add(".tiff");
                                                            imageExtensions.Add(".jpeg");
                                                            imageExtensions.Add(".pcx");
                                                            imageExtensions.Add(".ska");
                                                            imageExtensions.Add(".emf");

                                                            // FileRef supplies the extension used by the
                                                            // filters. A FileRef with no dot makes Substring
                                                            // throw, and the per-item catch reports the item as
                                                            // not found.
                                                            String sFileRef = targetListItem.FieldValues["FileRef"].ToString();
                                                            if (!string.IsNullOrEmpty(sFileRef))
                                                            {
                                                                // sFileType keeps the dot for comparison with
                                                                // fileExtensions, and sExtension drops it only to
                                                                // test for a numeric suffix. An item ending in .3
                                                                // therefore bypasses the include and exclude rules,
                                                                // but not the image rule.
                                                                String sFileType = sFileRef.Substring(sFileRef.LastIndexOf('.')).ToLower();
                                                                String sExtension = sFileRef.Substring(sFileRef.LastIndexOf('.') + 1).ToLower();
                                                                int nExtension;
                                                                if (!int.TryParse(sExtension, out nExtension))
                                                                {
                                                                    // Include mode skips any item whose extension is not
                                                                    // listed, and Exclude mode skips any item whose
                                                                    // extension is listed; comparisons ignore letter
                                                                    // case. A skip uses continue, so nothing is written
                                                                    // to the database or the error table for that item.
                                                                    if (profileDetail.FileMask.Mode == "Include Selected")
                                                                    {
                                                                        if (fileExtensions.FindIndex(x => x.Equals(sFileType, StringComparison.OrdinalIgnoreCase)) == -1)
                                                                        {
                                                                            continue;
                                                                        }
                                                                    }
                                                                    else if (profileDetail.FileMask.Mode == "Exclude Selected")
                                                                    {
                                                                        if (fileExtensions.FindIndex(x => x.Equals(sFileType, StringComparison.OrdinalIgnoreCase)) != -1)
                                                                        {
                                                                            continue;
                                                                        }
                                                                    }
                                                                }
                                                                // With OCR disabled, image files are skipped
                                                                // silently, whatever the mask mode, and their stored
                                                                // rows are left unchanged.
                                                                if (profileDetail.FileMask.OCREnabled == 0)
                                                                {
                                                                    if (imageExtensions.FindIndex(x => x.Equals(sFileType, StringComparison.OrdinalIgnoreCase)) != -1)
                                                                    {
                                                                        continue;
                                                                    }
                                                                }
                                                            }

                                                            List<String> complianceTypes = new List<string>();
                                                            List<String> sensitiveDataDetails = new List<string>();
                                                            // ClassifyListItemMain receives the filtered
                                                            // columns, the profile, the shared DataDiscovery
                                                            // engine and the loaded context, list, item and web.
                                                            // It returns the classification details and fills
                                                            // the ref outputs that tagging and reporting read
                                                            // next. The per-site engine is passed by ref, so the
                                                            // same instance serves every item of the site.
                                                            existingClassificationTypeDetails = objODClassifier.ClassifyListItemMain(columnNameToBeValidate, bIsOneDriveForBusiness, profileDetail, ref objDDClassifier, Cont,
                                                                listRecords, targetListItem, webRecord, siteUrl, bIsReclassification, ref sReportMessage, ref sFailedData, ref targetFile, ref targetItemName,
                                                                ref sObjectPath, ref sFileRelativeUrl, ref sLastModifiedTime, ref modifiedDetail, ref bIsTagRequired, ref complianceTypes, ref sensitiveDataDetails);
                                                            WriteErrorLog("ODReclassification", "tag created");
                                                            columnNameToBeValidate.Clear();

                                                            // A non-empty result means the item still holds
                                                            // sensitive data and is re-tagged. An empty one
                                                            // means nothing was found, so its rows are removed
                                                            // from tblOneDriveSensitiveData.
                                                            if (existingClassificationTypeDetails.Count != 0)
                                                            {
                                                                Tagging tagging = new Tagging();
                                                                try
                                                                {
                                                                    // Three strings are built: the classification tag,
                                                                    // the compliance tag from complianceTypes, and a
                                                                    // sensitive-data tag used only in the success
                                                                    // report. The item is tagged only when the first two
                                                                    // are non-empty. Otherwise nothing is tagged,
                                                                    // recorded or logged as an error for it, and its
                                                                    // rows stay as they were.
                                                                    sTagString = tagging.GetTagString(existingClassificationTypeDetails, false);
                                                                    sComplianceTag = tagging.GetComplianceTag(complianceTypes);
                                                                    sSensitiveDataTag = tagging.GetTagString(sensitiveDataDetails, true);
                                                                    if (!string.IsNullOrEmpty(sTagString) && !string.IsNullOrEmpty(sComplianceTag))
                                                                    {
                                                                        if (tagging.TagObject(bIsOneDriveForBusiness, profileDetail, Cont, listRecords, targetListItem, targetItemName, sObjectPath, webRecord, siteUrl,
                                                                            sTagString, sLastModifiedTime, modifiedDetail, bIsReclassification, sComplianceTag))
                                                                        {
                                                                            SuccessDataTable successData = new SuccessDataTable();
                                                                            // The reported path is the exact site of the site
                                                                            // collection plus sFileRelativeUrl, with the last
                                                                            // path segment replaced by targetItemName. For
                                                                            // example, .../Docs/a.docx with the name b.docx
                                                                            // becomes .../Docs/b.docx. A path with no slash
                                                                            // keeps its full text.
                                                                            String sAbsolutePath = objODClassifier.GetExactSite(siteUrl);
                                                                            sAbsolutePath += sFileRelativeUrl;
                                                                            if (targetItemName != "")
                                                                            {
                                                                                if (sAbsolutePath.LastIndexOf('/') != -1)
                                                                                {
                                                                                    sAbsolutePath = sAbsolutePath.Substring(0, sAbsolutePath.LastIndexOf('/') + 1);
                                                                                    sAbsolutePath += targetItemName;
                                                                                }
                                                                            }
                                                                            // Read from the first share folder. The profile is
                                                                            // known to have at least one, since a share folder
                                                                            // matched this site before the connection was made.
                                                                            successData.CentralAdminURL = profileDetail.Dataset.Sharefolders[0].Server;
                                                                            successData.DataOwner = "NA";
                                                                            successData.Confidence = "Low";
                                                                            successData.ProfileId = profileDetail.ProfileID;
                                                                            successData.LastModifiedTime = sLastModifiedTime;
                                                                            successData.AbsolutePath = sAbsolutePath;
                                                                            successData.ListItemName = targetItemName;
                                                                            successData.ListItemId = targetListItem.Id;
                                                                            successData.UserAccountURL = siteUrl;
                                                                            successData.WebURL = webRecord.ServerRelativeUrl;
                                                                            successData.ListName = listRecords.Title;
                                                                            DateTime classifyTime = DateTime.Now;
                                                                            // Same year-month-day hour:minute:second text format
                                                                            // as logError, taken from the local time when the
                                                                            // item was tagged.
                                                                            successData.LastClassifyTime = classifyTime.ToString("yyyy") + "-" + classifyTime.ToString("MM") + "-" + classifyTime.ToString("dd") + " " +
                                                                                classifyTime.ToString("HH") + ":" + classifyTime.ToString("mm") + ":" + classifyTime.ToString("ss");
                                                                            successData.ObjectType = "File";
                                                                            // The success record and sensitive-data tag are
                                                                            // handed to SuccessDataTable handling, with
                                                                            // sReportMessage passed by ref. Whatever that string
                                                                            // holds afterwards is flushed to a file below.
                                                                            objODClassifier.SuccessReportTempfuntionForDB(successData, sSensitiveDataTag, ref sReportMessage);
                                                                            WriteErrorLog("ODReclassification", "Reclassification data saved in local folder");
                                                                        }
                                                                        else
                                                                        {
                                                                            // TagObject returning false is reported as an access
                                                                            // failure. Unlike the not-found cases, the stored
                                                                            // rows are kept and no report text is written.
                                                                            logError(nProfileId, CentralAdminURL, "RCOD", tAbsolutePath, tListItemName, tListItemId, siteUrl, tWebURL,
                                                                                    tListName, "", "", "Could not reclassify: Object could not be accessed", "Low");
                                                                            continue;
                                                                        }
                                                                    }
                                                                }
                                                                finally
                                                                {
                                                                    if (tagging != null)
                                                                    {
                                                                        tagging.Dispose();
                                                                    }
                                                                }
                                                            }
                                                            else
                                                            {
                                                                // Nothing sensitive was found, so every row for this
                                                                // path is removed. No success record or error row is
                                                                // written for the item.
                                                                String sqlCommand = "DELETE FROM [tblOneDriveSensitiveData] WHERE AbsolutePath = @AbsolutePath";
                                                                ExecuteCommand(sqlCommand, new SqlParameter("@AbsolutePath", tAbsolutePath));
                                                            }

                                                            #endregion

                                                            // Report text is flushed after every item to a .tmp
                                                            // file associated with the profile name, then
                                                            // cleared so the next item starts empty. Where the
                                                            // file goes is decided by OneDriveDbManager.
                                                            if (!string.IsNullOrEmpty(sReportMessage))
                                                            {
                                                                OneDriveDbManager.LoadOneDriveSuccessDataIntoFile(sReportMessage, profileDetail.Name, ".tmp");
                                                                sReportMessage = string.Empty;
                                                                WriteErrorLog("ODReclassification", "Success records processed");
                                                            }
                                                            // Failure text collected by ClassifyListItemMain is
                                                            // flushed the same way, independently of the success
                                                            // text.
                                                            if (!string.IsNullOrEmpty(sFailedData))
                                                            {
                                                                DAL.OneDriveDbManager.LoadOneDriveFailedDataIntoFile(sFailedData, profileDetail.Name, ".tmp");
                                                                sFailedData = string.Empty;
                                                                WriteErrorLog("ODReclassification", "Failed records processed");
                                                            }
                                                        }
                                                        else
                                                        {
                                                            // Logged without deleting rows, since the item's
                                                            // state on the server is unknown.
                                                            logError(nProfileId, CentralAdminURL, "RCOD", tAbsolutePath, tListItemName, tListItemId, siteUrl, tWebURL,
                                                                        tListName, "", "", "Could not reclassify: Cannot retrieve list item", "Low");
                                                        }
                                                    }
                                                    catch (Exception taggingException)
                                                    {
                                                        // Any exception while handling one object ends only
                                                        // that object. The message goes to the text log, and
                                                        // a message containing Item does not exist also
                                                        // deletes the object's rows. An RCOD error is then
                                                        // always recorded, worded as not found whatever the
                                                        // actual cause.
                                                        WriteErrorLog("ODReclassification", "Error " + taggingException.Message);
                                                        if (taggingException.Message.Contains("Item does not exist"))
                                                        {
                                                            String sqlCommand = "DELETE FROM [tblOneDriveSensitiveData] WHERE AbsolutePath = @AbsolutePath";
                                                            ExecuteCommand(sqlCommand, new SqlParameter("@AbsolutePath", tAbsolutePath));
                                                        }

                                                        logError(nProfileId, CentralAdminURL, "RCOD", tAbsolutePath, tListItemName, tListItemId, siteUrl, tWebURL,
                                                                tListName, "", "", "Could not reclassify: Object could not be found", "Low");
                                                    }
                                                }
                                            }
                                            finally
                                            {
                                                // Disposed after all objects of the site, before the
                                                // context, whether the loop finished or threw.
                                                if (objODClassifier != null)
                                                {
                                                    objODClassifier.Dispose();
                                                }
                                            }
                                        }
                                        finally
                                        {
                                            // Runs even when the first connection query fails, so
                                            // each site group starts with a new context and a new
                                            // DataDiscovery engine.
                                            if (Cont != null)
                                            {
                                                Cont.Dispose();
                                            }
                                            objDDClassifier.Dispose();
                                        }
                                    }
                                }
                                else
                                {
                                    // No profile selects this site collection. Every object is
                                    // reported with a No matching profile found error, and its
                                    // rows are left in place.
                                    var groupvaluesResult = webGroupedValues.ToList()
                                                                    .GroupBy(x => x.AbsolutePath);
                                    WriteErrorLog("ODReclassification", "No profile found with the same id or with the same site collection selected");

                                    foreach (IGrouping<string, ODDeclassification> groupValue in groupvaluesResult)
                                    {


                                        #region Set Info for sensitive data to be inserted in CA Database.

                                        String tWebURL = groupValue.ElementAt(0).WebURL;
                                        String tListName = groupValue.ElementAt(0).ListName;
                                        int tListItemId = groupValue.ElementAt(0).ListItemId;
                                        String tAbsolutePath = groupValue.ElementAt(0).AbsolutePath;

                                        String tListItemName = groupValue.ElementAt(0).ListItemName;

                                        #endregion

                                        logError(nProfileId, CentralAdminURL, "RCOD", tAbsolutePath, tListItemName, tListItemId, siteUrl, tWebURL,
                                        tListName, "", "", "Could not reclassify: No matching profile found", "Low");
                                    }
                                }
                            }
                            catch (Exception siteCollectionEx)
                            {
                                // Catches failures that escape the per-item handler, such as
                                // connection or authentication errors on the first ExecuteQuery or
                                // an exception from building the profile list. Every object of the
                                // site gets one error row. A message naming an unreachable site or
                                // a remote-server error gets a fixed text; any other message is
                                // copied into the error.
                                var groupvaluesResult = webGroupedValues.ToList()
                                                                .GroupBy(x => x.AbsolutePath);

                                foreach (IGrouping<string, ODDeclassification> groupValue in groupvaluesResult)
                                {


                                    #region Set Info for sensitive data to be inserted in CA Database.

                                    String tWebURL = groupValue.ElementAt(0).WebURL;
                                    String tListName = groupValue.ElementAt(0).ListName;
                                    int tListItemId = groupValue.ElementAt(0).ListItemId;
                                    String tAbsolutePath = groupValue.ElementAt(0).AbsolutePath;

                                    String tListItemName = groupValue.ElementAt(0).ListItemName;

                                    #endregion

                                    if (siteCollectionEx.Message.Contains("Cannot contact site") || siteCollectionEx.Message.Contains("The remote server returned an error"))
                                    {
                                        logError(nProfileId, CentralAdminURL, "RCOD", tAbsolutePath, tListItemName, tListItemId, siteUrl, tWebURL,
                                        tListName, "", "", "Could not reclassify: could not contact the specified site", "Low");
                                    }
                                    else
                                    {
                                        logError(nProfileId, CentralAdminURL, "RCOD", tAbsolutePath, tListItemName, tListItemId, siteUrl, tWebURL,
                                        tListName, "", "", "Could not reclassify: " + siteCollectionEx.Message, "Low");
                                    }
                                }
                            }
                        }
                        catch (Exception ProfileMatchException)
                        {
                            // A second layer with the same reporting rules. It receives any
                            // exception thrown by the inner catch block itself, so that failure
                            // still produces error rows for this site and the loop continues with
                            // the remaining site collections.
                            var groupvaluesResult = webGroupedValues.ToList()
                                                                .GroupBy(x => x.AbsolutePath);

                            foreach (IGrouping<string, ODDeclassification> groupValue in groupvaluesResult)
                            {


                                #region Set Info for sensitive data to be inserted in CA Database.

                                String tWebURL = groupValue.ElementAt(0).WebURL;
                                String tListName = groupValue.ElementAt(0).ListName;
                                int tListItemId = groupValue.ElementAt(0).ListItemId;
                                String tAbsolutePath = groupValue.ElementAt(0).AbsolutePath;

                                String tListItemName = groupValue.ElementAt(0).ListItemName;

                                #endregion

                                if (ProfileMatchException.Message.Contains("Cannot contact site") || ProfileMatchException.Message.Contains("The remote server returned an error"))
                                {
                                    logError(nProfileId, CentralAdminURL, "RCOD", tAbsolutePath, tListItemName, tListItemId, siteUrl, tWebURL,
                                    tListName, "", "", "Could not reclassify: could not contact the specified site", "Low");
                                }
                                else
                                {
                                    logError(nProfileId, CentralAdminURL, "RCOD", tAbsolutePath, tListItemName, tListItemId, siteUrl, tWebURL,
                                    tListName, "", "", "Could not reclassify: " + ProfileMatchException.Message, "Low");
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Reached only for failures outside the per-site handlers, such as a null input
                // list or a non-numeric profile ID. Site groups not yet processed are then
                // skipped, with only a text log entry.
                WriteErrorLog("ODReclassification", "Error " + e.Message);
            }
            WriteErrorLog("ODReclassification", "Function Exit");

            // Forces a full, blocking garbage collection once per call, after all contexts and
            // classifiers have been disposed.
            GC.Collect();
        }

        #endregion SharePoint Reclassification

        #region DeClassification

        /// <summary>
        /// Removes the classification types named by the input rows from each item's stored tags.
        /// Findings are grouped by site collection, and a profile selecting the site is found,
        /// falling back to any profile that selects it. For each AbsolutePath the live item is
        /// re-located as in ClassifySelectedOD. The item's LSTag1 pattern set loses every pattern
        /// whose name matches a row's ContentType, LSTag4 is rebuilt from what remains, and LSTag3
        /// is incremented. The tblOneDriveSensitiveData row is then updated, or deleted when
        /// nothing remains; failures become DCOD error rows.
        /// </summary>
        public void DeClassifyOD(List<ODDeclassification> pODDeclassificationDetail, Lazy<List<Profile>> pProfileList)
        {
            try
            {
                WriteErrorLog("ODDeclassification", "Declassification function entered");
                // Unlike reclassification, no DataDiscovery engine is created. Only the tags
                // already stored on the item are read and rewritten.
                if (pODDeclassificationDetail.Count > 0)
                {
                    WriteErrorLog("ODDeclassification", "Profile ID: " + pODDeclassificationDetail.FirstOrDefault().ProfileId + " and Object Count: " + pODDeclassificationDetail.Count.ToString());
                    // Get List of Found Objects under the same site collection
                    IEnumerable<IGrouping<string, ODDeclassification>> siteCollectionGroups = pODDeclassificationDetail.ToList()
                                                                .GroupBy(x => x.SiteCollectionURL);

                    // Use this group by data for further process
                    foreach (IGrouping<string, ODDeclassification> siteCollectionGroup in siteCollectionGroups)
                    {

                        #region Build List of sites

                        String siteUrl = siteCollectionGroup.FirstOrDefault().SiteCollectionURL;
                        WriteErrorLog("ODDeclassification", "Site Collection URL: " + siteUrl);
                        WriteErrorLog("ODDeclassification", "Objects under the above Site Collection: " + siteCollectionGroup.Count().ToString());
                        // As in ClassifySelectedOD, the profile ID and CentralAdminURL come from
                        // the first entry of the whole input. A non-numeric ID throws outside the
                        // per-site handlers and ends the run.
                        String CentralAdminURL = pODDeclassificationDetail.FirstOrDefault().CentralAdminURL;
                        String sProfileId = pODDeclassificationDetail.FirstOrDefault().ProfileId;
                        int nProfileId = int.Parse(sProfileId);
                        bool bIsProfileFoundForSiteCollection = false;
                        List<ODDeclassification> webGroupedValues = new List<ODDeclassification>();

                        for (int i = 0; i < siteCollectionGroup.Count(); i++)
                        {
                            ODDeclassification item = new ODDeclassification();
                            item.ContentType = siteCollectionGroup.ElementAt(i).ContentType;
                            item.ListItemId = siteCollectionGroup.ElementAt(i).ListItemId;
                            item.ListName = siteCollectionGroup.ElementAt(i).ListName;
                            item.ProfileId = siteCollectionGroup.ElementAt(i).ProfileId;
                            item.SiteCollectionURL = siteCollectionGroup.ElementAt(i).SiteCollectionURL;
                            item.WebURL = siteCollectionGroup.ElementAt(i).WebURL;
                            item.AbsolutePath = siteCollectionGroup.ElementAt(i).AbsolutePath;
                            item.CentralAdminURL = siteCollectionGroup.ElementAt(i).CentralAdminURL;
                            item.ObjectName = siteCollectionGroup.ElementAt(i).ObjectName;
                            item.ObjectType = siteCollectionGroup.ElementAt(i).ObjectType;
                            item.ListItemName = siteCollectionGroup.ElementAt(i).ListItemName;
                            webGroupedValues.Add(item);
                        }


                        #endregion

                        try
                        {
                            try
                            {
                                #region Match Profile From Profile List

                                var profileDetailsList = pProfileList.Value.AsEnumerable().Where(profile => profile.ProfileID == nProfileId);
                                Profile profileDetail = profileDetailsList.FirstOrDefault();
                                if (profileDetail != null)
                                {
                                    var selectedFolderPath = profileDetail.Dataset.Sharefolders.Where(x => x.FolderPath.Equals(siteUrl))
                                                       .Where(y => y.SiteCollectionSelected == 1);
                                    if (selectedFolderPath.Count() != 0)
                                    {
                                        bIsProfileFoundForSiteCollection = true;
                                        WriteErrorLog("ODDeclassification", "Profile found with site collection selected in it");
                                    }
                                }

                                // Fallback: the first profile in list order with a share folder
                                // equal to this site URL and SiteCollectionSelected equal to 1 is
                                // used. nProfileId is not changed, so error rows still carry the
                                // requested ID while the fallback profile's credentials and
                                // templates are applied.
                                if (!bIsProfileFoundForSiteCollection)
                                {
                                    var profileResults = from profile in pProfileList.Value.AsEnumerable()
                                                         select profile;
                                    WriteErrorLog("ODDeclassification", "Profile with above ID and site collection selected not found. Fetching in other profiles");
                                    foreach (var profileResult in profileResults)
                                    {
                                        // Once a profile is found, the else branch leaves the
                                        // outer loop; the inner break only stops scanning the
                                        // current profile's folders.
                                        if (!bIsProfileFoundForSiteCollection)
                                        {
                                            foreach (var folder in profileResult.Dataset.Sharefolders)
                                            {
                                                if (folder.FolderPath == siteUrl && folder.SiteCollectionSelected == 1)
                                                {
                                                    profileDetail = profileResult;
                                                    bIsProfileFoundForSiteCollection = true;
                                                    WriteErrorLog("ODDeclassification", "Site collection selected in another profile with ID: " + profileResult.ProfileID.ToString());
                                                    break;
                                                }
                                            }
                                        }
                                        else
                                        { break; }
                                    }
                                }

                                #endregion

                                if (bIsProfileFoundForSiteCollection)
                                {
                                    WriteErrorLog("ODDeclassification", "Profile matched");
                                    #region Connect to SharePoint Site

                                    // Credentials come from whichever profile matched, which may
                                    // be the fallback one.
                                    string LoginName = profileDetail.Dataset.Username;
                                    string Password = "";
                                    // Same fallback as in reclassification: a FormatException with
                                    // one of these messages means the stored password is used
                                    // as-is, and any other failure leaves it empty.
                                    try
                                    {
                                        Password = DecryptString(profileDetail.Dataset.Password);
                                    }
                                    catch (Exception e)
                                    {
                                        if (e.Message.Contains("Could not find any recognizable digits.") || e.Message.Contains("Additional non-parsable characters"))
                                        {
                                            Password = profileDetail.Dataset.Password;
                                        }
                                    }
                                    SPCredentials cred = new SPCredentials();
                                    cred.Site = siteUrl;
                                    cred.UserName = LoginName;
                                    cred.Password = Password;
                                    var Cont = new ClientContext(siteUrl);

                                    #endregion

                                    try
                                    {
                                        // Site, root web and subwebs are loaded in one round trip.
                                        // A failure here goes to the site-level catch, which
                                        // reports every object of this site collection.
                                        Cont.Credentials = CredentialHelper.GetCredentials(cred);
                                        var sitecontext = Cont.Site;
                                        var rootweb = sitecontext.RootWeb;
                                        Cont.Load(sitecontext);
                                        Cont.Load(rootweb);
                                        var allsubwebs = rootweb.Webs;
                                        Cont.Load(allsubwebs);
                                        Cont.ExecuteQuery();

                                        WriteErrorLog("ODDeclassification", "Context created with credentials");

                                        // Each distinct AbsolutePath is one object. All its rows
                                        // are kept in the group, because their ContentType values
                                        // list the types to remove.
                                        var group_byListItem = webGroupedValues.ToList()
                                                           .GroupBy(x => x.AbsolutePath);
                                        foreach (IGrouping<string, ODDeclassification> groupValue in group_byListItem)
                                        {


                                            #region Set Info for sensitive data to be inserted in CA Database.

                                            // The stored location of the object, used for the
                                            // lookups and for every error row. tListItemName is
                                            // replaced by the live name once the item is
                                            // confirmed.
                                            String tWebURL = groupValue.ElementAt(0).WebURL;
                                            String tListName = groupValue.ElementAt(0).ListName;
                                            int tListItemId = groupValue.ElementAt(0).ListItemId;
                                            String tAbsolutePath = groupValue.ElementAt(0).AbsolutePath;
                                            
                                            String tListItemName = groupValue.ElementAt(0).ListItemName;

                                            #endregion

                                            WriteErrorLog("ODDeclassification", "Declassifying: " + tListItemName);
                                            try
                                            {

                                                // Web and list are each fetched with their own
                                                // ExecuteQuery. A missing web or a list with a
                                                // changed title throws at that step into the
                                                // per-item catch.
                                                var webRecord = sitecontext.OpenWeb(tWebURL);
                                                Cont.Load(webRecord);
                                                Cont.ExecuteQuery();

                                                #region Fetch List Record

                                                var listRecords = webRecord.Lists.GetByTitle(tListName);
                                                Cont.Load(listRecords);
                                                Cont.ExecuteQuery();

                                                #endregion

                                                #region Get List Item by List Item ID

                                                ListItem targetListItem = null;

                                                // As in reclassification, the proxy is assigned
                                                // before ExecuteQuery, so only Item does not exist
                                                // starts the name search. Other errors leave a
                                                // non-null, unloaded item whose reload below throws
                                                // again.
                                                try
                                                {
                                                    targetListItem = listRecords.GetItemById(tListItemId);
                                                    Cont.Load(targetListItem);
                                                    Cont.ExecuteQuery();
                                                }
                                                catch (Exception x)
                                                {

                                                    if (x.Message.Contains("Item does not exist"))
                                                    {
                                                        WriteErrorLog("ODDeclassification", "List Item does not exist with same ID");
                                                        #region Get List Item by Name

                                                        String sRelativeUrl = "";
                                                        // The stored path, minus GetExactSite's text, is
                                                        // probed on the context's web; only a not found
                                                        // message proves the object is gone.
                                                        try
                                                        {
                                                            OneDriveClassification objODClassification = new OneDriveClassification();

                                                            try
                                                            {
                                                                String sStoredSite = objODClassification.GetExactSite(tAbsolutePath);
                                                                sRelativeUrl = tAbsolutePath.Replace(sStoredSite, "");

                                                                Cont.Web.GetFileByServerRelativeUrl(sRelativeUrl);
                                                                Cont.ExecuteQuery();
                                                            }
                                                            finally
                                                            {
                                                                if (objODClassification != null)
                                                                {
                                                                    objODClassification.Dispose();
                                                                }
                                                            }
                                                        }
                                                        catch (Exception web)
                                                        {
                                                            if (web.Message.Contains("not found"))
                                                            {
                                                                WriteErrorLog("ODDeclassification", "List Item does not exist with same ID or name");
                                                                String sqlCommand = "DELETE FROM [tblOneDriveSensitiveData] WHERE AbsolutePath = @AbsolutePath";
                                                                ExecuteCommand(sqlCommand, new SqlParameter("@AbsolutePath", tAbsolutePath));

                                                                logError(nProfileId, CentralAdminURL, "DCOD", tAbsolutePath, tListItemName, tListItemId, siteUrl, tWebURL,
                                                                        tListName, "", "", "Could not declassify: Object could not be found", "Low");
                                                                continue;
                                                            }
                                                        }
                                                        // Folder URL derived by removing the stored name; an
                                                        // empty result searches the list root.
                                                        sRelativeUrl = sRelativeUrl.Replace(tListItemName, "");
                                                        CamlQuery oCamlQuery = new CamlQuery();
                                                        if (sRelativeUrl != "")
                                                        {
                                                            oCamlQuery.FolderServerRelativeUrl = sRelativeUrl;
                                                        }
                                                        // Exact, escaped match on the stored file name; the
                                                        // first match replaces targetListItem, and none
                                                        // means the rows are deleted.
                                                        String camlQuery = "<View><Query><Where><Eq><FieldRef Name='FileLeafRef' /><Value Type='Text'>" + System.Security.SecurityElement.Escape(tListItemName) + "</Value></Eq></Where></Query></View>";
                                                        oCamlQuery.ViewXml = camlQuery;
                                                        var getListItems = listRecords.GetItems(oCamlQuery);

                                                        Cont.Load(getListItems);
                                                        Cont.ExecuteQuery();

                                                        if (getListItems.Count > 0)
                                                            targetListItem = getListItems.First();
                                                        else
                                                        {
                                                            WriteErrorLog("ODDeclassification", "List Item does not exist with same ID or name");
                                                            String sqlCommand = "DELETE FROM [tblOneDriveSensitiveData] WHERE AbsolutePath = @AbsolutePath";
                                                            ExecuteCommand(sqlCommand, new SqlParameter("@AbsolutePath", tAbsolutePath));
                                                            logError(nProfileId, CentralAdminURL, "DCOD", tAbsolutePath, tListItemName, tListItemId, siteUrl, tWebURL,
                                                                    tListName, "", "", "Could not declassify: Object could not be found", "Low");
                                                            continue;
                                                        }

                                                        #endregion
                                                    }
                                                }

                                                #endregion
                                                if (targetListItem != null)
                                                {
                                                    // Reloading confirms the item and brings FileRef,
                                                    // FileLeafRef, Title and the tag fields into
                                                    // FieldValues.
                                                    Cont.Load(targetListItem);
                                                    Cont.ExecuteQuery();
                                                    WriteErrorLog("ODDeclassification", "Target List Item id Exists");

                                                    // Used only to resolve the exact site for the path
                                                    // comparison; the probe below uses its own instance,
                                                    // disposed straight after.
                                                    OneDriveClassification objODClassification = new OneDriveClassification();
                                                    try
                                                    {
                                                        #region Match List Item with target Where Name may have be changed

                                                        var fileRef = targetListItem.FieldValues["FileRef"].ToString();
                                                        var sExactSite = objODClassification.GetExactSite(tAbsolutePath);

                                                        // Same comparison as in reclassification: the live
                                                        // path is the exact site plus FileRef, with the leaf
                                                        // name swapped for the Title when only the live path
                                                        // contains _.
                                                        var absPath = sExactSite + fileRef;
                                                        if (absPath.Contains("_.") && !tAbsolutePath.Contains("_."))
                                                        {
                                                            var fileLeaf = targetListItem.FieldValues["FileLeafRef"].ToString();
                                                            var titleFile = targetListItem.FieldValues["Title"].ToString();
                                                            absPath = absPath.Replace(fileLeaf, titleFile);
                                                        }
                                                        // A differing path triggers the same probe and name
                                                        // search as a missing ID, and a hit replaces
                                                        // targetListItem.
                                                        if (absPath != tAbsolutePath)
                                                        {
                                                            WriteErrorLog("ODDeclassification", "List Item may have been moved or renamed");
                                                            String sRelativeUrl = "";
                                                            try
                                                            {
                                                                OneDriveClassification objODPathClassification = new OneDriveClassification();

                                                                try
                                                                {
                                                                    String sStoredSite = objODPathClassification.GetExactSite(tAbsolutePath);
                                                                    sRelativeUrl = tAbsolutePath.Replace(sStoredSite, "");

                                                                    Cont.Web.GetFileByServerRelativeUrl(sRelativeUrl);
                                                                    Cont.ExecuteQuery();
                                                                }
                                                                finally
                                                                {
                                                                    if (objODPathClassification != null)
                                                                    {
                                                                        objODPathClassification.Dispose();
                                                                    }
                                                                }
                                                            }
                                                            catch (Exception web)
                                                            {
                                                                if (web.Message.Contains("not found"))
                                                                {
                                                                    WriteErrorLog("ODDeclassification", tListItemName+ "Item does not exist");
                                                                    String sqlCommand = "DELETE FROM [tblOneDriveSensitiveData] WHERE AbsolutePath = @AbsolutePath";
                                                                    ExecuteCommand(sqlCommand, new SqlParameter("@AbsolutePath", tAbsolutePath));
                                                                    logError(nProfileId, CentralAdminURL, "DCOD", tAbsolutePath, tListItemName, tListItemId, siteUrl, tWebURL,
                                                                        tListName, "", "", "Could not declassify: Object could not be found", "Low");
                                                                    continue;
                                                                }
                                                            }

                                                            sRelativeUrl = sRelativeUrl.Replace(tListItemName, "");
                                                            CamlQuery oCamlQuery = new CamlQuery();
                                                            if (sRelativeUrl != "")
                                                            {
                                                                oCamlQuery.FolderServerRelativeUrl = sRelativeUrl;
                                                            }
                                                            String camlQuery = "<View><Query><Where><Eq><FieldRef Name='FileLeafRef' /><Value Type='Text'>" + System.Security.SecurityElement.Escape(tListItemName) + "</Value></Eq></Where></Query></View>";
                                                            oCamlQuery.ViewXml = camlQuery;
                                                            var getListItems = listRecords.GetItems(oCamlQuery);
                                                            Cont.Load(getListItems);
                                                            Cont.ExecuteQuery();

                                                            if (getListItems.Count > 0)
                                                                targetListItem = getListItems.First();
                                                            else
                                                            {
                                                                WriteErrorLog("ODDeclassification", "List Item does not exist with same ID or name");
                                                                String sqlCommand = "DELETE FROM [tblOneDriveSensitiveData] WHERE AbsolutePath = @AbsolutePath";
                                                                ExecuteCommand(sqlCommand, new SqlParameter("@AbsolutePath", tAbsolutePath));

                                                                logError(nProfileId, CentralAdminURL, "DCOD", tAbsolutePath, tListItemName, tListItemId, siteUrl, tWebURL,
                                                                        tListName, "", "", "Could not declassify: Object could not be found", "Low");
                                                                continue;
                                                            }
                                                        }

                                                        // Same name rule as in reclassification: the Title
                                                        // replaces a FileLeafRef whose text after the last
                                                        // dot is an integer, unless the Title is null or
                                                        // empty.
                                                        var targetItemName = targetListItem.FieldValues["FileLeafRef"].ToString();
                                                        var extstr = targetItemName.Substring(targetItemName.LastIndexOf('.')+1);
                                                        int n;
                                                        if (int.TryParse(extstr, out n))
                                                        {
                                                            try
                                                            {
                                                                targetItemName = targetListItem.FieldValues["Title"].ToString();
                                                            }
                                                            catch (Exception)
                                                            {
                                                                targetItemName = targetListItem.FieldValues["FileLeafRef"].ToString();
                                                            }
                                                            if (targetItemName == "")
                                                            {
                                                                targetItemName = targetListItem.FieldValues["FileLeafRef"].ToString();
                                                            }
                                                        }
                                                        WriteErrorLog("ODDeclassification", "List Item aquired: " + targetItemName);
                                                        // Compared without regard to letter case. Any other
                                                        // difference deletes the stored rows and logs the
                                                        // object as not found.
                                                        if (targetItemName.ToLower() != tListItemName.ToLower())
                                                        {
                                                            String sqlCommand = "DELETE FROM [tblOneDriveSensitiveData] WHERE AbsolutePath = @AbsolutePath";
                                                            ExecuteCommand(sqlCommand, new SqlParameter("@AbsolutePath", tAbsolutePath));
                                                            logError(nProfileId, CentralAdminURL, "DCOD", tAbsolutePath, tListItemName, tListItemId, siteUrl, tWebURL,
                                                                        tListName, "", "", "Could not declassify: Object could not be found", "Low");
                                                            continue;
                                                        }
                                                        tListItemName = targetItemName;

                                                        #endregion

                                                        #region Count Sensitive information type instance
                                                        // Every row under this path contributes its
                                                        // ContentType. These names are the patterns removed
                                                        // from the item's tag; repeated names do no harm
                                                        // because the list is only tested for membership.
                                                        List<String> classificationTypeIn_Db = new List<String>();
                                                        foreach (ODDeclassification row in groupValue)
                                                        {
                                                            classificationTypeIn_Db.Add(row.ContentType);
                                                        }
                                                        #endregion

                                                        #region Get Existing Tag

                                                        // Disposed in the finally below, after the tags and
                                                        // database are updated or the item fails.
                                                        Tagging tagging = new Tagging();

                                                        try
                                                        {
                                                            ModifyDetails modifiedDetail = new ModifyDetails();
                                                            String mylstag1 = "";
                                                            String mylstag4 = "";
                                                            // A missing LSTag1 or LSTag4 field, or a null value
                                                            // in either, throws here. The object's rows are then
                                                            // deleted and the next object is processed, without
                                                            // any error row.
                                                            try
                                                            {
                                                                mylstag1 = targetListItem["LSTag1"].ToString();
                                                                mylstag4 = targetListItem["LSTag4"].ToString();
                                                            }
                                                            catch (Exception)
                                                            {
                                                                var sDeleteCommand = "DELETE FROM [tblOneDriveSensitiveData] WHERE AbsolutePath = @AbsolutePath";
                                                                ExecuteCommand(sDeleteCommand, new SqlParameter("@AbsolutePath", tAbsolutePath));
                                                                continue;
                                                            }
                                                            long n_fileExtraPropsCount = 0;
                                                            String sTags_fileExtraPropsCount = string.Empty;
                                                            // LSTag3 is read directly here, outside the guarded
                                                            // block above. If the field is absent, the exception
                                                            // goes to the per-item catch, which records a
                                                            // declassify failure; a field with no value counts as
                                                            // empty.
                                                            if (!string.IsNullOrEmpty(targetListItem["LSTag3"]?.ToString()))
                                                            {
                                                                sTags_fileExtraPropsCount = targetListItem["LSTag3"].ToString();
                                                                sTags_fileExtraPropsCount = tagging.GetTagsFromSP(sTags_fileExtraPropsCount);
                                                                try
                                                                {
                                                                    n_fileExtraPropsCount = (long)Convert.ToDouble(sTags_fileExtraPropsCount);
                                                                }
                                                                catch (Exception)
                                                                {
                                                                    n_fileExtraPropsCount = 0;
                                                                }
                                                            }
                                                            else
                                                            {
                                                                sTags_fileExtraPropsCount = string.Empty;
                                                            }
                                                            WriteErrorLog("ODDeclassification", "Existing Tag retrieved");

                                                            // Keeps the text from the first *ps marker onward
                                                            // and removes every closing div tag. Without the
                                                            // marker IndexOf returns -1, Substring throws, and
                                                            // the item is reported by the per-item catch.
                                                            mylstag1 = mylstag1.Substring(mylstag1.IndexOf("*ps"));
                                                            mylstag1 = mylstag1.Replace("</div>", "");
                                                            // Modified and Editor are captured before any
                                                            // change, so the SharePoint branch below can put
                                                            // them back. The casts throw if either value is
                                                            // missing or of another type.
                                                            modifiedDetail.ByTime = (DateTime)targetListItem["Modified"];
                                                            modifiedDetail.ByName = (FieldUserValue)targetListItem["Editor"];

                                                            // GeDDTag's result is the pattern-set XML that is
                                                            // deserialized below.
                                                            String gSharePointTag_PS = tagging.GeDDTag(mylstag1);

                                                            String updatedSharePointTag_PS = "";
                                                            // Requires a *crm marker in LSTag4; without it
                                                            // Substring throws into the per-item catch. The
                                                            // LSTag4 value written later is rebuilt from the
                                                            // remaining patterns.
                                                            mylstag4 = mylstag4.Substring(mylstag4.IndexOf("*crm"));
                                                            mylstag4 = mylstag4.Replace("</div>", "");
                                                            String gSharePointTag_CRM = String.Empty;


                                                            #region Prepare list of PS from Sharepoint


                                                            PatternSPDDCSet patternSet = null;

                                                            // Keyed by pattern name, so each remaining name
                                                            // contributes once to the new tag and to the totals.
                                                            var tempResultMap = new Dictionary<string, PatternElement>();
                                                            gSharePointTag_PS = gSharePointTag_PS.Replace("\n", ""); gSharePointTag_PS = gSharePointTag_PS.Replace("\r", "");
                                                            List<PatternSPDDC> patternSPDDCList = new List<PatternSPDDC>();
                                                            // The shared "ps" reader deserializes the stored
                                                            // pattern-set XML into PatternSPDDCSet. Line breaks
                                                            // are removed beforehand.
                                                            using (var reader1 = new StringReader(gSharePointTag_PS))
                                                            {
                                                                // XmlSerializer throws InvalidOperationException on
                                                                // malformed input, which sends the item to the
                                                                // per-item catch with the message in its error row.
                                                                patternSet = (PatternSPDDCSet)Tagging.PatternSetSerializer.Deserialize(reader1);
                                                                patternSPDDCList = patternSet.PatternsSP.ToList();

                                                                // first Filter the Pattern list based on Tagging results.
                                                                foreach (var cSPPDDC in patternSet.PatternsSP.ToList())
                                                                {
                                                                    // Name is compared with each ContentType exactly,
                                                                    // including letter case. patternSPDDCList and the
                                                                    // iterated sequence are separate copies made by
                                                                    // ToList, so removing during the loop is allowed.
                                                                    if (classificationTypeIn_Db.Contains(cSPPDDC.Name))
                                                                    {
                                                                        patternSPDDCList.Remove(cSPPDDC);
                                                                    }
                                                                }
                                                            }
                                                            #endregion

                                                            long monetaryTotal = 0;
                                                            long riskTotal = 0;
                                                            long countTotal = 0;
                                                            string resultingClassificationType = "";
                                                            string complianceList = "";

                                                            // Each remaining pattern gets its own PatternElement
                                                            // in the map.
                                                            foreach (var sspddc in patternSPDDCList)
                                                            {
                                                                // Unnamed patterns are dropped. For a repeated name,
                                                                // only the first entry's values count toward the tag
                                                                // and the totals.
                                                                if (!string.IsNullOrEmpty(sspddc.Name))
                                                                {
                                                                    PatternElement tempResult = new PatternElement();
                                                                    tempResult.RiskLevel = sspddc.RiskLevel;
                                                                    tempResult.Confidence = sspddc.Confidence;
                                                                    tempResult.count = sspddc.Count;
                                                                    tempResult.Monetary = sspddc.Monetary;
                                                                    if (!tempResultMap.ContainsKey(sspddc.Name))
                                                                    {
                                                                        tempResultMap.Add(sspddc.Name, tempResult);
                                                                        // Names accumulate with a leading separator, for
                                                                        // example " ; A ; B", and are trimmed before the
                                                                        // database update.
                                                                        resultingClassificationType = resultingClassificationType + " ; " + sspddc.Name;

                                                                        // Totals are weighted by instance count. Risk level
                                                                        // 3 with count 2 and monetary 5 adds 6 to
                                                                        // riskTotal, 10 to monetaryTotal and 2 to countTotal.
                                                                        riskTotal += (tempResult.RiskLevel) * (tempResult.count);
                                                                        monetaryTotal += (tempResult.Monetary) * (tempResult.count);
                                                                        countTotal += tempResult.count;
                                                                    }
                                                                }
                                                            }
                                                            // With no patterns left, updatedSharePointTag_PS
                                                            // stays empty, and that empty value is what GetSPTag
                                                            // receives for LSTag1.
                                                            if (tempResultMap.Count != 0)
                                                            {
                                                                updatedSharePointTag_PS = tagging.GetSerializeString(tempResultMap, false);
                                                            }


                                                            #region Prepare Compliance tag


                                                            string fCompliance = string.Empty;
                                                            string fComplianceCount = string.Empty;
                                                            // A template is listed once when any pattern of any
                                                            // of its tags is still in the map; a substring check
                                                            // on its t element prevents repeats. Templates T1
                                                            // and T2 both covering remaining pattern A give a
                                                            // cps part holding T1 then T2, and a complianceList
                                                            // of ;T1;T2.
                                                            foreach (XMLManager.Template template in profileDetail.Templates.TemplateList)
                                                            {
                                                                foreach (TAG tag in template.Tags.TagList)
                                                                {
                                                                    foreach (XMLManager.Pattern pattern in tag.Patterns.PatternList)
                                                                    {
                                                                        if (tempResultMap.ContainsKey(pattern.Name))
                                                                        {
                                                                            var compliance = "<t>" + template.Name + "</t>";
                                                                            if (!fComplianceCount.Contains(compliance))
                                                                            {
                                                                                fComplianceCount += compliance;
                                                                                complianceList = complianceList + ";" + template.Name;
                                                                            }
                                                                        }
                                                                    }
                                                                }
                                                            }

                                                            // The new LSTag4 text is a crm element holding the
                                                            // cps element, then rlt, mvt and count. With
                                                            // template T1, risk 6, monetary 10 and count 2, the
                                                            // cps element holds one t element for T1 and rlt,
                                                            // mvt and count hold 6, 10 and 2. With nothing left,
                                                            // cps is empty and all three totals are 0.
                                                            fCompliance = "<cps>" + fComplianceCount + "</cps>";
                                                            String str_tags_ms = "<rlt>" + riskTotal.ToString() + "</rlt>" + "<mvt>" + monetaryTotal.ToString() + "</mvt>" + "<count>" + countTotal.ToString() + "</count>";
                                                            fCompliance = "<crm>" + fCompliance + str_tags_ms + "</crm>";
                                                            gSharePointTag_CRM = fCompliance;
                                                            #endregion
                                                            WriteErrorLog("ODDeclassification", "Modified tag prepared");

                                                            // Each tag field is assigned twice. Only the second
                                                            // value, the one from GetSPTag, is sent to the
                                                            // server.
                                                            targetListItem["LSTag1"] = string.Empty;
                                                            targetListItem["LSTag1"] = tagging.GetSPTag(updatedSharePointTag_PS);
                                                            targetListItem["LSTag4"] = string.Empty;
                                                            targetListItem["LSTag4"] = tagging.GetSPTag(gSharePointTag_CRM);
                                                            // LSTag3 is incremented on every declassification
                                                            // write, whether or not any patterns remain, and kept
                                                            // in the "*value;" form that GetTagsFromSP reads back.
                                                            n_fileExtraPropsCount++;
                                                            var count = n_fileExtraPropsCount.ToString();
                                                            targetListItem["LSTag3"] = "*" + count + ";";
                                                            // For OneDrive for Business, SystemUpdate writes the
                                                            // tags without changing Modified or Editor.
                                                            // Otherwise Modified and Editor are set back to the
                                                            // captured values and Update is used, so the item
                                                            // keeps its last editor and time.
                                                            if (profileDetail.Dataset.Component == "OneDrive for Business")
                                                            {
                                                                targetListItem.SystemUpdate();
                                                            }
                                                            else
                                                            {
                                                                targetListItem["Modified"] = modifiedDetail.ByTime;
                                                                targetListItem["Editor"] = modifiedDetail.ByName;
                                                                targetListItem.Update();
                                                            }
                                                            // Changes reach the server only with this
                                                            // ExecuteQuery. If it is rejected, the exception
                                                            // goes to the per-item catch before the database is
                                                            // touched, so the stored row stays unchanged.
                                                            Cont.Load(targetListItem);
                                                            Cont.ExecuteQuery();
                                                            Cont.Load(listRecords);

                                                            Cont.ExecuteQuery();
                                                            WriteErrorLog("ODDeclassification", "Tag value of List Item updated");


                                                            #region Update Local Database

                                                            // TrimStart removes leading semicolons and spaces: "
                                                            // ; A ; B" becomes "A ; B", and ";T1;T2" becomes
                                                            // "T1;T2".
                                                            char[] charsToTrim = { ';', ' ' };
                                                            resultingClassificationType = resultingClassificationType.TrimStart(charsToTrim);
                                                            complianceList = complianceList.TrimStart(charsToTrim);

                                                            String sqlCommand = "";
                                                            List<SqlParameter> sqlParameters = new List<SqlParameter>();
                                                            sqlParameters.Add(new SqlParameter("@AbsolutePath", tAbsolutePath));

                                                            // The row is deleted only when no pattern name
                                                            // remains and all three totals are zero. Otherwise
                                                            // its classification type, risk, monetary value,
                                                            // count and compliance list are overwritten with the
                                                            // remaining values.
                                                            if (resultingClassificationType == "" && riskTotal == 0 && monetaryTotal == 0 && countTotal == 0)
                                                            {
                                                                sqlCommand = "DELETE FROM [tblOneDriveSensitiveData] WHERE AbsolutePath = @AbsolutePath";
                                                            }
                                                            else
                                                            {
                                                                sqlCommand = @"UPDATE tblOneDriveSensitiveData SET ClassificationType = @ClassificationType, RiskLevel = @RiskLevel" +
                                                                    ", MonetaryValue = @MonetaryValue ,Count = @Count ,Compliance = @Compliance Where AbsolutePath" +
                                                                    " = @AbsolutePath";
                                                                sqlParameters.Add(new SqlParameter("@ClassificationType", resultingClassificationType));
                                                                sqlParameters.Add(new SqlParameter("@RiskLevel", riskTotal));
                                                                sqlParameters.Add(new SqlParameter("@MonetaryValue", monetaryTotal));
                                                                sqlParameters.Add(new SqlParameter("@Count", countTotal));
                                                                sqlParameters.Add(new SqlParameter("@Compliance", complianceList));
                                                            }
                                                            // ExecuteCommand swallows SQL errors, so the item's
                                                            // tags can be updated on the server while the
                                                            // database row keeps its old values.
                                                            ExecuteCommand(sqlCommand, sqlParameters.ToArray());
                                                            WriteErrorLog("ODDeclassification", "classification type rows deleted from DB");

                                                            #endregion
                                                        }
                                                        finally
                                                        {
                                                            if(tagging!=null)
                                                            {
                                                                tagging.Dispose();
                                                            }
                                                        }

                                                        #endregion
                                                    }
                                                    finally
                                                    {
                                                        if(objODClassification != null)
                                                        {
                                                            objODClassification.Dispose();
                                                        }
                                                    }
                                                }

                                                else
                                                {
                                                    // The item could not be retrieved, so its rows are
                                                    // left in place and only an error is recorded.
                                                    WriteErrorLog("ODDeclassification", "Error: Cannot retrieve List Item");
                                                    logError(nProfileId, CentralAdminURL, "DCOD", tAbsolutePath, tListItemName, tListItemId, siteUrl, tWebURL,
                                                        tListName, "", "", "Could not declassify: cannot retrieve List Item", "Low");

                                                }
                                            }
                                            catch (Exception x)
                                            {
                                                // Unlike the reclassify path, the actual exception
                                                // message is appended to the DCOD error text. A
                                                // message containing Item does not exist also
                                                // deletes the object's rows.
                                                WriteErrorLog("ODDeclassification", "Error " + x.Message);
                                                if (x.Message.Contains("Item does not exist"))
                                                {
                                                    String sqlCommand = "DELETE FROM [tblOneDriveSensitiveData] WHERE AbsolutePath = @AbsolutePath";
                                                    ExecuteCommand(sqlCommand, new SqlParameter("@AbsolutePath", tAbsolutePath));
                                                }
                                                logError(nProfileId, CentralAdminURL, "DCOD", tAbsolutePath, tListItemName, tListItemId, siteUrl, tWebURL,
                                                        tListName, "", "", "Could not declassify: " + x.Message, "Low");
                                            }
                                        }
                                    }
                                    finally
                                    {
                                        // Declassification creates no DataDiscovery engine, so
                                        // only the context is disposed here, after every object of
                                        // the site.
                                        if (Cont != null)
                                        {
                                            Cont.Dispose();
                                        }
                                    }
                                }


                                else
                                {
                                    // Even the fallback search found no profile selecting this
                                    // site. Each object gets a DCOD error, and its rows remain in
                                    // place.
                                    var groupValuesResults = webGroupedValues.ToList()
                                                                    .GroupBy(x => x.AbsolutePath);
                                    WriteErrorLog("ODDeclassification", "Profile not found");

                                    foreach (IGrouping<string, ODDeclassification> groupValue in groupValuesResults)
                                    {


                                        #region Set Info for sensitive data to be inserted in CA Database.

                                        String tWebURL = groupValue.ElementAt(0).WebURL;
                                        String tListName = groupValue.ElementAt(0).ListName;
                                        int tListItemId = groupValue.ElementAt(0).ListItemId;
                                        String tAbsolutePath = groupValue.ElementAt(0).AbsolutePath;

                                        String tListItemName = groupValue.ElementAt(0).ListItemName;

                                        #endregion

                                        logError(nProfileId, CentralAdminURL, "DCOD", tAbsolutePath, tListItemName, tListItemId, siteUrl, tWebURL,
                                        tListName, "", "", "Could not declassify: No matching profile found.", "Low");
                                    }
                                }

                            }
                            catch (Exception siteCollectionEx)
                            {
                                // Site-level failures, such as connection, authentication or
                                // profile-list errors, produce one DCOD error per object.
                                // Unreachable-site and remote-server messages get a fixed text,
                                // and others are copied.
                                var groupValuesResults = webGroupedValues.ToList()
                                                            .GroupBy(x => x.AbsolutePath);
                                foreach (IGrouping<string, ODDeclassification> groupValue in groupValuesResults)
                                {


                                    #region Set Info for sensitive data to be inserted in CA Database.

                                    String tWebURL = groupValue.ElementAt(0).WebURL;
                                    String tListName = groupValue.ElementAt(0).ListName;
                                    int tListItemId = groupValue.ElementAt(0).ListItemId;
                                    String tAbsolutePath = groupValue.ElementAt(0).AbsolutePath;

                                    String tListItemName = groupValue.ElementAt(0).ListItemName;

                                    #endregion

                                    if (siteCollectionEx.Message.Contains("Cannot contact site") || siteCollectionEx.Message.Contains("The remote server returned an error"))
                                    {
                                        logError(nProfileId, CentralAdminURL, "DCOD", tAbsolutePath, tListItemName, tListItemId, siteUrl, tWebURL,
                                        tListName, "", "", "Could not declassify: could not contact the specified site", "Low");
                                    }
                                    else
                                    {
                                        logError(nProfileId, CentralAdminURL, "DCOD", tAbsolutePath, tListItemName, tListItemId, siteUrl, tWebURL,
                                        tListName, "", "", "Could not declassify: " + siteCollectionEx.Message, "Low");
                                    }
                                }
                            }
                        }

                        catch (Exception e)
                        {
                            // Outer layer with the same rules; it catches anything thrown by the
                            // inner catch block, so the loop still continues with the next site
                            // collection.
                            var groupValuesResults = webGroupedValues.ToList()
                                                                .GroupBy(x => x.AbsolutePath);

                            foreach (IGrouping<string, ODDeclassification> groupValue in groupValuesResults)
                            {


                                #region Set Info for sensitive data to be inserted in CA Database.

                                String tWebURL = groupValue.ElementAt(0).WebURL;
                                String tListName = groupValue.ElementAt(0).ListName;
                                int tListItemId = groupValue.ElementAt(0).ListItemId;
                                String tAbsolutePath = groupValue.ElementAt(0).AbsolutePath;

                                String tListItemName = groupValue.ElementAt(0).ListItemName;

                                #endregion

                                if (e.Message.Contains("Cannot contact site") || e.Message.Contains("The remote server returned an error"))
                                {
                                    logError(nProfileId, CentralAdminURL, "DCOD", tAbsolutePath, tListItemName, tListItemId, siteUrl, tWebURL,
                                    tListName, "", "", "Could not declassify: could not contact the specified site", "Low");
                                }
                                else
                                {
                                    logError(nProfileId, CentralAdminURL, "DCOD", tAbsolutePath, tListItemName, tListItemId, siteUrl, tWebURL,
                                    tListName, "", "", "Could not declassify: " + e.Message, "Low");
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Reached only for failures outside the per-site handlers, such as a null list or
                // a non-numeric profile ID. Site groups not yet processed are then skipped.
                WriteErrorLog("ODDeclassification", "Error " + e.Message);
            }

            WriteErrorLog("ODDeclassification", "DeclassifyOD function exit");
            // Forces a full, blocking garbage collection once per call, after every context and
            // Tagging object has been disposed.
            GC.Collect();
        }

        #endregion DeClassification



    }
}
