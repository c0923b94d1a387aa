/*
 * Uploads the most recently written file in a local folder to an FTP location, then prunes the
 * remote folder so only the newest KeepFiles entries stay. UploadLastFile drives the sequence: it
 * picks the file, uploads it with WebClient, lists the remote folder, asks the server for each
 * entry's modification time and deletes everything past the keep count. Each FTP helper builds its
 * own request with no proxy and the shared credentials. Exceptions are printed rather than
 * rethrown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace uploadlast
{
    class UploadLast
    {
        AppArguments appArguments;

        public UploadLast(AppArguments Args)
        {
            this.appArguments = Args;
        }

        public void UploadLastFile()
        {
            // A missing folder only prints a message; nothing is uploaded and no remote file is
            // deleted.
            if (!Directory.Exists(appArguments.LocalFolder))
            {
                Console.WriteLine("Can't find folder: " + appArguments.LocalFolder);
            }
            else
            {
                string fileForUpload = GetLastModifiedFile(appArguments.LocalFolder);
                // An empty result means the folder had no files or listing it failed, so the
                // upload and pruning are skipped.
                if (!String.IsNullOrEmpty(fileForUpload))
                {
                    Console.WriteLine("Uploading file " + fileForUpload);
                    try
                    {
                        using (WebClient client = new WebClient())
                        {
                            client.Proxy = null;
                            NetworkCredential credentials = new NetworkCredential(appArguments.User, appArguments.Password);
                            client.Credentials = credentials;
                            var uri = new Uri(appArguments.RemoteUri);
                            if (appArguments.AddTimeStamp)
                            {
                                // For example, report.txt becomes report-yyyyMMdd-HHmmss.txt with
                                // the current local time filled in.
                                string timeStamp = DateTime.Now.ToString("-yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
                                string fileName = Path.GetFileNameWithoutExtension(fileForUpload);
                                string extension = Path.GetExtension(fileForUpload);
                                uri = new Uri(uri, fileName + timeStamp + extension);
                            }
                            else
                                uri = new Uri(uri, Path.GetFileName(fileForUpload));
                            byte[] responseData = client.UploadFile(uri, fileForUpload);
                            if (responseData.Length > 0)
                                Console.WriteLine(System.Text.Encoding.ASCII.GetString(responseData));
                            Console.WriteLine("File uploaded.");
                            Console.WriteLine();
                            // The listing is taken after the upload, so the new file counts among
                            // those kept.
                            List<RemoteFile> ftpDirectory = GetFtpDirectoryListing(credentials);
                            foreach (var remoteFile in ftpDirectory)
                            {
                                uri = new Uri(appArguments.RemoteUri);
                                uri = new Uri(uri, remoteFile.Name);
                                remoteFile.LastModified = GetFtpFileModification(credentials, uri);
                            }

                            // Entries whose time is DateTime.MinValue are left out and never
                            // deleted. With KeepFiles 10 and 13 dated entries, the 3 oldest are
                            // deleted.
                            var deleteFiles = ftpDirectory.Where(f => f.LastModified > DateTime.MinValue).OrderByDescending(f => f.LastModified).Skip(appArguments.KeepFiles);
                            foreach (var remoteFile in deleteFiles)
                            {
                                Console.WriteLine("Deleting file " + remoteFile.Name);
                                uri = new Uri(appArguments.RemoteUri);
                                uri = new Uri(uri, remoteFile.Name);
                                FtpDeleteFile(credentials, uri);
                            }
                        }
                    }
                    catch (WebException ex)
                    {
                        Console.WriteLine(ex.Message);
                        // Only FTP responses are cast to FtpWebResponse, to print the server's
                        // status text.
                        if (ex.Response != null && ex.Response.ResponseUri.Scheme == "ftp")
                            Console.WriteLine(((FtpWebResponse)ex.Response).StatusDescription);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex.StackTrace);
                        Console.WriteLine();
                        Console.WriteLine(ex.Message);
                    }
                }
            }
        }

        string GetLastModifiedFile(string Folder)
        {
            string lastModifiedFile = string.Empty;
            DirectoryInfo folder = new DirectoryInfo(Folder);
            try
            {
                // Only top-level files are considered. First throws InvalidOperationException on
                // an empty folder, which is reported as no file found and leaves the result empty.
                lastModifiedFile = folder.GetFiles().OrderByDescending(f => f.LastWriteTime).Select(f => f.FullName).First();
            }
            catch (InvalidOperationException)
            {
                Console.WriteLine("No file found.");
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.StackTrace);
                Console.WriteLine();
                Console.WriteLine(ex.Message);
            }

            return lastModifiedFile;
        }

        List<RemoteFile> GetFtpDirectoryListing(NetworkCredential credentials)
        {
            var fileList = new List<RemoteFile>();
            var uri = new Uri(appArguments.RemoteUri);
            var request = (FtpWebRequest)WebRequest.Create(uri);
            request.Proxy = null;
            request.Credentials = credentials;
            // Each line read is wrapped in a RemoteFile, and UploadLastFile sets its LastModified
            // afterwards.
            request.Method = WebRequestMethods.Ftp.ListDirectory;

            using (var response = (FtpWebResponse)request.GetResponse())
            {
                using (var reader = new StreamReader(response.GetResponseStream()))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        fileList.Add(new RemoteFile(line));
                    }
                }
            }

            return fileList;
        }

        DateTime GetFtpFileModification(NetworkCredential credentials, Uri uri)
        {
            var lastModified = DateTime.MinValue;
            var request = (FtpWebRequest)WebRequest.Create(uri);
            request.Proxy = null;
            request.Credentials = credentials;
            // A failed request throws from GetResponse instead of returning MinValue, and that
            // exception reaches the handler in UploadLastFile.
            request.Method = WebRequestMethods.Ftp.GetDateTimestamp;

            using (var response = (FtpWebResponse)request.GetResponse())
            {
                lastModified = response.LastModified;
            }

            return lastModified;
        }

        void FtpDeleteFile(NetworkCredential credentials, Uri uri)
        {
            var request = (FtpWebRequest)WebRequest.Create(uri);
            request.Proxy = null;
            request.Credentials = credentials;
            request.Method = WebRequestMethods.Ftp.DeleteFile;

            // Closing the response completes the request; its body isn't needed.
            request.GetResponse().Close();
        }
    }
}
