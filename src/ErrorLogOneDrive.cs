/*
 * Appends timestamped error lines to a per-profile text file in a Logs folder and prunes oversized
 * logs. WriteErrorLog uses ilogId to pick which marker folder must exist, writes only when that
 * folder is there, then deletes any .txt log above 3 MB by way of GetFileSizeInMB. Every failure
 * is swallowed, so a call never throws.
 */
using System;
using System.IO;
using System.Reflection;


namespace OneDriveClassifier
{
    public class ErrorLogOneDrive
    {
        /// <summary>
        /// Set by the one-argument constructor; WriteErrorLog takes its own profile name and does
        /// not read this field.
        /// </summary>
        public string m_ProfileName = string.Empty;
        public ErrorLogOneDrive()
        {

        }
        public ErrorLogOneDrive(string strProfileName)
        {
            this.m_ProfileName = strProfileName;
        }
        public static string ExecutionPath
        {
            get
            {

                string path = Assembly.GetEntryAssembly().Location;
                string trimmedPath = path.TrimEnd('\\');
                // Trace: C:\App\bin\app.exe becomes C:\App\bin\app.exe\, GetParent returns
                // C:\App\bin\app.exe, and Parent then gives C:\App\bin.
                DirectoryInfo dirinfo = Directory.GetParent(trimmedPath.EndsWith(@"\") ? trimmedPath : trimmedPath + "\\");
                return dirinfo.Parent.FullName;

            }
        }

        public void WriteErrorLog(string Error, string strProfileName, int ilogId)
        {
            try
            {

                string filename = string.Empty;
                string dir = string.Empty;
                string dirLoc = string.Empty;
                // Only ilogId 0 or 1 sets dirLoc; any other value leaves it empty,
                // Directory.Exists returns false, and nothing is written.
                if (ilogId == 0)
                {
                    filename = "OneDrive_log_";
                    dir = ExecutionPath;
                    dirLoc = dir.TrimEnd('\\') + "\\" + "AddOneDriveLog";

                }
                if (ilogId == 1)
                {
                    filename = string.Empty;
                    dir = ExecutionPath;
                    dirLoc = dir.TrimEnd('\\') + "\\" + "AddOneDriveDBLog";

                }

                if (Directory.Exists(dirLoc))
                {

                    // The marker folder only decides whether to log; the text goes to Logs, named
                    // for example OneDrive_log_Sales.txt for id 0 or Sales.txt for id 1.
                    string Logfilename = ExecutionPath + "\\Logs\\" + filename + strProfileName + ".txt";

                    File.AppendAllText(Logfilename, System.DateTime.Now.ToString() + "      " + Error + Environment.NewLine);


                    // The sweep runs after the append, so the file just written is deleted as well
                    // once it passes 3 MB.
                    var files = Directory.EnumerateFiles(ExecutionPath + "\\Logs", "*.txt");
                    foreach (var file in files)
                    {
                        if (File.Exists(file))
                        {
                            //check the file size
                            if (GetFileSizeInMB(file) > 3)
                            {
                                //delete the file
                                File.Delete(file);
                            }
                        }
                    }
                }

            }
            catch (Exception)
            {
            }

        }
        private double GetFileSizeInMB(string str_FilePath)
        {
            double mb_ = 0;

            try
            {
                FileInfo finfo = new FileInfo(str_FilePath);

                long bytes = finfo.Length;
                // A long divided by a float gives a float: 3,670,016 bytes gives 3.5; if the file
                // can't be read the result stays 0, so the file is kept.
                mb_ = bytes / 1024f / 1024f;
            }
            catch (Exception)
            {
            }
            return mb_;
        }



    }
}
