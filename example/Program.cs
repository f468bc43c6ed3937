// Example: runs one batch through the library the way the agent does.
// Usage: Example reclassify|declassify <batch.xml> <profile.xml>...
// The batch is a List<ODDeclassification> and each profile an XMLManager.Profile, both as
// XmlSerializer writes them. dbinfo.dat beside the exe names the central database.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using XMLManager;

namespace OneDriveClassifier.Example
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length < 3 || (args[0] != "reclassify" && args[0] != "declassify"))
            {
                Console.Error.WriteLine("usage: Example reclassify|declassify <batch.xml> <profile.xml>...");
                return 2;
            }
            List<ODDeclassification> batch = Read<List<ODDeclassification>>(args[1]);
            Lazy<List<Profile>> profiles = new Lazy<List<Profile>>(() => args.Skip(2).Select(Read<Profile>).ToList());
            // The library writes its traces only into folders that already exist.
            Directory.CreateDirectory(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs", "ODLog"));

            ErrorLogOneDrive log = new ErrorLogOneDrive();
            log.WriteErrorLog(args[0] + " of " + batch.Count + " items started", "Example", 0);
            ODREDEClassification classification = new ODREDEClassification();
            if (args[0] == "reclassify")
                classification.ClassifySelectedOD(batch, profiles);
            else
                classification.DeClassifyOD(batch, profiles);
            log.WriteErrorLog(args[0] + " finished", "Example", 0);
            Console.WriteLine(args[0] + ": " + batch.Count + " items done");
            return 0;
        }

        private static T Read<T>(string path)
        {
            using (FileStream stream = File.OpenRead(path))
                return (T)new XmlSerializer(typeof(T)).Deserialize(stream);
        }
    }
}
