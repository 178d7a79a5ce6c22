using System;
using System.IO;
using System.Windows;
using System.ComponentModel;
using System.Windows.Controls;
using System.Diagnostics;
using System.Net;
using System.IO.Packaging;

namespace AutoUpdater
{
    /// <summary>
    /// Interaction logic for AutoUpdater.xaml
    /// </summary>
    public partial class Window1 : Window
    {
        /// <summary>
        /// Progress reporting must stay enabled because Decompress calls ReportProgress, which
        /// throws on a worker that does not report progress.
        /// </summary>
        private BackgroundWorker _backgroundWorker = new BackgroundWorker() { WorkerSupportsCancellation = true, WorkerReportsProgress = true };

        /// <summary>
        /// Stays false unless InitializeCheck finds a 1 in the first line of DebugMode.txt; while
        /// it is false, WriteLog writes nothing.
        /// </summary>
        private bool _isDebugMode = false;

        public Window1()
        {
            InitializeComponent();
        }

        private bool InitializeCheck()
        {

            try
            {
                // The relative path resolves against the current working directory. A missing file
                // lands in the empty catch and leaves debug mode off. So does an empty file,
                // because ReadLine returns null and Contains then throws.
                StreamReader reader = File.OpenText("DebugMode.txt");

                string text = reader.ReadLine();

                reader.Close();

                _isDebugMode = text.Contains("1");
            }
            catch (Exception)
            { 
            }


            // Written after the debug flag is read, so it only appears in debug mode.
            WriteLog("Version 1.0.1.3");
            
            // Either value being empty means App.OnStartup did not receive exactly two arguments.
            if (App.RequestUrl.Length == 0 || App.RequestAppPath.Length == 0)
            {
                return false;
            }
            
            // Created here because StartDownloadUpdateFile saves update.zip straight into this
            // folder.
            if (!Directory.Exists(AppDomain.CurrentDomain.BaseDirectory + "Updater"))
            {
                Directory.CreateDirectory(AppDomain.CurrentDomain.BaseDirectory + "Updater");
            }

            return true;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
         

            // On failure nothing is downloaded, and the window stays open showing the status.
            if (!InitializeCheck())
            {       

                MessageBox.Show("Initialize failed!");
                LabelStatus.Content = "Initialize failed!";
            }
            else
                StartDownloadUpdateFile();

        }

        private void StartDownloadUpdateFile()
        {
            progressBar1.Value = 0;
            progressBar1.Maximum = 100;


            // WebClient raises its events through the synchronization context captured when the
            // download starts, so handlers started from the UI thread can update controls
            // directly.
            WebClient webClient = new WebClient();
            webClient.DownloadProgressChanged += new DownloadProgressChangedEventHandler(webClient_DownloadProgressChanged);
            webClient.DownloadFileCompleted += new AsyncCompletedEventHandler(webClient_DownloadFileCompleted);
   
            var save = AppDomain.CurrentDomain.BaseDirectory + @"Updater\update.zip";
            // Returns at once; webClient_DownloadFileCompleted then starts extraction only if the
            // download succeeded.
            webClient.DownloadFileAsync(new Uri(App.RequestUrl), save);
            webClient.BaseAddress = save;
        }

        private void StartDecompressUpdateFile()
        {
            LabelStatus.Content = "Updating...";
            progressBar1.Value = 0;
            progressBar1.Maximum = 100;

            _backgroundWorker.DoWork += new DoWorkEventHandler(_backgroundWorker_DoWork);
            _backgroundWorker.ProgressChanged += new ProgressChangedEventHandler(_backgroundWorker_ProgressChanged);
            _backgroundWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(_backgroundWorker_RunWorkerCompleted);
            // DoWork runs on a pool thread, while ProgressChanged and RunWorkerCompleted come back
            // on the UI thread, which lets them update the bar and the label.
            _backgroundWorker.RunWorkerAsync();

        }


        /// <summary>
        /// A failed write is shown in a message box instead of being thrown, including when the
        /// call comes from the worker thread.
        /// </summary>
        private void WriteLog(string text)
        {
            if (_isDebugMode)
            {
                try
                {
                    StreamWriter streamWriter = File.AppendText(AppDomain.CurrentDomain.BaseDirectory + "log.txt");
                    streamWriter.WriteLine(text);
                    streamWriter.Flush();
                    streamWriter.Close();
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                }
            }
        }

        void webClient_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            if (e.Error != null || e.Cancelled)
            {
                MessageBox.Show("Update failed! " + (e.Error != null ? e.Error.Message : "Download cancelled"));
                LabelStatus.Content = "Update failed!";
                return;
            }

            WriteLog("webClient_DownloadFileCompleted, StartDecompressUpdateFile");
            StartDecompressUpdateFile();
        }

        void webClient_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            // ProgressPercentage runs from 0 to 100, matching the Maximum set just before the
            // download.
            progressBar1.Value = e.ProgressPercentage;
        }

        void _backgroundWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            progressBar1.Value = e.ProgressPercentage;
        }

        void _backgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // An exception rethrown from DoWork arrives here as e.Error; in that case the archive
            // is kept and the target program is not started.
            if (e.Error != null)
            {
                MessageBox.Show("Update failed! " + e.Error.Message);
                LabelStatus.Content = "Update failed!";
                return;
            }

            MessageBox.Show("Update Complete !");

            // Removed only after extraction ends without an exception; the target program is then
            // launched and this updater exits.
            File.Delete(AppDomain.CurrentDomain.BaseDirectory + @"Updater\update.zip");

            Process.Start(App.RequestAppPath);

            Application.Current.Shutdown();
        }

        void _backgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            WriteLog("Decompress " + AppDomain.CurrentDomain.BaseDirectory + @"Updater\update.zip");

            
            try
            {
                // Exceptions are logged and then rethrown so that RunWorkerCompleted still
                // receives them in e.Error.
                Decompress(AppDomain.CurrentDomain.BaseDirectory + @"Updater\update.zip");
            }
            catch (Exception ex)
            {
                WriteLog(ex.Message);
                WriteLog(ex.Source);
                WriteLog(ex.StackTrace);
                throw;
            }
            

            WriteLog("After Decompress " + AppDomain.CurrentDomain.BaseDirectory + @"Updater\update.zip");
        }

        #region Decompress
        /// <summary>
        /// Reads the archive twice: the first pass sums the sizes of all entries into totalSize,
        /// and the second writes each entry below the base directory. An empty path or a missing
        /// file only logs and returns, with no exception, so RunWorkerCompleted still reports the
        /// update as complete.
        /// </summary>
        void Decompress(string filePath)
        {
            WriteLog("Decompress Start:" + filePath);
            try
            {



                WriteLog("string.IsNullOrEmpty:" + string.IsNullOrEmpty(filePath));
                if (string.IsNullOrEmpty(filePath))
                {
                    Console.WriteLine("Usage UnzipFile NameOfFile");
                    WriteLog("Usage UnzipFile NameOfFile");
                    return;
                }

                WriteLog("File.Exists:" + File.Exists(filePath));
                if (!File.Exists(filePath))
                {
                    Console.WriteLine("Cannot find file '{0}'", filePath);
                    WriteLog(string.Format("Cannot find file '{0}'", filePath));
                    return;
                }


                long totalSize = 0;
                long currentSize = 0;

                WriteLog("Try Get total size need to decompress:");
                using (var zipInputStream = new ICSharpCode.SharpZipLib.Zip.ZipInputStream(File.OpenRead(filePath)))
                {
                    WriteLog("Get total size need to decompress:");
                    // This pass only adds up each entry's Length; it writes nothing to disk.
                    while (zipInputStream.GetNextEntry() != null)
                    {
                        totalSize += zipInputStream.Length;
                    }

                    WriteLog("totalSize:" + totalSize);
                }
                WriteLog("Try Get total size need to decompress Finish");

                using (var zipInputStream = new ICSharpCode.SharpZipLib.Zip.ZipInputStream(File.OpenRead(filePath)))
                {
                    WriteLog("zipInputStream.CanDecompressEntry:" + zipInputStream.CanDecompressEntry);
                    WriteLog("zipInputStream.CanRead:" + zipInputStream.CanRead);
                    WriteLog("zipInputStream.CanWrite:" + zipInputStream.CanWrite);

                    ICSharpCode.SharpZipLib.Zip.ZipEntry entry;
                    while ((entry = zipInputStream.GetNextEntry()) != null)
                    {
                        Console.WriteLine(entry.Name);

                        // Entry names carry their folder path. For docs/readme.txt, dirName is
                        // docs and fileName is readme.txt; a folder entry such as docs/ has an
                        // empty fileName and only creates the folder.
                        string dirName = Path.GetDirectoryName(entry.Name);
                        string fileName = Path.GetFileName(entry.Name);

                        if (dirName.Length > 0)
                        {
                            WriteLog("Dir:" + dirName);

                            dirName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, dirName);

                            // An entry whose folder resolves outside the base directory, for
                            // example through .. segments, is skipped before any folder is
                            // created.
                            if (!IsInsideBaseDirectory(dirName))
                            {
                                WriteLog("Skip entry outside base directory:" + entry.Name);
                                continue;
                            }

                            WriteLog("Dir Full Path:" + Path.GetFullPath(dirName));
                            Directory.CreateDirectory(dirName);
                        }
                        else
                        {
                            // Entries with no folder part go straight into the base directory.
                            dirName = AppDomain.CurrentDomain.BaseDirectory;
                        }

                        if (fileName != String.Empty)
                        {
                            // The full target path is also checked before File.Create creates or
                            // overwrites the file.
                            if (!IsInsideBaseDirectory(Path.Combine(Path.GetFullPath(dirName), fileName)))
                            {
                                WriteLog("Skip entry outside base directory:" + entry.Name);
                                continue;
                            }

                            WriteLog("File:" + fileName);
                            WriteLog("File Full Path:" + Path.Combine(Path.GetFullPath(dirName),fileName));

                            using (FileStream fileStream = File.Create(Path.Combine(Path.GetFullPath(dirName), fileName)))
                            {
                                int size;
                                // Copied in 2048-byte chunks; Read returns 0 at the end of the
                                // current entry, which ends the loop.
                                byte[] data = new byte[2048];
                                while (true)
                                {
                                    size = zipInputStream.Read(data, 0, data.Length);

                                    if (size > 0)
                                    {
                                        fileStream.Write(data, 0, size);
                                    }
                                    else
                                        break;

                                    currentSize += size;
                                }
                            }

                            // Reported once per file, as the share of all bytes written so far.
                            // For example, 512,000 of 2,048,000 bytes gives 0.25 × 100 = 25.
                            _backgroundWorker.ReportProgress((int)(((double)currentSize / totalSize) * 100));
                        }
                    }
                }
            }
            catch (Exception e)
            {
                WriteLog("//------" + e.Message);
                WriteLog(e.StackTrace);
                throw;
            }


        }

        /// <summary>
        /// Both paths get a trailing separator before the prefix test, and case is ignored. With
        /// base C:\App\, the path C:\AppData\x becomes C:\AppData\x\ and fails, while the base
        /// folder itself and anything below it pass.
        /// </summary>
        private static bool IsInsideBaseDirectory(string path)
        {
            string separator = Path.DirectorySeparatorChar.ToString();
            string basePath = Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory);
            if (!basePath.EndsWith(separator)) basePath += separator;
            string fullPath = Path.GetFullPath(path);
            if (!fullPath.EndsWith(separator)) fullPath += separator;
            return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }
        #endregion
    }
}
