/*
 * Scans a configured folder for files of one type and uploads them to a web address, once at once
 * and then on a repeating timer. In signing mode each tick first has the files signed with a
 * certificate the user picks, then moved into a Signed subfolder, and the Signed folder's contents
 * are uploaded instead. A success reply lists the uploaded names as JSON, and each name is matched
 * against _files; each matched file is copied into a backup subfolder and deleted. _files is
 * shared by the tick, the upload continuation and the UI, so code off the UI thread reaches it
 * through the dispatcher. Minimizing moves the window to a tray icon.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Handlers;
using System.Net.Http.Headers;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;
using Newtonsoft.Json;
using SignedPdfByUsbToken;

namespace WPFUpload
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Tray icon, visible only while the window is minimized; the constructor creates it, so
        /// Window_StateChanged can use it without a null check.
        /// </summary>
        private System.Windows.Forms.NotifyIcon MyNotifyIcon;

        /// <summary>
        /// The collection is cleared and refilled, never replaced, so anything bound to Files sees
        /// every change.
        /// </summary>
        public ObservableCollection<string> Files
        {
            get { return _files; }
        }
        private ObservableCollection<string> _files = new ObservableCollection<string>();
        /// <summary>
        /// Listing of the Signed subfolder from the latest signing tick; each signing tick
        /// overwrites it.
        /// </summary>
        private List<string> listfilesinfolderSigned = new List<string>();
        /// <summary>
        /// Certificate from the latest picker choice; every signing tick shows the picker again.
        /// </summary>
        private X509Certificate2 cert = null;

        public MainWindow()
        {
            InitializeComponent();
            // Makes the window itself the binding source, so XAML bindings can reach Files.
            DataContext = this;

            string folderbackup = Properties.Settings.Default.FolderBackup;
            // Settings are copied into the text boxes only here; the tick and the upload read
            // Properties.Settings directly each time.
            txtWeb.Text = Properties.Settings.Default.WebAddress;
            txtScan.Text = Properties.Settings.Default.FolderScan;
            txtTime.Text = Properties.Settings.Default.Time;
            txtFileType.Text = Properties.Settings.Default.FileType;
            cksign.IsChecked = Properties.Settings.Default.checksign;

            // A new NotifyIcon starts hidden; Window_StateChanged switches its Visible.
            MyNotifyIcon = new System.Windows.Forms.NotifyIcon();
            //set icon from local  
            MyNotifyIcon.Icon = new Icon("database_up.ico");
            MyNotifyIcon.MouseDoubleClick += new System.Windows.Forms.MouseEventHandler(MyNotifyIcon_MouseDoubleClick);
        }

        /// <summary>
        /// Restoring to Normal fires Window_StateChanged, which hides the icon and brings back the
        /// taskbar button.
        /// </summary>
        private void MyNotifyIcon_MouseDoubleClick(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            this.WindowState = WindowState.Normal;
        }

        /// <summary>
        /// Minimized swaps the taskbar button for the tray icon and a balloon shown for 30000 ms,
        /// 30 seconds; Normal swaps back. Maximized changes neither.
        /// </summary>
        private void Window_StateChanged(object sender, EventArgs e)
        {
            //These lines of code are to be run whenever the even is fired   
            if (this.WindowState == WindowState.Minimized)
            {
                this.ShowInTaskbar = false;
                MyNotifyIcon.BalloonTipTitle = "Đính kèm file tự động";
                MyNotifyIcon.BalloonTipText = "Chương trình đang chạy";
                MyNotifyIcon.ShowBalloonTip(30000);
                MyNotifyIcon.Visible = true;

            }
            else if (this.WindowState == WindowState.Normal)
            {
                MyNotifyIcon.Visible = false;
                this.ShowInTaskbar = true;
            }
        }

        /// <summary>
        /// Opens the Config window and closes this one. This window reads settings into its text
        /// boxes only in its constructor.
        /// </summary>
        private void SaveConfig_Click(object sender, RoutedEventArgs e)
        {
            Config cf = new Config();
            cf.Show();
            this.Close();
        }

        /// <summary>
        /// Appends to the log list box and selects the new last item so it scrolls into view. It
        /// touches a WPF control, so callers off the UI thread go through the dispatcher.
        /// </summary>
        private void LogText(string text)
        {
            DropBox.Items.Add(text);

            //The last item we added to the ListBoxIems then it will go to the last item. 
            //Then the scrollbar will go to the last item.
            DropBox.SelectedIndex = DropBox.Items.Count - 1;
        }

        private void ClearLog()
        {
            DropBox.Items.Clear();
        }

        /// <summary>
        /// Runs one scan at once, then starts a timer that repeats it. Each click builds a further
        /// timer, and timers started before keep ticking.
        /// </summary>
        private void Upload_Click(object sender, RoutedEventArgs e)
        {
            dispatcherTimer_Tick(sender, e);

            DispatcherTimer dispatcherTimer = new DispatcherTimer();
            dispatcherTimer.Tick += new EventHandler(dispatcherTimer_Tick);
            // Time is in minutes: "5" gives new TimeSpan(0, 5, 0), five minutes. Text that is not
            // a number makes Convert.ToInt32 throw here, outside any try, after the first scan has
            // already run.
            int nPhut = Convert.ToInt32(Properties.Settings.Default.Time);
            dispatcherTimer.Interval = new TimeSpan(0, nPhut, 0);
            
            dispatcherTimer.Start();

        }

        // this is your timer tick event handler basically.
        void dispatcherTimer_Tick(object sender, EventArgs e)
        {
            //Thực hiện kiểm tra files
            try
            {
                // The log shows only the current tick. The whole tick, signing included, runs on
                // the UI thread, so the window does not respond until it ends.
                ClearLog();
                string folder = Properties.Settings.Default.FolderScan;
                DirectoryInfo source = new DirectoryInfo(folder);
                string fileT = Properties.Settings.Default.FileType;
                // filesInfo is used only to decide whether anything was found; the paths
                // themselves come from GetFileType below.
                FileInfo[] filesInfo = source.GetFilesByExactMatchExtension(fileT);
                if (filesInfo.Length == 0)
                {
                    LogText("Không tìm thấy file");
                }
                else
                {
                    // _files is filled with the files that are uploaded, the signed ones in signing
                    // mode. That is the list the upload reply is matched against.
                    _files.Clear();
                    // Before the upload, these are the paths handed to signing or, without
                    // signing, uploaded as they are.
                    string[] files = source.GetFileType(fileT);
                    List<string> mang = new List<string>();
                    List<string> mangSigned = new List<string>();

                    foreach (var itemFile in files)
                    {
                        mang.Add(itemFile);
                    }

                    // IsChecked is a nullable bool, so an indeterminate box counts as unchecked.
                    if (cksign.IsChecked == true)
                    {
                        SignProcess _signProcess1 = new SignProcess();
                        try
                        {
                            // Shows the certificate picker over the current user's personal store;
                            // a cancelled picker gives an empty collection.
                            X509Store store = new X509Store(StoreLocation.CurrentUser);
                            store.Open(OpenFlags.ReadOnly);
                            var collection = X509Certificate2UI.SelectFromCollection(store.Certificates, null, null, X509SelectionFlag.SingleSelection);

                            if (collection.Count > 0)
                            {
                                cert = collection[0];   // certificate for use in functions below
                                // Signing goes through SignProcess with the chosen certificate;
                                // the scan folder is then listed again to find what signing left
                                // there.
                                _signProcess1.Ky_mangfile(mang, cert);
                                _signProcess1 = null;
                                GC.Collect(1);
                                //Move file đã ký vào thư mục mới
                                SignProcess _msignProcess = new SignProcess();
                                //Tạo thư mục nếu chưa tồn tại;
                                if (!System.IO.Directory.Exists(folder + @"\Signed"))
                                {
                                    System.IO.Directory.CreateDirectory(folder + @"\Signed");
                                }
                                // The Signed folder exists before any move, so File.Move never
                                // fails for a missing target folder.
                                mangSigned = _msignProcess.ListFilesInFolder(folder);
                                for (int i = 0; i < mangSigned.Count; i++)
                                {
                                    var fileFullName = mangSigned[i];
                                    // The _Signed test is case-sensitive and runs over the full
                                    // path, folder names included.
                                    var vitridautien = fileFullName.IndexOf(@"_Signed");
                                    if (vitridautien != -1)
                                    {
                                        int position;
                                        // For C:\scan\a_Signed.pdf the last backslash leaves
                                        // a_Signed.pdf, which moves to
                                        // C:\scan\Signed\a_Signed.pdf.
                                        position = fileFullName.LastIndexOf(@"\");
                                        var subfileFullName = fileFullName.Substring(position + 1);
                                        // File.Move throws if a file of that name already exists
                                        // in Signed. The catch below then logs the error and the
                                        // tick ends without uploading.
                                        File.Move(fileFullName, folder + @"\Signed\" + subfileFullName);
                                    }
                                }
                                _msignProcess = null;
                                GC.Collect(1);
                                LogText("Sign Into Files Is Completed");
                            }
                            else
                            {
                                // With no certificate chosen the tick ends with nothing uploaded.
                                LogText("Certificate not found");
                                return;
                            }
                        }
                        catch (Exception ex1)
                        {
                            // A failed sign or move ends the tick before the upload. Files already
                            // moved stay in Signed and go out with the next signing tick's upload.
                            LogText("Lỗi !!!");
                            LogText(ex1.Message);
                            return;
                        }

                        SignProcess _fsignProcess = new SignProcess();
                        // The whole Signed folder is uploaded, including files left there by
                        // earlier ticks, not only those signed just now.
                        listfilesinfolderSigned = _fsignProcess.ListFilesInFolder(folder + @"\Signed");
                        // Convert List to Array object
                        string[] filesSigned = listfilesinfolderSigned.ToArray();
                        foreach (var itemFile in filesSigned)
                        {
                            _files.Add(itemFile);
                        }

                        // UploadFiles returns once the send has started; the tick does not wait
                        // for the reply.
                        UploadFiles(filesSigned);
                        _fsignProcess = null;
                        GC.Collect(1);
                    }
                    else
                    {
                        foreach (var itemFile in files)
                        {
                            _files.Add(itemFile);

                        }
                        // Without signing, the scanned paths go to _files and to the upload
                        // unchanged.
                        UploadFiles(files);
                    }


                }
            }
            catch (Exception ex)
            {
                LogText("Lỗi !!!");
                LogText(ex.Message);
            }
        }

        /// <summary>
        /// Signs the given paths with cert through a fresh SignProcess, the same call the tick
        /// makes with its own instance.
        /// </summary>
        public void kymangfile(List<string> listfilesky, X509Certificate2 cert)
        {
            SignProcess _signProcess = new SignProcess();
            _signProcess.Ky_mangfile(listfilesky, cert);
        }
        /// <summary>
        /// Builds one multipart POST holding every file, sends it through a client with progress
        /// reporting, and handles the reply in a continuation on a thread-pool thread.
        /// </summary>
        private void UploadFiles(string[] files)
        {
            ProgressMessageHandler progress = new ProgressMessageHandler();
            progress.HttpSendProgress += HttpSendProgress;

            var request = new HttpRequestMessage();
            MultipartFormDataContent result = new MultipartFormDataContent();
            try
            {
                foreach (string file in files)
                {
                    // A missing or locked file throws here and lands in the catch below. The
                    // streams opened so far stay open until the request or the content is
                    // disposed.
                    FileStream fs = new FileStream(file, FileMode.Open);

                    string strFileName = Path.GetFileName(file);
                    // Every part uses the form field "file" and only the file name, so the server
                    // sees a.pdf, not C:\scan\a.pdf.
                    result.Add(new StreamContent(fs), "file", strFileName);
                }

                request.Method = HttpMethod.Post;
                request.Content = result;
                string user = Properties.Settings.Default.User;
                string pass = Properties.Settings.Default.Password;
                // Adds a header named by the User setting, whose value is the Password setting.
                request.Headers.Add(user, pass);
                string webUrl = Properties.Settings.Default.WebAddress;
                webUrl = webUrl + @"/api/autosynch/";
                request.RequestUri = new Uri(webUrl);
                
                ThreadSafeUpdateStatus(string.Format("Đính kèm {0} files", files.Count()));

                // The progress handler sits in the client's pipeline, so HttpSendProgress fires
                // while the body is sent.
                HttpClient client = HttpClientFactory.Create(progress);
                client.SendAsync(request).
                    ContinueWith(task =>
                                 {
                                     // The send is over, so the files' streams and the client are
                                     // released before the files are copied and deleted.
                                     request.Dispose();
                                     client.Dispose();

                                     // task.Result is read only when the send completed; a send
                                     // that faulted or was canceled shows the error status below.
                                     if (task.Status == TaskStatus.RanToCompletion && task.Result.IsSuccessStatusCode)
                                     {
                                         // The reply body is expected to be a JSON array of
                                         // objects carrying name and size.
                                         ThreadSafeUpdateStatus(string.Format("Đính kèm thành công {0} files", files.Count()));
                                         // Reading Result blocks this thread-pool thread until the
                                         // whole body is read, not the UI thread.
                                         var readTask = task.Result.Content.ReadAsStringAsync();
                                         List<FileDesc> json = JsonConvert.DeserializeObject<List<FileDesc>>(readTask.Result);

                                         // xoa cac file trong main folder
                                         foreach (var item in json)
                                         {
                                             // The list entry is matched by substring, so the
                                             // first path that contains the returned name wins.
                                             // With no match the result is null. _files is searched
                                             // on the UI thread, where it is changed.
                                             string filename = Application.Current.Dispatcher.Invoke(() => _files.FirstOrDefault(i => i.Contains(item.name)));
                                             // With no match, listitem is null: the Remove finds
                                             // nothing, and the text built below is only the
                                             // suffix.
                                             string listitem = filename;
                                             Application.Current.Dispatcher.Invoke(
                                                     DispatcherPriority.Normal,
                                                     new Action(
                                                         delegate()
                                                         {
                                                             _files.Remove(listitem);
                                                         }
                                             )
                                             );

                                             // With size 120 the entry reads "C:\scan\a.pdf -
                                             // Size: 120 KB - " followed by the success text, and
                                             // replaces the bare path in _files.
                                             listitem = listitem + string.Format(" - Size: {0} KB - đính kèm thành công", item.size);
                                             Application.Current.Dispatcher.Invoke(
                                                     DispatcherPriority.Normal,
                                                     new Action(
                                                         delegate()
                                                         {
                                                             _files.Add(listitem);
                                                             LogText(listitem);
                                                         }
                                             )
                                             );
                                             // Runs on the continuation's thread, one file at a
                                             // time, after its list entry is updated.
                                             DeleteFile(filename, item.name);
                                         }
                                     }
                                     else
                                     {
                                         ThreadSafeUpdateStatus("Lỗi! Không đính kèm file được");
                                     }

                                 }
                    );

            }
            catch (Exception ex)
            {
                // Closes the files already added to the request.
                result.Dispose();
                ThreadSafeUpdateStatus("Lỗi! Không đính kèm file được");
                LogText(ex.Message);
            }
        }

        /// <summary>
        /// Called on the sending thread; BeginInvoke queues the bar update without waiting for the
        /// UI.
        /// </summary>
        void HttpSendProgress(object sender, HttpProgressEventArgs e)
        {
            ProgressBar.Dispatcher.BeginInvoke(DispatcherPriority.Normal,
                            new DispatcherOperationCallback(delegate
                            {
                                ProgressBar.Value = e.ProgressPercentage;
                                return null;
                            }), null);
        }
        /// <summary>
        /// Can be called from any thread; the text is queued to the status control's dispatcher.
        /// </summary>
        private void ThreadSafeUpdateStatus(string status)
        {
            StatusIndicator.Dispatcher.BeginInvoke(DispatcherPriority.Normal,
                new DispatcherOperationCallback(delegate
                {
                    StatusIndicator.Text = status;
                    return null;
                }), null);
        }

        /// <summary>
        /// Copies the file into the backup folder first and deletes it only after the copy
        /// succeeds, so a failed copy keeps the original.
        /// </summary>
        private void DeleteFile(string fileFullName, string fileName)
        {
            try
            {
                string scanfolder = Properties.Settings.Default.FolderScan;
                // Backup is a subfolder of the scan folder, also in signing mode.
                string folderbackup = scanfolder + @"\backup";

                // The file's own folder: the scan folder, or its Signed subfolder in signing mode.
                string sourcePath = Path.Combine(Path.GetDirectoryName(fileFullName), fileName);
                string destinationPath = Path.Combine(folderbackup, fileName);

                // A reply name that climbs out is refused: with C:\scan and ..\x.pdf the source
                // resolves to C:\x.pdf, outside the scan folder, and the IOException is logged
                // below.
                if (!IsInsideFolder(scanfolder, sourcePath) || !IsInsideFolder(folderbackup, destinationPath))
                {
                    throw new IOException("Tên file không hợp lệ: " + fileName);
                }

                if (!System.IO.Directory.Exists(folderbackup))
                {
                    System.IO.Directory.CreateDirectory(folderbackup);
                }
                // Copy the file and overwrite if it exists
                File.Copy(sourcePath, destinationPath, true);

                // The file deleted is the full path matched from _files, which can differ from
                // sourcePath built from the reply name.
                File.Delete(fileFullName);

            }
            catch (IOException ex)
            {
                // DeleteFile runs in the upload continuation, off the UI thread.
                Application.Current.Dispatcher.Invoke(
                        DispatcherPriority.Normal,
                        new Action(
                            delegate()
                            {
                                LogText("Lỗi! không xóa file sau khi đính kèm");
                                LogText(ex.Message);
                            }
                )
                );
            }
        }

        /// <summary>
        /// Turns baseFolder into a full path ending in exactly one separator and checks the prefix
        /// ignoring case. The added separator keeps C:\scan2\a.pdf from counting as inside C:\scan;
        /// an empty baseFolder means the current directory.
        /// </summary>
        private static bool IsInsideFolder(string baseFolder, string path)
        {
            string basePath = Path.GetFullPath(string.IsNullOrEmpty(baseFolder) ? "." : baseFolder)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }
    }
}
