/*
 * Opens a zip archive on disk, finds one entry by its path inside the archive and returns that
 * entry's whole text, decoded as UTF-8.
 */
using System;
using System.IO;
using System.Web;
using ICSharpCode.SharpZipLib;
using ICSharpCode.SharpZipLib.Zip;

namespace ICD10_Services
{
    public class ICD10ContentReader
    {
        public static string readFromICD10Content(string icd10filepath, string relativeFilePath)
        {
            using (FileStream filestream = new FileStream(icd10filepath, FileMode.Open, FileAccess.Read))
            using (ZipFile zipfile = new ZipFile(filestream))
            {
                ZipEntry zipEntry = zipfile.GetEntry(relativeFilePath);
                // A missing entry throws an ArgumentException that names the entry, rather than
                // returning null or an empty string.
                if (zipEntry == null)
                    throw new ArgumentException(relativeFilePath + " not found in Zip", nameof(relativeFilePath));
                using (Stream inputstream = zipfile.GetInputStream(zipEntry))
                {
                    // The entry is read fully into memory before the using blocks close the entry
                    // stream, the archive and the file.
                    return new StreamReader(inputstream, System.Text.Encoding.UTF8).ReadToEnd();
                }
            }
        }
    }
}
