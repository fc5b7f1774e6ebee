/*
 * Runs a WPF window that signs a user in against a web login service and then decrypts files
 * chosen from disk. At construction, an XML config next to the executable supplies the login URL
 * and a data path. An INI file under that path gives the folder where the encrypted files are
 * stored. A successful login stores the returned user and hands the returned key to
 * Crypto.Instance. The open, decrypt and decrypt-all handlers work only after that, and they
 * stream each file through CryptStream into the chosen destination.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;

using System.IO.MemoryMappedFiles;
using System.Diagnostics;

namespace DecryptFiles
{
    /// <summary>
    /// Outcome codes for a failed login. The 401 handling in Authenticate copies the server's code
    /// into LoginResponse.ErrorCode; LoginClick acts specially only on NeedAuthCode.
    /// </summary>
    public enum LoginError
    {
        Unknown = 0,
        PasswordExpired = 1,
        NeedAuthCode = 2,
        BlockedUser = 3
    }

    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow
    {
        /// <summary>
        /// Milliseconds, used both as the cancellation delay for the login POST and as the wait
        /// limit for reading its JSON body.
        /// </summary>
        private const int HttpTimeout = 30000;
        /// <summary>
        /// Set only after a successful login and cleared on logout; a null value makes the file
        /// handlers do nothing.
        /// </summary>
        private UserData _user;
        private string _verison;
        private string _loginUrl;
        /// <summary>
        /// Root folder of stored files, read from the INI file in Init; stays null if the config
        /// has no ProgramDataPath entry.
        /// </summary>
        private string _basePath;
        private ObservableCollection<FileItem> _list;
        /// <summary>
        /// False until the first open dialog after a login, so only that dialog starts in the
        /// client's own folder.
        /// </summary>
        private bool _wasOpen;

        public MainWindow()
        {
            InitializeComponent();

            var exe = Assembly.GetExecutingAssembly();
            var version = FileVersionInfo.GetVersionInfo(exe.Location);
            // IntPtr.Size is 8 in a 64-bit process and 4 in a 32-bit one, so the suffix reads
            // "(64-bit)" or "(32-bit)".
            _verison = $"Decrypt {version.FileVersion} ({IntPtr.Size * 8}-bit)";
            var configPath = Path.Combine(Path.GetDirectoryName(exe.Location), "ObnoRa.exe.config");
            if (File.Exists(configPath))
                Init(configPath);
            else
            {
                MessageBox.Show(this, "Can't find file ObnoRa.exe.config", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                // Close is queued on the dispatcher rather than called directly, so the
                // constructor still finishes and the window shuts after the message box.
                Dispatcher.BeginInvoke(new Action(Close));
            }

            _list = new ObservableCollection<FileItem>();
            lbFiles.ItemsSource = _list;

            tbLogin.Focus();
        }
        /// <summary>
        /// Depth-first, case-insensitive search that returns the first element with the given name
        /// at any depth, or null.
        /// </summary>
        private System.Xml.XmlNode FindNode(string name, System.Xml.XmlNode parent)
        {
            foreach (System.Xml.XmlNode node in parent.ChildNodes)
            {
                if (node.Name.Equals(name, StringComparison.CurrentCultureIgnoreCase))
                    return node;
                var child = FindNode(name, node);
                if (child != null)
                    return child;
            }
            return null;
        }
        /// <summary>
        /// Replaces each %SpecialFolder.Name% token with the matching Environment.SpecialFolder
        /// path. For example, "%SpecialFolder.CommonApplicationData%\Data" has
        /// "CommonApplicationData" parsed case-insensitively and replaced. The search then resumes
        /// after the inserted text, so a path that itself contains the marker is not expanded
        /// again. An unknown folder name makes Enum.Parse throw.
        /// </summary>
        private static string SpecialFolderExpand(string pathString)
        {
            int startIndex = 0;
            while (0 <= (startIndex = pathString.IndexOf("%SpecialFolder.", startIndex, StringComparison.OrdinalIgnoreCase)))
            {
                int endIndex = pathString.IndexOf("%", startIndex + "%SpecialFolder.".Length);
                // A marker with no closing percent sign is left as it is, and the scan moves past
                // it.
                if (endIndex < 0)
                {
                    startIndex += "%SpecialFolder.".Length;
                    continue;
                }
                var result = pathString.Substring(startIndex + "%SpecialFolder.".Length, endIndex - startIndex - "%SpecialFolder.".Length);
                var exp = Environment.GetFolderPath((Environment.SpecialFolder)Enum.Parse(typeof(Environment.SpecialFolder), result, true));
                pathString = pathString.Substring(0, startIndex) + exp + pathString.Substring(endIndex + 1);
                startIndex += exp.Length;
            }
            return pathString;
        }
        /// <summary>
        /// Expands special-folder tokens first, then ordinary %VAR% variables. A path that is still
        /// relative is placed under the executable's directory. Null or empty input comes back
        /// unchanged.
        /// </summary>
        private static string PathExpand(string pathString)
        {
            if (!string.IsNullOrEmpty(pathString))
            {
                pathString = Environment.ExpandEnvironmentVariables(SpecialFolderExpand(pathString));
                if (!Path.IsPathRooted(Environment.ExpandEnvironmentVariables(pathString)))
                    pathString = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"\" + pathString;
            }
            return pathString;
        }
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern uint GetPrivateProfileString(string lpAppName, string lpKeyName, string lpDefault,
                                                          StringBuilder lpReturnedString, uint nSize, string lpFileName);
        /// <summary>
        /// Reads a key from the [Settings] section of an INI file into a 1024-character buffer. It
        /// returns null when the API copies no characters, which happens both for a missing key and
        /// for an empty value.
        /// </summary>
        private static string ReadString(string key, string configPath)
        {
            StringBuilder sb = new StringBuilder(1024);
            return GetPrivateProfileString("Settings", key, null, sb, 1024, configPath) > 0 ? sb.ToString() : null;
        }
        private void Init(string configPath)
        {
            // XmlResolver is set to null so that loading the config never fetches external
            // entities or DTDs.
            System.Xml.XmlDocument doc = new System.Configuration.ConfigXmlDocument();
            using (Stream s = File.Open(configPath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                System.Xml.XmlReader reader = new System.Xml.XmlTextReader(s) { XmlResolver = null };
                doc.Load(reader);
            }
            var appSettings = FindNode("appSettings", doc);
            if (appSettings != null)
                foreach (System.Xml.XmlNode node in appSettings.ChildNodes)
                {
                    // The element name "add" is matched case-sensitively, while the key and value
                    // attribute names are not; a later entry with the same key overwrites an
                    // earlier one.
                    if (node.Name.Equals("add") && node.Attributes != null)
                    {
                        string key = null;
                        string value = null;
                        foreach (System.Xml.XmlAttribute attribute in node.Attributes)
                        {
                            if (attribute.Name.Equals("key", StringComparison.InvariantCultureIgnoreCase))
                                key = attribute.Value;
                            else if (attribute.Name.Equals("value", StringComparison.InvariantCultureIgnoreCase))
                                value = attribute.Value;
                        }
                        if (key != null)
                        {
                            // The ProgramDataPath value is expanded, and
                            // Configs\ViewerProvider\DraneRia.cfg under it is read as an INI file;
                            // its StoreFilesPath entry becomes the base folder for OpenClick.
                            if (key.Equals("ProgramDataPath", StringComparison.InvariantCultureIgnoreCase))
                                _basePath = ReadString("StoreFilesPath", Path.Combine(PathExpand(value), @"Configs\ViewerProvider\DraneRia.cfg"));
                            else if (key.Equals("LoginUrl", StringComparison.InvariantCultureIgnoreCase))
                                _loginUrl = value;
                        }
                    }
                }
        }
        /// <summary>
        /// Builds a fresh client per call, so nothing is shared between logins. _loginUrl must
        /// already be set by Init, because new Uri throws on null.
        /// </summary>
        private HttpClient CreateClient()
        {
            // ServicePointManager is process-wide, so this forces TLS 1.2 for every later
            // HttpWebRequest-based connection in the process, not just this client.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            var httpClient = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
            httpClient.BaseAddress = new Uri(_loginUrl);
            httpClient.DefaultRequestHeaders.Clear();
            httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            httpClient.DefaultRequestHeaders.ConnectionClose = false;
            return httpClient;
        }
        /// <summary>
        /// Blocks the calling thread until the POST completes, so LoginClick runs it on the thread
        /// pool. A 200 response is read as a LoginResponse. A 401 is read as a LoginErrorResponse
        /// and returned as a LoginResponse carrying only ErrorCode and ServiceMessage. Any other
        /// status, or a body that fails or is not read in time, throws.
        /// </summary>
        public LoginResponse Authenticate(string login, string pwd, string code, string version)
        {
            var cts = new CancellationTokenSource(MainWindow.HttpTimeout);
            using (var httpClient = CreateClient())
            using (var response = httpClient.PostAsJsonAsync("api/auth/login", new LoginRequest
                                                             {
                                                                 AuthString = Convert.ToBase64String(Encoding.ASCII.GetBytes(login + "\x10" + pwd)),
                                                                 TwoFACode = Convert.ToBase64String(Encoding.ASCII.GetBytes(code ?? string.Empty)),
                                                                 ClientVersion = version,
                                                                 MachineName = Environment.MachineName
                                                             }, cts.Token).Result)
            {
                Exception exp = null;
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    var task = response.Content.ReadAsAsync<LoginResponse>();
                    task.Wait(MainWindow.HttpTimeout);
                    if (task.Status == TaskStatus.RanToCompletion)
                        return task.Result;
                    // A faulted read rethrows the task's aggregate exception. A read still running
                    // after HttpTimeout becomes a TimeoutException.
                    exp = task.Status == TaskStatus.Faulted ? (task.Exception ?? new Exception("Unhandled exception")) : new TimeoutException("AuthenticateInternal");
                }
                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    var task = response.Content.ReadAsAsync<LoginErrorResponse>();
                    task.Wait(MainWindow.HttpTimeout);
                    if (task.Status == TaskStatus.RanToCompletion)
                    {
                        var json = task.Result;
                        return new LoginResponse { ErrorCode = json.Code, ServiceMessage = json.Message };
                    }
                    exp = task.Status == TaskStatus.Faulted ? (task.Exception ?? new Exception("Unhandled exception")) : new TimeoutException("AuthenticateInternal");
                }
                response.Content?.Dispose();
                // Reached when neither success branch returned. The exception captured from a
                // failed read is preferred; otherwise the server's reason phrase is used, or the
                // status code when that phrase is empty.
                throw exp ?? new HttpRequestException(string.IsNullOrEmpty(response.ReasonPhrase) ? "Server can’t be reached - " + response.StatusCode : response.ReasonPhrase);
            }
        }

        /// <summary>
        /// Also invoked from LoginKeyDown with null arguments, which this handler never reads.
        /// </summary>
        private void LoginClick(object sender, RoutedEventArgs e)
        {
            var login = tbLogin.Text.Trim();
            var pwd = pbPassword.Password;
            string code = null;
            if (string.IsNullOrEmpty(login))
            {
                tbLogin.SelectAll();
                tbLogin.Focus();
                return;
            }
            if (TwoFAGrid.Visibility == Visibility.Visible)
            {
                // All whitespace is stripped, so a code typed as "123 456" is sent as "123456".
                code = Regex.Replace(tbCode.Text, @"\s+", "");
                if (string.IsNullOrEmpty(code))
                {
                    tbCode.SelectAll();
                    tbCode.Focus();
                    return;
                }
            }
            LoginResponse response = null;
            btnLogin.Visibility = Visibility.Hidden;
            imgLogin.IsActive = true;
            // Authentication runs off the UI thread so the busy indicator keeps animating. Every
            // control change is marshalled back through the dispatcher.
            ThreadPool.QueueUserWorkItem((o) =>
            {
                string errorText = null;
                try
                {
                    response = Authenticate(login, pwd, code, _verison);
                }
                catch (Exception exp)
                {
                    errorText = exp.Message;
                }
                Application.Current.Dispatcher.Invoke(() =>
                {
                    imgLogin.IsActive = false;
                    btnLogin.Visibility = Visibility.Visible;
                    if (response != null)
                    {
                        if (response.User != null)
                        {
                            // Resetting _wasOpen makes the next open dialog start in the new
                            // user's client folder.
                            _wasOpen = false;
                            _list.Clear();
                            _user = response.User;
                            UserLabel.Content = "User: " + _user.UserName;
                            ClientLabel.Content = "Client ID: " + _user.ClientId;
                            // The key text returned by the server is passed as ASCII bytes,
                            // together with a fixed second byte value, to the shared Crypto
                            // instance used by CheckFile and CryptStream.
                            Crypto.Instance.Init(Encoding.ASCII.GetBytes(response.Key), Encoding.ASCII.GetBytes("ZALVOVEL"));
                            UserGrid.Visibility = Visibility.Visible;
                            AuthGrid.Visibility = Visibility.Hidden;
                        }
                        else
                        {
                            if (response.ErrorCode == LoginError.NeedAuthCode)
                            {
                                // The first NeedAuthCode reply switches the form to the code field
                                // and returns without an error box. A later one, with the code
                                // field already shown, falls through and reports the server
                                // message.
                                if (TwoFAGrid.Visibility != Visibility.Visible)
                                {
                                    TwoFAGrid.Visibility = Visibility.Visible;
                                    LoginGrid.Visibility = Visibility.Hidden;
                                    tbCode.Focus();
                                    return;
                                }
                                else
                                {
                                    tbCode.Focus();
                                    tbCode.SelectAll();
                                }
                            }
                            errorText = response.ServiceMessage;
                        }
                    }
                    // No user means the attempt failed. The message comes from the caught
                    // exception or from the server, with "Unhandled Error" when both are empty.
                    if (_user == null)
                    {
                        MessageBox.Show(this, "Authentication error: " + Environment.NewLine + (string.IsNullOrEmpty(errorText) ? "Unhandled Error" : errorText), "Login", MessageBoxButton.OK, MessageBoxImage.Error);
                        pbPassword.SelectAll();
                        pbPassword.Focus();
                    }
                });
            });
        }
        private void LogoutClick(object sender, RoutedEventArgs e)
        {
            // Passes nulls to the shared Crypto instance so the previous user's key is no longer
            // set there. The form is then put back at the password step with the code field
            // hidden.
            Crypto.Instance.Init(null, null);
            _user = null;
            _list.Clear();
            tbCode.Clear();
            TwoFAGrid.Visibility = Visibility.Hidden;
            LoginGrid.Visibility = Visibility.Visible;
            AuthGrid.Visibility = Visibility.Visible;
            UserGrid.Visibility = Visibility.Hidden;
        }
        /// <summary>
        /// Writes every listed file into one chosen folder under its original file name.
        /// Identically named sources overwrite each other, because the destination is opened with
        /// FileMode.Create.
        /// </summary>
        private void DecryptAllClick(object sender, RoutedEventArgs e)
        {
            if (_user == null || !_list.Any())
                return;
            var fd = new System.Windows.Forms.FolderBrowserDialog();
            if (fd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                var path = fd.SelectedPath;
                int count = 0;
                bool brk = false;
                bool skip = false;
                foreach (var item in _list)
                {
                    // Errors are shown until the user chooses to continue once; after that skip
                    // turns alerts off, so later failures are silent. For three files where the
                    // second fails and the user clicks Yes, a silent failure of the third gives
                    // "Decrypted files: 1."
                    if (DecryptFileItem(item.FilePath, Path.Combine(path, Path.GetFileName(item.FilePath)), !skip, true, out brk))
                        count++;
                    else
                    {
                        if (brk)
                            break;
                        skip = true;
                    }
                    // Reset after each item so that, once the loop ends normally, brk is true only
                    // if the user chose to stop.
                    brk = false;
                }
                if (!brk)
                    MessageBox.Show(this, "Decrypted files: " + count + ".", "Decrypt", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
        private void OpenClick(object sender, RoutedEventArgs e)
        {
            if (_user != null)
            {
                var ofd = new OpenFileDialog() { Multiselect = true };
                if (!_wasOpen)
                {
                    // The start folder is the INI-configured base path plus the numeric client ID,
                    // for example <base>\42 for client 42.
                    ofd.InitialDirectory = Path.Combine(_basePath, _user.ClientId.ToString());
                    _wasOpen = true;
                }
                if (ofd.ShowDialog() == true)
                    foreach (var file in ofd.FileNames)
                        _list.Add(new FileItem { FilePath = file, Correct = Crypto.Instance.CheckFile(file) });
            }
        }
        private void DecryptFile(FileItem fileItem)
        {
            if (fileItem != null)
            {
                var dlg = new SaveFileDialog() { FileName = Path.GetFileName(fileItem.FilePath) };
                if (dlg.ShowDialog() == true)
                {
                    bool brk;
                    if (DecryptFileItem(fileItem.FilePath, dlg.FileName, true, false, out brk))
                        MessageBox.Show(this, "Selected file is decrypted.", "Decrypt", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
        }
        /// <summary>
        /// Only a left-button double-click starts a decrypt; the file used is whatever the list box
        /// has selected at that moment, and a null selection is ignored by DecryptFile.
        /// </summary>
        private void FileClick(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed && e.ClickCount == 2)
                DecryptFile(lbFiles.SelectedItem as FileItem);
        }
        /// <summary>
        /// Returns true when the whole source has been written to dst. breakOnError can only become
        /// true when askToContinue is set and the user answers No, the default button, to the
        /// continue prompt.
        /// </summary>
        private bool DecryptFileItem(string src, string dst, bool alertError, bool askToContinue, out bool breakOnError)
        {
            breakOnError = false;
            try
            {
                // The check runs before the destination is opened, so a file the current key
                // rejects never creates or truncates dst.
                if (!Crypto.Instance.CheckFile(src))
                    throw new Exception("Wrong file or key");

                using (var rs = new FileStream(src, FileMode.Open, FileAccess.Read))
                using (var fs = new FileStream(dst, FileMode.Create))
                using (var cs = new CryptStream(rs, CryptoStreamMode.Read))
                {
                    // Copies in 128 KiB blocks until Read returns 0. The final zero-length Write
                    // is harmless.
                    var buf = new byte[128 * 1024];
                    int len = 0;
                    do
                    {
                        len = cs.Read(buf, 0, buf.Length);
                        fs.Write(buf, 0, len);
                    }
                    while (len > 0);
                }
                return true;
            }
            catch (Exception exp)
            {
                if (alertError)
                {
                    if (askToContinue)
                        breakOnError = MessageBox.Show(this,
                                                       "Error on file:" + Environment.NewLine + src + Environment.NewLine + exp.Message + Environment.NewLine + Environment.NewLine + "Do you want to continue?", "Error", MessageBoxButton.YesNo, MessageBoxImage.Error, MessageBoxResult.No)
                                       == MessageBoxResult.No;
                    else
                        MessageBox.Show(this, "Error:" + Environment.NewLine + exp.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                // Failures never propagate; the caller learns of them only through the return
                // value and breakOnError.
                return false;
            }
        }
        private void LoginKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
                LoginClick(null, null);
        }

        private void ClearClick(object sender, RoutedEventArgs e)
        {
            _list.Clear();
        }
        private void RemoveClick(object sender, RoutedEventArgs e)
        {
            // A null selection, or an item not in the list, makes Remove return false and leaves
            // the list unchanged.
            _list.Remove(lbFiles.SelectedItem as FileItem);
        }
        private void DecryptClick(object sender, RoutedEventArgs e)
        {
            DecryptFile(lbFiles.SelectedItem as FileItem);
        }
    }
}
