using System.IO;
using System.Reflection;

namespace DAL
{
    /// <summary>
    /// Keeps the report text of each profile in files beside the library, for the agent to load
    /// into the central database: OneDriveSuccessData\&lt;profile&gt;&lt;extension&gt; and
    /// OneDriveFailedData\&lt;profile&gt;&lt;extension&gt;. Text is appended; the folders are created
    /// when missing.
    /// </summary>
    public static class OneDriveDbManager
    {
        public static void LoadOneDriveSuccessDataIntoFile(string data, string profileName, string extension)
        {
            AppendToFile("OneDriveSuccessData", data, profileName, extension);
        }

        public static void LoadOneDriveFailedDataIntoFile(string data, string profileName, string extension)
        {
            AppendToFile("OneDriveFailedData", data, profileName, extension);
        }

        private static void AppendToFile(string folderName, string data, string profileName, string extension)
        {
            string folder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location).TrimEnd('\\') + "\\" + folderName;
            Directory.CreateDirectory(folder);
            File.AppendAllText(folder + "\\" + profileName + extension, data);
        }
    }
}
