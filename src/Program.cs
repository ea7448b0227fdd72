/*
 * Updates the local program from an FTP server. Main first turns the command-line switches into
 * the Global flags, because getDirectoryList reads fileSkip and downloadFile reads noImages. It
 * then compares the server's version.txt with this assembly's version. If the server is newer, it
 * fetches update.bat and new.exe, starts the batch file and exits. Otherwise it lists the server
 * root and either mirrors every entry recursively through downloadAll and getDirectoryList, or
 * downloads only AFCG.exe.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.IO;
using System.Reflection;
using System.Diagnostics;

namespace AFCG_Updater
{
    class Program
    {
        static void Main(string[] args)
        {
            if (args.Contains("/all"))
            {
                Global.allMissing = true;
                Console.WriteLine("Please wait while missing files are downloaded...");
            }
            if (args.Contains("/full"))
            {
                // fileSkip only takes effect through getDirectoryList, whose listing is downloaded
                // only when /all is also given.
                Global.fileSkip = false;
                Console.WriteLine("Please wait while all files are re-downloaded...");
            }
            if (args.Contains("/noImages"))
            {
                Global.noImages = true;
                Console.WriteLine("No Images");
            }

            // The local version comes from the assembly metadata, so the comparison below depends
            // on the version stamped at build time.
            Version localVersion = Assembly.GetExecutingAssembly().GetName().Version;
            //Download newest version.txt
            downloadFile("version.txt", true);
            if (File.Exists("version.txt"))
            {
                //Read server version info
                StreamReader sr = new StreamReader("version.txt");
                Version serverVersion = new Version(sr.ReadLine());
                sr.Close();
                //Check if update required
                if (serverVersion > localVersion)
                {
                    // Because of the && short-circuit, new.exe is requested only if update.bat
                    // arrived. The batch file is started only when both downloads succeed.
                    if (downloadFile("update.bat", true) && downloadFile("new.exe", true))
                    {
                        Process process = new Process();
                        process.StartInfo.FileName = "update.bat";
                        process.Start();
                    }
                    // Main returns whenever the server is newer, even if a download failed, so no
                    // file update happens in that run.
                    return;
                }

            }
            //Delete updater info
            if (File.Exists("version.txt"))
            {
                File.Delete("version.txt");
            }
            if (File.Exists("update.bat"))
            {
                File.Delete("update.bat");
            }


            //Request file listing
            List<string> directory = getDirectoryList("");
            //Remove unrequired updater files
            for (int i = 0; i < directory.Count; i++)
            {
                if (directory[i] == "version.txt")
                {
                    // Entries are blanked instead of removed so the loop indices stay valid. The
                    // blanks are stripped after the loop.
                    directory[i] = "";
                }
                else if (directory[i] == "update.bat")
                {
                    directory[i] = "";
                }
                else if (directory[i] == "new.exe")
                {
                    directory[i] = "";
                }
            }
            //Ensure AFCG is in list to be downloaded
            if (!directory.Contains("AFCG.exe"))
            {
                // With fileSkip on, getDirectoryList drops AFCG.exe from the list when it exists
                // locally. This adds it back, so it is always fetched again.
                directory.Add("AFCG.exe");
            }
            //Remove empty strings
            while (directory.Contains(""))
            {
                // List.Remove deletes only the first match, so the loop repeats until no blank
                // entry is left.
                directory.Remove("");
            }

            //Update
            if (Global.allMissing)
            {
                downloadAll(directory);
            }
            else
            {
                // downloadFile does not check fileSkip, so AFCG.exe is downloaded even when a
                // local copy exists.
                downloadFile("AFCG.exe", false);
            }
            Console.WriteLine("Update complete.\r\nPress any key to exit.");
            Console.ReadKey();
        }

        /// <summary>
        /// Request directory listing from the ftp server, only reads files and directories in current location.
        /// </summary>
        /// <param name="filename">Should not start with a slash.</param>
        /// <returns>File and directory listing as a List</returns>
        static List<string> getDirectoryList(string filename)
        {
            FtpWebRequest request = (FtpWebRequest)WebRequest.Create(Global.server + filename);
            request.KeepAlive = false;
            request.Method = WebRequestMethods.Ftp.ListDirectory;
            request.Credentials = new NetworkCredential("Updater", "PASSWORD_PLACEHOLDER");
            FtpWebResponse response = (FtpWebResponse)request.GetResponse();
            Stream s = response.GetResponseStream();
            StreamReader sr = new StreamReader(s);
            List<string> directory = new List<string>();
            while (!sr.EndOfStream)
            {
                directory.Add(sr.ReadLine());
            }

            //Prefix entries with the directory name
            if (directory.Count > 0)
            {
                // At the root, filename is empty and Contains("") is always true, so root names
                // stay bare. For "img", an entry "a.jpg" becomes "img/a.jpg". Only the first entry
                // is checked to decide for the whole listing.
                if (!directory[0].Contains(filename))
                {
                    for (int i = 0; i < directory.Count; i++)
                    {
                        directory[i] = filename + "/" + directory[i];
                    }
                }
            }

            //Remove files that already exist
            if (Global.fileSkip)
            {
                for (int i = 0; i < directory.Count; i++)
                {
                    // The relative remote path is checked against the current working directory,
                    // so anything already present locally is skipped.
                    if (File.Exists(directory[i]))
                    {
                        directory[i] = "";
                    }
                }

                while (directory.Contains(""))
                {
                    directory.Remove("");
                }
            }
            sr.Close();
            response.Close();
            return directory;
        }

        /// <summary>
        /// Requests file download from the ftp server.
        /// </summary>
        /// <param name="filename">Should not start with a slash.</param>
        /// <param name="silent">True disables console output.</param>
        /// <returns>True when the file was downloaded.</returns>
        static bool downloadFile(string filename, bool silent)
        {
            // Any name containing ".jpg" is skipped and reported as not downloaded, without
            // contacting the server.
            if (Global.noImages && filename.Contains(".jpg")){ return false; }
            bool complete = false;
            WebClient client = new WebClient();
            if (!silent) { Console.Write("Downloading file: " + filename + " ..."); }
            try
            {
                try
                {
                    // The first attempt sends no credentials. The local path swaps '/' for '\\',
                    // while the remote URL keeps '/'.
                    client.DownloadFile(Global.server + filename, filename.Replace('/', '\\'));
                }
                catch
                {
                    // If the first attempt fails for any reason, the download is retried once with
                    // credentials. A second failure falls through to the outer catch.
                    client.Credentials = new NetworkCredential("Updater", "PASSWORD_PLACEHOLDER");
                    client.DownloadFile(Global.server + filename, filename.Replace('/', '\\'));
                }
                if (!silent) { Console.Write("Complete.\r\n"); }
                complete = true;
            }
            catch
            {
                if (!silent) { Console.Write("Failed to complete.\r\n"); }
            }
            client.Dispose();
            return complete;
        }

        /// <summary>
        /// Downloads all files in provided list, if item is a directory will recursively look within the directory.
        /// </summary>
        /// <param name="directory">List of directory and file names.</param>
        static void downloadAll(List<string> directory)
        {
            foreach (string filename in directory)
            {
                // Names containing a dot are treated as files and names without one as
                // directories. For example, "img" is walked, while "data.v2" would be downloaded
                // as a file.
                if (filename.Contains('.'))
                {
                    downloadFile(filename, false);
                }
                else
                {
                    if (!Directory.Exists(filename))
                    {
                        // The local folder is created first so the downloads that follow have
                        // somewhere to be written.
                        Directory.CreateDirectory(filename);
                    }
                    // getDirectoryList prefixes the entries with the folder name, so the recursive
                    // call receives full relative paths such as "img/a.jpg".
                    List<string> subDir = getDirectoryList(filename);
                    downloadAll(subDir);
                }
            }
        }
    }
}
