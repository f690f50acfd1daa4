/*
 * Backs a four-page WPF wizard that copies an installed program folder, its licence folders and,
 * when the options are checked, its database and user-template folders into one destination
 * folder. The constructor fills the program list from the machine's uninstall registry entries and
 * the destination list from removable drives, and each item added to either list becomes the
 * selection. The Next command walks the pages; entering the Progress page starts a background task
 * that builds a source-to-destination file list, checks free space and existing files, then copies
 * file by file, sending progress and log updates to the UI thread through the dispatcher. Cancel
 * closes the window, or during a copy signals the shared CancellationTokenSource that the worker
 * checks before each file. Log messages go both to a bound collection and to a text file in the
 * temp folder that is appended to.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Input;
using System.Threading;
using System.Diagnostics;
using System.IO;
using System.Xml;
using Microsoft.Win32;
using System.ComponentModel;
using System.Text;
using System.Linq;

using System.Threading.Tasks;
using System.Windows.Threading;
using System.Windows.Documents;

namespace PrtblBuilder
{
    /// <summary>
    /// Bound collections and properties here belong to the UI thread, so the copy worker changes
    /// them only through Application.Current.Dispatcher, and it logs through the DispatcherWriteLog
    /// wrappers rather than calling WriteLog directly.
    /// </summary>
    public class ViewModel : Vm
    {
        /// <summary>
        /// Page indices in tab order, from 0 for Welcome to 3 for Bye. SelectedTabIndex is compared
        /// against these casts, and the Next command also uses Bye + 1 (4), a step past the last
        /// page that finishes the wizard.
        /// </summary>
        public enum PageIDs { Welcome, SelectFolders, Progress, Bye };
        #region Свойства Биндинга
#region _IsDebugRunning
        private bool _IsDebugRunning;
        /// <summary>
        /// Set to true by the constructor when any command-line argument equals "-debug" in any
        /// letter case.
        /// </summary>
        public bool IsDebugRunning
        {
            get { return _IsDebugRunning; }
            set {
                Set(ref _IsDebugRunning, value); 
            }
        }
#endregion
#region _IsCopySettings
        private bool _IsCopySettings;
        public bool IsCopySettings
        {
            get { return _IsCopySettings; }
            set {
                Set(ref _IsCopySettings, value); 
            }
        }
        private bool _IsCopyDataBase;
        /// <summary>
        /// Only its value at construction time is copied into the matching CopySettings item; the
        /// copy worker reads that item, not this property, so a later change here does not affect a
        /// run.
        /// </summary>
        public bool IsCopyDataBase
        {
            get { return _IsCopyDataBase; }
            set {
                Set(ref _IsCopyDataBase, value); 
            }
        }
        private bool _IsCopyUserTemplates;
        public bool IsCopyUserTemplates
        {
            get { return _IsCopyUserTemplates; }
            set {
                Set(ref _IsCopyUserTemplates, value); 
            }
        }
#endregion
#region SelectedTabIndex
        private int _SelectedTabIndex;
        /// <summary>
        /// Index of the visible wizard page, matching PageIDs. The Next command and the worker each
        /// advance it by one, and the enabled state of both Next and Cancel depends on it.
        /// </summary>
        public int SelectedTabIndex
        {
            get { return _SelectedTabIndex; }
            set {
                Set(ref _SelectedTabIndex, value);
            }
        }
#endregion
#region SelectedSourcePrograms
        private ProductDescription _SelectedSourcePrograms;
        /// <summary>
        /// Program whose InstallLocation, Name and Version feed the copy. Next stays disabled on
        /// the SelectFolders page while it is null or its InstallLocation does not exist.
        /// SourcePrograms_CollectionChanged makes each newly added program the selection.
        /// </summary>
        public ProductDescription SelectedSourcePrograms
        {
            get { return _SelectedSourcePrograms; }
            set {
                Set(ref _SelectedSourcePrograms, value);
            }
        }
#endregion
#region SourcePrograms
        private ObservableCollection<ProductDescription> _SourcePrograms = new ObservableCollection<ProductDescription>();
        public ObservableCollection<ProductDescription> SourcePrograms
        {
            get { return _SourcePrograms; }
            set {
                Set(ref _SourcePrograms, value); 
            }
        }
#endregion
#region SelectedDestinationFolders
        private string _SelectedDestinationFolders = string.Empty;
        /// <summary>
        /// Destination root for every copied file and the folder opened at the end. It starts
        /// empty, which keeps Next disabled on SelectFolders until a folder is chosen or added.
        /// </summary>
        public string SelectedDestinationFolders
        {
            get { return _SelectedDestinationFolders; }
            set {
                Set(ref _SelectedDestinationFolders, value);
            }
        }
#endregion
#region DestinationFolders
        private ObservableCollection<string> _DestinationFolders = new ObservableCollection<string>();
        /// <summary>
        /// Filled with the root of each removable drive at construction and by
        /// BtnOpenDestinationFolder; DestinationFolders_CollectionChanged makes each added entry
        /// the selection.
        /// </summary>
        public ObservableCollection<string> DestinationFolders
        {
            get { return _DestinationFolders; }
            set {
                Set(ref _DestinationFolders, value);
            }
        }
#endregion
#region _IsOpenResultFolderSelected
        private bool _IsOpenResultFolderSelected = true;
        /// <summary>
        /// When true at the final Next, the destination folder is opened before shutdown. The
        /// worker's error path forces it and IsVisibleOpenResultFolder to false, so a failed run
        /// never offers or opens the folder.
        /// </summary>
        public bool IsOpenResultFolderSelected
        {
            get { return _IsOpenResultFolderSelected; }
            set {
                Set(ref _IsOpenResultFolderSelected, value);
            }
        }
#endregion
#region IsVisibleOpenResultFolder
        private bool _IsVisibleOpenResultFolder = true;
        public bool IsVisibleOpenResultFolder
        {
            get { return _IsVisibleOpenResultFolder; }
            set {
                Set(ref _IsVisibleOpenResultFolder, value);
            }
        }
#endregion
#region _LogStream
        private StreamWriter _LogStream;
        /// <summary>
        /// Opens the log file on first use, appending with UTF-8 and creating its folder if needed.
        /// Any failure is swallowed and leaves the field null, so the getter tries again on the
        /// next call and WriteLog skips the file through its null-conditional calls.
        /// </summary>
        private StreamWriter LogStream
        {
            get
            {
                if (_LogStream == null)
                {
                    try {
                        string LogDir = Path.GetDirectoryName(LogFileName);
                        if (!Directory.Exists(LogDir))
                        {
                            Directory.CreateDirectory(LogDir);
                        }
                        _LogStream = new StreamWriter(LogFileName, true, Encoding.UTF8);
                    }
                    catch { }
                }
                return _LogStream;
            }
        }
#endregion
#region SelectedLogMessage
        private LogMessage _SelectedLogMessage;
        /// <summary>
        /// Set to the newest entry by LogMessages_CollectionChanged after every add, so a view
        /// bound to it follows the log.
        /// </summary>
        public LogMessage SelectedLogMessage
        {
            get { return _SelectedLogMessage; }
            set
            {
                Set(ref _SelectedLogMessage, value);
            }
        }
        /// <summary>
        /// For use from the worker thread: runs WriteLog synchronously on the UI thread, because a
        /// WPF-bound ObservableCollection may only be changed on its dispatcher thread. The caller
        /// waits until the message is stored, so log order matches call order.
        /// </summary>
        private void DispatcherWriteLog(string message, LogMessage.LogLevel level = LogMessage.LogLevel.Normal, LogMessage.LogType type = LogMessage.LogType.File | LogMessage.LogType.GUI)
        {
            Application.Current.Dispatcher.Invoke(() => WriteLog(message, level, type));
        }
        private void DispatcherWriteLog(LogMessage message, LogMessage.LogType type = LogMessage.LogType.File | LogMessage.LogType.GUI)
        {
            Application.Current.Dispatcher.Invoke(() => WriteLog(message, type));
        }
        /// <summary>
        /// Wraps the text and level into a LogMessage and hands it to the overload below, which
        /// does the writing.
        /// </summary>
        private void WriteLog(string message, LogMessage.LogLevel level = LogMessage.LogLevel.Normal, LogMessage.LogType type = LogMessage.LogType.File | LogMessage.LogType.GUI)
        {
            WriteLog(new LogMessage { Message = message, Level = level }, LogMessage.LogType.File | LogMessage.LogType.GUI);
        }
        /// <summary>
        /// Must run on the UI thread. The two flags are tested separately: File | GUI writes to
        /// both targets, a single flag writes to one, and a value with neither writes nothing.
        /// </summary>
        private void WriteLog(LogMessage message, LogMessage.LogType type = LogMessage.LogType.File | LogMessage.LogType.GUI)
        {
            if ((type & LogMessage.LogType.GUI) == LogMessage.LogType.GUI)
            {
                // Adding raises LogMessages_CollectionChanged, which makes this message the
                // selected one.
                LogMessages.Add(message);
            }
            if ((type & LogMessage.LogType.File) == LogMessage.LogType.File)
            {
                // Each line is local time as year.month.day hour:minute:second.millisecond, a tab,
                // the level in brackets, a tab and the text. Flushing after every line puts each
                // entry on disk before the next step runs.
                LogStream?.WriteLine(String.Format("{0:yyyy.MM.dd HH:mm:ss.fff}\t[{1}]\t{2}", DateTime.Now, message.Level, message.Message));
                LogStream?.Flush();
            }
        }
#endregion
#region LogMessages
        private ObservableCollection<LogMessage> _LogMessages = new ObservableCollection<LogMessage>();
        public ObservableCollection<LogMessage> LogMessages
        {
            get { return _LogMessages; }
            set { Set(ref _LogMessages, value); }
        }
#endregion
#region WelcomeData
        private FlowDocument _WelcomeData;
        public FlowDocument WelcomeData
        {
            get { return _WelcomeData; }
            set { Set(ref _WelcomeData, value); }
        }
#endregion
#region ByeData
        private FlowDocument _ByeData;
        public FlowDocument ByeData
        {
            get { return _ByeData; }
            set { Set(ref _ByeData, value); }
        }
#endregion
#region _ProgressText
        private string _ProgressText = string.Empty;
        public string ProgressText
        {
            get { return _ProgressText; }
            set { Set(ref _ProgressText, value); }
        }
#endregion
#region ProgressCurrent
        /// <summary>
        /// Set to the running file index by the worker; with ProgressTotal set to the file count,
        /// the bar fills once for the overwrite check and again for the copy.
        /// </summary>
        private int _ProgressCurrent = 0;
        public int ProgressCurrent
        {
            get { return _ProgressCurrent; }
            set { Set(ref _ProgressCurrent, value); }
        }
#endregion
#region ProgressTotal
        /// <summary>
        /// Starts at 100 and is replaced by the number of listed files before each of the two
        /// passes.
        /// </summary>
        private int _ProgressTotal = 100;
        public int ProgressTotal
        {
            get { return _ProgressTotal; }
            set { Set(ref _ProgressTotal, value); }
        }
#endregion
#region BtnCancelClick
        private ICommand _btnCancelClick;
        public ICommand BtnCancelClick
        {
            get
            {
                // Cancel closes the main window on every page except Bye. While a copy is running it
                // cancels the copy instead, and the worker reports the run as aborted.
                if (_btnCancelClick == null) _btnCancelClick = new RelayCommand(p => SelectedTabIndex != (int)PageIDs.Bye, p => { if (InProgress) cts.Cancel(); else Application.Current.MainWindow.Close(); });
                return _btnCancelClick;
            }
        }
#endregion
#region BtnNextClick
        /// <summary>
        /// True from entering the Progress page until the worker ends either way. It decides
        /// whether Cancel cancels or closes, and it keeps Next disabled on the Progress page.
        /// </summary>
        private bool InProgress { get; set; }
        private ICommand _btnNextClick;
        public ICommand BtnNextClick
        {
            get
            {
                // Next is enabled on Welcome and Bye at any time, on SelectFolders only when a
                // program with an existing install folder and a non-blank destination are
                // selected, and on Progress only when no copy is running.
                if (_btnNextClick == null) _btnNextClick = new RelayCommand(
                    p => SelectedTabIndex == (int)PageIDs.Welcome ||
                         (SelectedTabIndex == (int)PageIDs.SelectFolders && SelectedSourcePrograms != null && Directory.Exists(SelectedSourcePrograms.InstallLocation) && !string.IsNullOrWhiteSpace(SelectedDestinationFolders)) ||
                         (SelectedTabIndex == (int)PageIDs.Progress && !InProgress) || SelectedTabIndex == (int)PageIDs.Bye,
                    p =>
                    {
                        // The index is advanced before the switch, so each case names the page
                        // being entered: Progress starts the copy, and Bye + 1 is reached by
                        // pressing Next on the Bye page. Entering SelectFolders or Bye needs no
                        // action.
                        SelectedTabIndex++;
                        switch (SelectedTabIndex)
                        {
                            case (int)PageIDs.Progress:
                                // InProgress is set here on the UI thread, before the worker
                                // starts. It keeps Next disabled on the Progress page until the
                                // success or error path clears it.
                                InProgress = true;
                                // The worker runs on a pool thread with the shared token and reads
                                // the selected program and destination directly. A failure
                                // anywhere inside, including a throw on cancel or a refused
                                // overwrite, goes to the catch at the end, which still moves on to
                                // the Bye page.
                                Task.Factory.StartNew(() =>
                                {
                                    try
                                    {
                                        // The handler is added each time a copy starts and reports
                                        // dispatcher exceptions in a message box.
                                        Application.Current.Dispatcher.UnhandledException += new DispatcherUnhandledExceptionEventHandler(Dispatcher_UnhandledException);
                                        this.DispatcherWriteLog($@"Каталог с программой: {SelectedSourcePrograms.InstallLocation}", LogMessage.LogLevel.Info);
                                        this.DispatcherWriteLog($@"Каталог назначения: {SelectedDestinationFolders}", LogMessage.LogLevel.Info);
                                        //Список копируемых файлов
                                        List<CopyFileInfo> files = new List<CopyFileInfo>();
                                        //Общий объем копируемого
                                        long TotalSize = 0;

                                        #region Подсчет файлов программы
                                        // Each source folder block below adds its files to files
                                        // and their sizes to TotalSize, then logs its own count,
                                        // which is 0 when the folder is absent.
                                        int FilesCountProgram = 0;
                                        if (Directory.Exists(SelectedSourcePrograms.InstallLocation))
                                        {
                                            // Each file keeps its path relative to InstallLocation
                                            // under a folder named from the program name and
                                            // version. For InstallLocation C:\App and file
                                            // C:\App\bin\x.dll, Remove leaves \bin\x.dll and Trim
                                            // gives bin\x.dll; with Name P and Version 1.2 the
                                            // destination is DEST\P v1.2\bin\x.dll, DEST being
                                            // SelectedDestinationFolders.
                                            foreach (var file in Directory.GetFiles(SelectedSourcePrograms.InstallLocation, "*.*", SearchOption.AllDirectories))
                                            {
                                                files.Add(new CopyFileInfo
                                                {
                                                    Source = file,
                                                    Destination = Path.GetFullPath(Path.Combine(SelectedDestinationFolders,
                                                                                                SelectedSourcePrograms.Name + " v" + SelectedSourcePrograms.Version,
                                                                                                 file.Remove(0, SelectedSourcePrograms.InstallLocation.Length).Trim('\\')))
                                                });
                                                FilesCountProgram++;
                                                // Sizes are summed from the source files for the
                                                // free-space check. A file that disappears between
                                                // listing and reading its Length makes FileInfo
                                                // throw, which ends the run through the outer catch.
                                                TotalSize += new FileInfo(file).Length;
                                            }
                                        }
                                        this.DispatcherWriteLog($"Найдено файлов программы: {FilesCountProgram}", LogMessage.LogLevel.Info);
                                        #endregion

                                        // First throws if no item has this Id; the constructor
                                        // adds both items, so the lookup finds one. When the
                                        // option is unchecked, the three database folders and the
                                        // three licence data folders are all skipped.
                                        if (CopySettings.First(e => e.Id == CopySettingsItem.SettingsID.CopyDataBases).IsChecked)
                                        {
                                            #region Подсчет файлов баз SW5
                                            int FilesCountDataSW = 0;
                                            if (Directory.Exists(DataSW5Folder))
                                            {
                                                // These folder properties end with a backslash, so
                                                // Remove(0, Length - 1) keeps the separator before
                                                // the relative part and Trim drops it. For a folder
                                                // D:\X\ (length 5) and file D:\X\a\b.db, Remove(0,
                                                // 4) gives \a\b.db and Trim gives a\b.db, placed
                                                // under the matching AppData folder of the
                                                // destination.
                                                foreach (var file in Directory.GetFiles(DataSW5Folder, "*.*", SearchOption.AllDirectories))
                                                {
                                                    // The path passed through FileHelper.GetUNCPath is
                                                    // the one read, sized and copied, while the relative
                                                    // destination part is still cut from the path as
                                                    // listed.
                                                    string uncFile = FileHelper.GetUNCPath(file);
                                                    // All database and licence folders are collected
                                                    // whatever program is selected, each into the
                                                    // subfolder of the product it belongs to.
                                                    var Destination = Path.GetFullPath(Path.Combine(SelectedDestinationFolders, $@"AppData\Syvetra\SmetaWIZARD5\Data".Trim('\\')));
                                                    files.Add(new CopyFileInfo
                                                    {
                                                        Source = uncFile,
                                                        Destination = Path.GetFullPath(Path.Combine(Destination.Trim('\\'),
                                                                                                     file.Remove(0, DataSW5Folder.Length - 1).Trim('\\')))
                                                    });
                                                    FilesCountDataSW++;
                                                    TotalSize += new FileInfo(uncFile).Length;
                                                }
                                            }
                                            this.DispatcherWriteLog($"Найдено файлов баз SW5/EW: {FilesCountDataSW}", LogMessage.LogLevel.Info);
                                            #endregion

                                            #region Подсчет файлов баз ExpertWIZARD
                                            // Same scheme as the block above with its own source
                                            // folder and AppData subfolder; a missing source
                                            // folder just logs a count of 0.
                                            int FilesCountDataEW = 0;
                                            if (Directory.Exists(DataEW5Folder))
                                            {
                                                foreach (var file in Directory.GetFiles(DataEW5Folder, "*.*", SearchOption.AllDirectories))
                                                {
                                                    string uncFile = FileHelper.GetUNCPath(file);
                                                    var Destination = Path.GetFullPath(Path.Combine(SelectedDestinationFolders, $@"AppData\Syvetra\ExpertWIZARD\Data".Trim('\\')));
                                                    files.Add(new CopyFileInfo
                                                    {
                                                        Source = uncFile,
                                                        Destination = Path.GetFullPath(Path.Combine(Destination.Trim('\\'),
                                                                                                     file.Remove(0, DataEW5Folder.Length - 1).Trim('\\')))
                                                    });
                                                    FilesCountDataEW++;
                                                    TotalSize += new FileInfo(uncFile).Length;
                                                }
                                            }
                                            this.DispatcherWriteLog($"Найдено файлов баз SW5/EW: {FilesCountDataEW}", LogMessage.LogLevel.Info);
                                            #endregion

                                            #region Подсчет файлов баз SW4
                                            // Same scheme again for the SW4 database folder, with
                                            // its files going under a separate AppData subfolder
                                            // of the destination.
                                            int FilesCountData4 = 0;
                                            if (Directory.Exists(Data4Folder))
                                            {
                                                foreach (var file in Directory.GetFiles(Data4Folder, "*.*", SearchOption.AllDirectories))
                                                {
                                                    string uncFile = FileHelper.GetUNCPath(file);
                                                    var Destination = Path.GetFullPath(Path.Combine(SelectedDestinationFolders, $@"AppData\Syvetra\SmetaWIZARD4\Data".Trim('\\')));
                                                    files.Add(new CopyFileInfo
                                                    {
                                                        Source = uncFile,
                                                        Destination = Path.GetFullPath(Path.Combine(Destination.Trim('\\'),
                                                                                                     file.Remove(0, Data4Folder.Length - 1).Trim('\\')))
                                                    });
                                                    FilesCountData4++;
                                                    TotalSize += new FileInfo(uncFile).Length;
                                                }
                                            }
                                            this.DispatcherWriteLog($"Найдено файлов баз SW4: {FilesCountData4}", LogMessage.LogLevel.Info);
                                            #endregion

                                            #region Подсчет файлов лицензий баз SW5
                                            // The licence data folders follow the same Length - 1
                                            // cut, each into the license\data subfolder of its
                                            // product's AppData folder.
                                            int FilesCountDataLicenseSW = 0;
                                            if (Directory.Exists(LicenseSW5DataFolder))
                                            {
                                                foreach (var file in Directory.GetFiles(LicenseSW5DataFolder, "*.*", SearchOption.AllDirectories))
                                                {
                                                    string uncFile = FileHelper.GetUNCPath(file);
                                                    var Destination = Path.GetFullPath(Path.Combine(SelectedDestinationFolders, $@"AppData\Syvetra\SmetaWIZARD5\license\data".Trim('\\')));
                                                    files.Add(new CopyFileInfo
                                                    {
                                                        Source = uncFile,
                                                        Destination = Path.GetFullPath(Path.Combine(Destination.Trim('\\'),
                                                                                                     file.Remove(0, LicenseSW5DataFolder.Length - 1).Trim('\\')))
                                                    });
                                                    FilesCountDataLicenseSW++;
                                                    TotalSize += new FileInfo(uncFile).Length;
                                                }
                                            }
                                            this.DispatcherWriteLog($"Найдено файлов лицензий баз SW5/EW: {FilesCountDataLicenseSW}", LogMessage.LogLevel.Info);
                                            #endregion

                                            #region Подсчет файлов лицензий баз ExpertWIZARD
                                            int FilesCountDataLicenseEW = 0;
                                            if (Directory.Exists(LicenseEW5DataFolder))
                                            {
                                                foreach (var file in Directory.GetFiles(LicenseEW5DataFolder, "*.*", SearchOption.AllDirectories))
                                                {
                                                    string uncFile = FileHelper.GetUNCPath(file);
                                                    var Destination = Path.GetFullPath(Path.Combine(SelectedDestinationFolders, $@"AppData\Syvetra\ExpertWIZARD\license\data".Trim('\\')));
                                                    files.Add(new CopyFileInfo
                                                    {
                                                        Source = uncFile,
                                                        Destination = Path.GetFullPath(Path.Combine(Destination.Trim('\\'),
                                                                                                     file.Remove(0, LicenseEW5DataFolder.Length - 1).Trim('\\')))
                                                    });
                                                    FilesCountDataLicenseEW++;
                                                    TotalSize += new FileInfo(uncFile).Length;
                                                }
                                            }
                                            this.DispatcherWriteLog($"Найдено файлов лицензий баз SW5/EW: {FilesCountDataLicenseEW}", LogMessage.LogLevel.Info);
                                            #endregion

                                            #region Подсчет файлов лицензий баз SW4
                                            int FilesCountDataLicense4 = 0;
                                            if (Directory.Exists(License4DataFolder))
                                            {
                                                foreach (var file in Directory.GetFiles(License4DataFolder, "*.*", SearchOption.AllDirectories))
                                                {
                                                    string uncFile = FileHelper.GetUNCPath(file);
                                                    var Destination = Path.GetFullPath(Path.Combine(SelectedDestinationFolders, $@"AppData\Syvetra\SmetaWIZARD4\license\data".Trim('\\')));
                                                    files.Add(new CopyFileInfo
                                                    {
                                                        Source = uncFile,
                                                        Destination = Path.GetFullPath(Path.Combine(Destination.Trim('\\'),
                                                                                                     file.Remove(0, License4DataFolder.Length - 1).Trim('\\')))
                                                    });
                                                    FilesCountDataLicense4++;
                                                    TotalSize += new FileInfo(uncFile).Length;
                                                }
                                            }
                                            this.DispatcherWriteLog($"Найдено файлов лицензий баз SW4: {FilesCountDataLicense4}", LogMessage.LogLevel.Info);
                                            #endregion
                                        }
                                        #region Подсчет файлов лицензий программы SW5
                                        // The product and module licence folders from here on are
                                        // collected whether or not databases are selected.
                                        int FilesCountProductSW = 0;
                                        if (Directory.Exists(LicenseSW5ProductFolder))
                                        {
                                            foreach (var file in Directory.GetFiles(LicenseSW5ProductFolder, "*.*", SearchOption.AllDirectories))
                                            {
                                                var Destination = Path.GetFullPath(Path.Combine(SelectedDestinationFolders, $@"AppData\Syvetra\SmetaWIZARD5\license\product".Trim('\\')));
                                                string uncFile = FileHelper.GetUNCPath(file);
                                                files.Add(new CopyFileInfo
                                                {
                                                    Source = uncFile,
                                                    Destination = Path.GetFullPath(Path.Combine(Destination.Trim('\\'),
                                                                                                 file.Remove(0, LicenseSW5ProductFolder.Length - 1).Trim('\\')))
                                                });
                                                FilesCountProductSW++;
                                                TotalSize += new FileInfo(uncFile).Length;
                                            }
                                        }
                                        this.DispatcherWriteLog($"Найдено файлов лицензий программы SW5/EW: {FilesCountProductSW}", LogMessage.LogLevel.Info);
                                        #endregion

                                        #region Подсчет файлов лицензий программы ExpertWizard
                                        int FilesCountProductEW = 0;
                                        if (Directory.Exists(LicenseEW5ProductFolder))
                                        {
                                            foreach (var file in Directory.GetFiles(LicenseEW5ProductFolder, "*.*", SearchOption.AllDirectories))
                                            {
                                                var Destination = Path.GetFullPath(Path.Combine(SelectedDestinationFolders, $@"AppData\Syvetra\ExpertWIZARD\license\product".Trim('\\')));
                                                string uncFile = FileHelper.GetUNCPath(file);
                                                files.Add(new CopyFileInfo
                                                {
                                                    Source = uncFile,
                                                    Destination = Path.GetFullPath(Path.Combine(Destination.Trim('\\'),
                                                                                                 file.Remove(0, LicenseEW5ProductFolder.Length - 1).Trim('\\')))
                                                });
                                                FilesCountProductEW++;
                                                TotalSize += new FileInfo(uncFile).Length;
                                            }
                                        }
                                        this.DispatcherWriteLog($"Найдено файлов лицензий программы SW5/EW: {FilesCountProductEW}", LogMessage.LogLevel.Info);
                                        #endregion

                                        #region Подсчет файлов лицензий программы SW4
                                        int FilesCountProduct4 = 0;
                                        if (Directory.Exists(License4ProductFolder))
                                        {
                                            foreach (var file in Directory.GetFiles(License4ProductFolder, "*.*", SearchOption.AllDirectories))
                                            {
                                                var Destination = Path.GetFullPath(Path.Combine(SelectedDestinationFolders, $@"AppData\Syvetra\SmetaWIZARD4\license\product".Trim('\\')));
                                                string uncFile = FileHelper.GetUNCPath(file);
                                                files.Add(new CopyFileInfo
                                                {
                                                    Source = uncFile,
                                                    Destination = Path.GetFullPath(Path.Combine(Destination.Trim('\\'),
                                                                                                 file.Remove(0, License4ProductFolder.Length - 1).Trim('\\')))
                                                });
                                                FilesCountProduct4++;
                                                TotalSize += new FileInfo(uncFile).Length;
                                            }
                                        }
                                        this.DispatcherWriteLog($"Найдено файлов лицензий программы SW4: {FilesCountProduct4}", LogMessage.LogLevel.Info);
                                        #endregion

                                        #region Подсчет файлов лицензий модулей SW5
                                        // Module licence folders use the same cut and land in the
                                        // license\module subfolder of each product's AppData
                                        // folder.
                                        int FilesCountModuleSW = 0;
                                        if (Directory.Exists(LicenseSW5ModuleFolder))
                                        {
                                            foreach (var file in Directory.GetFiles(LicenseSW5ModuleFolder, "*.*", SearchOption.AllDirectories))
                                            {
                                                var Destination = Path.GetFullPath(Path.Combine(SelectedDestinationFolders, $@"AppData\Syvetra\SmetaWIZARD5\license\module".Trim('\\')));
                                                string uncFile = FileHelper.GetUNCPath(file);
                                                files.Add(new CopyFileInfo
                                                {
                                                    Source = uncFile,
                                                    Destination = Path.GetFullPath(Path.Combine(Destination.Trim('\\'),
                                                                                                 file.Remove(0, LicenseSW5ModuleFolder.Length - 1).Trim('\\')))
                                                });
                                                FilesCountModuleSW++;
                                                TotalSize += new FileInfo(uncFile).Length;
                                            }
                                        }
                                        this.DispatcherWriteLog($"Найдено файлов лицензий на модули SW5/EW: {FilesCountModuleSW}", LogMessage.LogLevel.Info);
                                        #endregion

                                        #region Подсчет файлов лицензий модулей ExpertWizard
                                        int FilesCountModuleEW = 0;
                                        if (Directory.Exists(LicenseEW5ModuleFolder))
                                        {
                                            foreach (var file in Directory.GetFiles(LicenseEW5ModuleFolder, "*.*", SearchOption.AllDirectories))
                                            {
                                                var Destination = Path.GetFullPath(Path.Combine(SelectedDestinationFolders, $@"AppData\Syvetra\ExpertWIZARD\license\module".Trim('\\')));
                                                string uncFile = FileHelper.GetUNCPath(file);
                                                files.Add(new CopyFileInfo
                                                {
                                                    Source = uncFile,
                                                    Destination = Path.GetFullPath(Path.Combine(Destination.Trim('\\'),
                                                                                                 file.Remove(0, LicenseEW5ModuleFolder.Length - 1).Trim('\\')))
                                                });
                                                FilesCountModuleEW++;
                                                TotalSize += new FileInfo(uncFile).Length;
                                            }
                                        }
                                        this.DispatcherWriteLog($"Найдено файлов лицензий на модули SW5/EW: {FilesCountModuleEW}", LogMessage.LogLevel.Info);
                                        #endregion

                                        #region Подсчет файлов лицензий модулей SW4
                                        int FilesCountModule4 = 0;
                                        if (Directory.Exists(License4ModuleFolder))
                                        {
                                            foreach (var file in Directory.GetFiles(License4ModuleFolder, "*.*", SearchOption.AllDirectories))
                                            {
                                                var Destination = Path.GetFullPath(Path.Combine(SelectedDestinationFolders, $@"AppData\Syvetra\SmetaWIZARD4\license\module".Trim('\\')));
                                                string uncFile = FileHelper.GetUNCPath(file);
                                                files.Add(new CopyFileInfo
                                                {
                                                    Source = uncFile,
                                                    Destination = Path.GetFullPath(Path.Combine(Destination.Trim('\\'),
                                                                                                 file.Remove(0, License4ModuleFolder.Length - 1).Trim('\\')))
                                                });
                                                FilesCountModule4++;
                                                TotalSize += new FileInfo(uncFile).Length;
                                            }
                                        }
                                        this.DispatcherWriteLog($"Найдено файлов лицензий на модули SW4: {FilesCountModule4}", LogMessage.LogLevel.Info);
                                        #endregion

                                        // Unlike the folders above, this removes the full folder
                                        // length; with or without a trailing backslash, Trim then
                                        // drops any leading separator, so C:\T or C:\T\ with file
                                        // C:\T\a.dot both give a.dot. Each access to
                                        // UserTemplateFolder reads the settings file again,
                                        // including once per loop pass.
                                        if (CopySettings.First(e => e.Id == CopySettingsItem.SettingsID.CopyUserTemplates).IsChecked)
                                        {
                                            #region Подсчет пользовательских шаблонов SW5/EW
                                            int FilesCountUserTemplates = 0;
                                            if (Directory.Exists(UserTemplateFolder))
                                            {
                                                foreach (var file in Directory.GetFiles(UserTemplateFolder, "*.*", SearchOption.AllDirectories))
                                                {
                                                    string uncFile = FileHelper.GetUNCPath(file);
                                                    var Destination = Path.GetFullPath(Path.Combine(SelectedDestinationFolders, $@"User\Documents\Templates".Trim('\\')));
                                                    files.Add(new CopyFileInfo
                                                    {
                                                        Source = uncFile,
                                                        Destination = Path.GetFullPath(Path.Combine(Destination.Trim('\\'),
                                                                                                     file.Remove(0, UserTemplateFolder.Length).Trim('\\')))
                                                    });
                                                    FilesCountUserTemplates++;
                                                    TotalSize += new FileInfo(uncFile).Length;
                                                }
                                            }
                                            this.DispatcherWriteLog($"Найдено файлов шаблонов SW5/EW: {FilesCountUserTemplates}", LogMessage.LogLevel.Info);
                                            #endregion
                                        }

                                        // The totals cover every block that ran; TotalSize is in
                                        // bytes and is what the free-space check compares.
                                        this.DispatcherWriteLog($"Всего получено файлов: {files.Count}", LogMessage.LogLevel.Info);
                                        this.DispatcherWriteLog($"Общим объемом: {TotalSize} байт", LogMessage.LogLevel.Info);
                                        // With no files found, both checks and copying are skipped
                                        // and the run still ends on the success path.
                                        if (files.Count > 0)
                                        {
                                            DispatcherWriteLog("Проверяем свободное место для каталога назначения: " + SelectedDestinationFolders);
                                            // Free space is checked on the drive holding the
                                            // destination root, for example D:\ for D:\Port. A
                                            // shortfall throws, so the run ends through the error
                                            // path before anything is copied.
                                            var destroot = Path.GetPathRoot(SelectedDestinationFolders);
                                            DriveInfo drive = new DriveInfo(destroot);
                                            DispatcherWriteLog($"Необходимо дискового пространства: {TotalSize} байт", LogMessage.LogLevel.Info);
                                            DispatcherWriteLog($"Свободно на диске: {drive.TotalFreeSpace} байт", LogMessage.LogLevel.Info);
                                            if (drive.TotalFreeSpace < TotalSize)
                                            {
                                                throw new Exception("Недостаточно свободного места на диске: " + destroot);
                                            }
                                            //Проверим предстоящие перезапись файлов
                                            {
                                                DispatcherWriteLog("Проверка файлов на перезапись");
                                                // Invoke waits for the UI thread, so the total is in
                                                // place before any progress update for this pass is
                                                // queued.
                                                Application.Current.Dispatcher.Invoke(() =>
                                                {
                                                    ProgressTotal = files.Count;
                                                });
                                                int i = 0;
                                                var OverrideFiles = new List<string>();
                                                // This pass only tests whether each destination
                                                // already exists; the collected list is used just
                                                // for its count in the log and the prompt.
                                                foreach (CopyFileInfo file in files.AsParallel())
                                                {
                                                    i++;
                                                    // InvokeAsync queues the update without waiting for
                                                    // the UI thread. The percentage uses integer
                                                    // division: at i = 3 of 8 files, 100 * 3 / 8 shows
                                                    // 37%.
                                                    Application.Current.Dispatcher.InvokeAsync(() =>
                                                    {
                                                        ProgressCurrent = i;
                                                        ProgressText = $"{(100 * i / files.Count):0}% ({i}/{files.Count}) Проверка файлов перед копированием";
                                                    });
                                                    if (File.Exists(file.Destination))
                                                    {
                                                        OverrideFiles.Add(file.Destination);
                                                    }
                                                }
                                                // Logged as a warning only when at least one file
                                                // would be overwritten.
                                                DispatcherWriteLog($"Необходимо перезаписать файлов: {OverrideFiles.Count}", OverrideFiles.Count > 0 ? LogMessage.LogLevel.Warning : LogMessage.LogLevel.Normal);
                                                if (OverrideFiles.Count > 0)
                                                {
                                                    // The prompt defaults to Yes; answering No throws
                                                    // inside the UI-thread delegate so the run stops
                                                    // before any file is copied.
                                                    Application.Current.Dispatcher.Invoke(delegate
                                                    {
                                                        if (MessageBox.Show($"В каталоге назначения уже присутствует файлов {OverrideFiles.Count}\r\nВы действительно хотите их перезаписать?", Application.Current.MainWindow.Title, System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Exclamation, MessageBoxResult.Yes) == MessageBoxResult.No)
                                                        {
                                                            throw new Exception("Пользователь отменил перезапись файлов");
                                                        }
                                                    });
                                                }
                                            }
                                            //После получения списка и соблюдения условий начинаем ПАРАЛЛЕЛЬНОЕ копирование!!!!
                                            {
                                                // The total is set again because the second pass
                                                // runs over the same list from a fresh counter.
                                                Application.Current.Dispatcher.Invoke(() =>
                                                {
                                                    ProgressTotal = files.Count;
                                                });
                                                {
                                                    int i = 0;
                                                    DateTime Started = DateTime.Now;
                                                    foreach (CopyFileInfo file in files.AsParallel())
                                                    {
                                                        i++;
                                                        // The estimate scales elapsed time by remaining over
                                                        // done files: 10 s elapsed after 25 of 100 gives 10
                                                        // * 75 / 25 = 30 s, shown as 00:00:30. The counter
                                                        // is incremented first, so the division never sees
                                                        // zero.
                                                        TimeSpan remaining = TimeSpan.FromSeconds((DateTime.Now - Started).TotalSeconds * (files.Count - i) / i);
                                                        // The hh part shows only the hours component of the
                                                        // span, so an estimate of a day or more drops its
                                                        // days.
                                                        string remainingSTR = remaining.ToString(@"hh\:mm\:ss");
                                                        Application.Current.Dispatcher.InvokeAsync(() =>
                                                        {
                                                            ProgressCurrent = i;
                                                            ProgressText = $"{(100 * i / files.Count):0}% [- {remainingSTR}] ({i}/{files.Count}) {file.Source}";
                                                            // WriteLog runs here inside the queued UI-thread
                                                            // update, so it needs no further dispatching.
                                                            WriteLog("Копирование: " + file.Source + " в " + file.Destination);
                                                        });
                                                        // Cancellation is checked once per file before
                                                        // copying it, so a file already being copied
                                                        // finishes first. The throw sits outside the
                                                        // per-file try, so it reaches the outer catch
                                                        // instead of being logged as one failed file.
                                                        if (cts.IsCancellationRequested)
                                                        {
                                                            //Бросим исключение для прерывания копирования
                                                            throw new Exception("Пользователь запросил отмену во время копирования!");
                                                        }
                                                        // A failure on one file is logged as an error and
                                                        // copying goes on with the next file; such failures
                                                        // still end on the success path.
                                                        try
                                                        {
                                                            FileCopy(file.Source, file.Destination);
                                                        }
                                                        catch (Exception ex)
                                                        {
                                                            this.DispatcherWriteLog($"Копирование закончилось неудачей: {file.Source} ({ex.Message})", LogMessage.LogLevel.Error);
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                        // Priority Send puts this ahead of lower-priority queued
                                        // progress updates. Advancing the index here shows the Bye
                                        // page; the success path and the catch below each advance
                                        // it once.
                                        Application.Current.Dispatcher.Invoke(() =>
                                        {
                                            SelectedTabIndex++;
                                            // Clearing InProgress makes Cancel close the window
                                            // again and lets the Bye page's Next open the folder
                                            // and quit.
                                            InProgress = false;
                                            WriteLog("Копирование завершено");
                                            Application.Current.MainWindow.InvalidateVisual();
                                        }, DispatcherPriority.Send);
                                    }
                                    catch (Exception ex)
                                    {
                                        // Any exception from the steps above ends here: the run is
                                        // marked finished, the offer to open the result folder is
                                        // hidden and cleared, the Bye page is shown, and the
                                        // message is both logged and shown in a box.
                                        Application.Current.Dispatcher.Invoke(delegate
                                        {
                                            InProgress = false;
                                            IsVisibleOpenResultFolder = false;
                                            IsOpenResultFolderSelected = false;
                                            SelectedTabIndex++;
                                            WriteLog("Копирование прервано: " + ex.Message, LogMessage.LogLevel.Error);
                                            System.Windows.MessageBox.Show("Копирование данных было прервано\r\n" + ex.Message, Application.Current.MainWindow.Title, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Stop);
                                        });
                                    }
                                }, cts.Token);
                                break;
                            // Process.Start with a folder path lets the shell open that folder;
                            // Shutdown then ends the application whether or not a folder was
                            // opened.
                            case (int)PageIDs.Bye + 1:
                                if (IsOpenResultFolderSelected) Process.Start(SelectedDestinationFolders);
                                Application.Current.Shutdown();
                                break;
                        }
                    });
                return _btnNextClick;
            }
        }
        /// <summary>
        /// Shows the exception text but leaves Handled unset, so WPF's default handling still
        /// follows.
        /// </summary>
        private void Dispatcher_UnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            MessageBox.Show("Что-то пошло не так:\r\n" + e.Exception.Message, Application.Current.MainWindow.Title, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Stop);
        }
        /// <summary>
        /// Called from the worker thread. An existing destination is logged and then overwritten;
        /// otherwise its parent folder is created first when missing, because File.Copy does not
        /// create folders. Errors go back to the caller, which logs them for that file.
        /// </summary>
        private void FileCopy(string Source, string Destination)
        {
            if (File.Exists(Destination))
            {
                DispatcherWriteLog("Файл существует и будет перезаписан: " + Destination, LogMessage.LogLevel.Warning);
            }
            else
            {
                //Если файл не существует, то проверим присутствие каталога
                if (!Directory.Exists(Path.GetDirectoryName(Destination)))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(Destination));
                    DispatcherWriteLog("Создан каталог: " + Path.GetDirectoryName(Destination), LogMessage.LogLevel.Info);
                }
            }
            File.Copy(Source, Destination, true);
        }
#endregion
#region BtnOpenProductFolder
        private ICommand _btnOpenProductFolder;
        public ICommand BtnOpenProductFolder
        {
            get
            {
                // Always enabled. Lets the user add a program by picking its main executable: the
                // file name, compared case-insensitively, chooses one of two product names, and
                // the file's folder becomes InstallLocation.
                if (_btnOpenProductFolder == null) _btnOpenProductFolder = new RelayCommand(
                    p => true,
                    p =>
                    {
                        OpenFileDialog ofd = new OpenFileDialog
                        {
                            CheckFileExists = true,
                            RestoreDirectory = true,
                            Filter = "SmetaWIZARD5|sw5.exe|ExpertWIZARD|ew.exe|Все файлы|*.*",
                            FileName = "sw5.exe"
                        };
                        if (ofd.ShowDialog() == true)
                        {
                            if (!File.Exists(ofd.FileName))
                            {
                                MessageBox.Show("Не найдено приложение SW5.exe или EW.exe", Application.Current.MainWindow.Title, MessageBoxButton.OK, MessageBoxImage.Stop);
                                return;
                            }
                            // FileVersionInfo reads the file's version resource; ProductVersion
                            // may be null when there is none, and the program folder in the
                            // destination then ends in just " v".
                            var finfo = FileVersionInfo.GetVersionInfo(ofd.FileName);
                            string dir = Path.GetDirectoryName(ofd.FileName);
                            string FileName = Path.GetFileName(ofd.FileName);
                            if (string.Compare("sw5.exe", FileName, true) == 0)
                            {
                                // Adding raises SourcePrograms_CollectionChanged, so the new entry
                                // becomes the selected program.
                                SourcePrograms.Add(new ProductDescription
                                {
                                    Name = "SmetaWIZARD5",
                                    Version = finfo.ProductVersion,
                                    InstallLocation = dir
                                });
                            }
                            else if (string.Compare("ew.exe", FileName, true) == 0)
                            {
                                SourcePrograms.Add(new ProductDescription
                                {
                                    Name = "ExpertWIZARD",
                                    Version = finfo.ProductVersion,
                                    InstallLocation = dir
                                });
                            }
                            else
                            {
                                // Any other executable is refused and nothing is added to the
                                // list.
                                MessageBox.Show("Выбрано неизвестное приложение. Ожидалось SW5.exe или EW.exe", Application.Current.MainWindow.Title, MessageBoxButton.OK, MessageBoxImage.Stop);
                            }
                        }
                    });
                return _btnOpenProductFolder;
            }
        }
#endregion
#region BtnOpenDestinationFolder
        private ICommand _btnOpenDestinationFolder;
        public ICommand BtnOpenDestinationFolder
        {
            get
            {
                if (_btnOpenDestinationFolder == null) _btnOpenDestinationFolder = new RelayCommand(
                    p => true,
                    p =>
                    {
                        // Uses the Windows Forms folder dialog; a chosen path that passes the
                        // checks below is added to DestinationFolders, which also selects it.
                        var ofd = new System.Windows.Forms.FolderBrowserDialog
                        {
                            Description = "ВЫберите каталог или диск, на который необходимо сформировать портативную версию"
                        };
                        if (ofd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                        {
                            // A folder with any file or subfolder asks for confirmation,
                            // defaulting to No; any answer but Yes abandons the choice.
                            if (Directory.GetFiles(ofd.SelectedPath).Length > 0 || Directory.GetDirectories(ofd.SelectedPath).Length > 0)
                            {
                                if (MessageBox.Show($"Выбранный каталог не пустой!\r\nРекомендуется выбрать пустой каталог!\r\nВ противном случае файлы будут переписаны\r\nХотите использовать этот каталог?", Application.Current.MainWindow.Title, MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes) return;
                            }
                            // An exact repeat of an existing entry is ignored. CompareTo is
                            // culture-sensitive and case-sensitive, so D:\ and d:\ count as
                            // different entries.
                            if (DestinationFolders.Count > 0 && DestinationFolders.Count(f => f.CompareTo(ofd.SelectedPath) == 0) > 0) return;
                            DestinationFolders.Add(ofd.SelectedPath);
                        }
                    });
                return _btnOpenDestinationFolder;
            }
        }

        /// <summary>
        /// Every path below is expanded from environment variables once, when the object is built.
        /// The folder paths end with a backslash, which the Length - 1 cut in the worker depends
        /// on.
        /// </summary>
        private string SettingsSW5File { get; }
        = Environment.ExpandEnvironmentVariables(@"%LocalAppData%\Syvetra\SmetaWIZARD5\Settings.app");
        private string SettingsEW5File { get; }
        = Environment.ExpandEnvironmentVariables(@"%LocalAppData%\Syvetra\ExpertWIZARD\Settings.app");
        private string DataSW5Folder { get; }
        = Environment.ExpandEnvironmentVariables(@"%ProgramData%\Syvetra\SmetaWIZARD5\Data\");
        private string DataEW5Folder { get; }
        = Environment.ExpandEnvironmentVariables(@"%ProgramData%\Syvetra\ExpertWIZARD\Data\");
        private string Data4Folder { get; }
        = Environment.ExpandEnvironmentVariables(@"%ProgramData%\Syvetra\SmetaWIZARD4\Data\");
        private string LicenseSW5DataFolder { get; }
        = Environment.ExpandEnvironmentVariables(@"%ProgramData%\Syvetra\SmetaWIZARD5\license\data\");
        private string LicenseEW5DataFolder { get; }
        = Environment.ExpandEnvironmentVariables(@"%ProgramData%\Syvetra\ExpertWIZARD\license\data\");
        private string License4DataFolder { get; }
        = Environment.ExpandEnvironmentVariables(@"%ProgramData%\Syvetra\SmetaWIZARD4\license\data\");
        private string LicenseSW5ProductFolder { get; }
        = Environment.ExpandEnvironmentVariables(@"%ProgramData%\Syvetra\SmetaWIZARD5\license\product\");
        private string LicenseEW5ProductFolder { get; }
        = Environment.ExpandEnvironmentVariables(@"%ProgramData%\Syvetra\ExpertWIZARD\license\product\");
        private string License4ProductFolder { get; }
        = Environment.ExpandEnvironmentVariables(@"%ProgramData%\Syvetra\SmetaWIZARD4\license\product\");
        private string LicenseSW5ModuleFolder { get; }
        = Environment.ExpandEnvironmentVariables(@"%ProgramData%\Syvetra\SmetaWIZARD5\license\module\");
        private string LicenseEW5ModuleFolder { get; }
        = Environment.ExpandEnvironmentVariables(@"%ProgramData%\Syvetra\ExpertWIZARD\license\module\");
        private string License4ModuleFolder { get; }
        = Environment.ExpandEnvironmentVariables(@"%ProgramData%\Syvetra\SmetaWIZARD4\license\module\");

        /// <summary>
        /// Fallback template folders under the user's Documents, returned by UserTemplateFolder
        /// when no settings file supplies a path.
        /// </summary>
        private string DefaultUserTemplateSW5Path { get; }
        = Environment.ExpandEnvironmentVariables(@"%UserProfile%\Documents\Syvetra\SmetaWIZARD5\Templates\");

        private string DefaultUserTemplateEW5Path { get; }
        = Environment.ExpandEnvironmentVariables(@"%UserProfile%\Documents\Syvetra\ExpertWIZARD\Templates\");
#endregion
        /// <summary>
        /// The first settings file is used whenever it exists. The second is read only when the
        /// first is absent. A read error, a missing node or a missing attribute falls back to the
        /// default template folder of the product whose file was read, or of SW5 when neither
        /// file exists.
        /// </summary>
        private string UserTemplateFolder
        {
            get
            {
                // The XPath selects an application element that has a templatepath attribute,
                // under a root settings element whose version attribute is 1; the attribute is
                // checked again before its value is read.
                const string xPathUserSettingsTemplateSW5Path = "settings[@version=1]/software/syvetra/smetawizard5/bcgworkspace/settings/application[@templatepath]";
                if (File.Exists(SettingsSW5File))
                {
                    XmlDocument config = new XmlDocument();
                    try
                    {
                        config.Load(SettingsSW5File);
                        var attr = config.SelectSingleNode(xPathUserSettingsTemplateSW5Path);
                        if (attr != null && attr.Attributes["templatepath"] != null)
                        {
                            return attr.Attributes["templatepath"].Value;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Logged through the dispatcher because this getter is also read on the
                        // worker thread; after logging, the getter falls through to the SW5
                        // default.
                        DispatcherWriteLog($"Ошибка чтения настроек пользователя {SettingsSW5File}: " + ex.Message, LogMessage.LogLevel.Error);
                    }
                }
                else
                {
                    const string xPathUserSettingsTemplateEWPath = "settings[@version=1]/software/syvetra/expertwizard/bcgworkspace/settings/application[@templatepath]";
                    if (File.Exists(SettingsEW5File))
                    {
                        XmlDocument config = new XmlDocument();
                        try
                        {
                            config.Load(SettingsEW5File);
                            var attr = config.SelectSingleNode(xPathUserSettingsTemplateEWPath);
                            if (attr != null && attr.Attributes["templatepath"] != null)
                            {
                                return attr.Attributes["templatepath"].Value;
                            }
                        }
                        catch (Exception ex)
                        {
                            this.DispatcherWriteLog($"Ошибка чтения настроек пользователя {SettingsEW5File}: " + ex.Message, LogMessage.LogLevel.Error);
                        }
                        return DefaultUserTemplateEW5Path;
                    }
                }
                return DefaultUserTemplateSW5Path;
            }
        }
        /// <summary>
        /// One token source for the object's whole life: Cancel signals it, the worker checks it
        /// before each file, and it is also passed to StartNew.
        /// </summary>
        private System.Threading.CancellationTokenSource cts = new System.Threading.CancellationTokenSource();
        /// <summary>
        /// The collection handlers are hooked first, so every addition below already selects
        /// itself; the explicit selections further down then reset each list to its first entry.
        /// </summary>
        public ViewModel()
        {
            this.SourcePrograms.CollectionChanged += SourcePrograms_CollectionChanged;
            this.DestinationFolders.CollectionChanged += DestinationFolders_CollectionChanged;
            this.LogMessages.CollectionChanged += LogMessages_CollectionChanged;
            foreach (var arg in Environment.GetCommandLineArgs())
            {
                if (arg.ToLower() == "-debug")
                {
                    IsDebugRunning = true;
                }
            }
            // The registry scan runs on a task, but reading Result blocks the constructor until it
            // finishes; an empty array adds no programs.
            using (var Prog = Task<ProductDescription[]>.Factory.StartNew(() => { return DefaultSourcePrograms(); }))
            {
                foreach (var program in Prog.Result)
                {
                    SourcePrograms.Add(program);
                }
            }
            // The root of each removable drive, such as E:\, is offered as a destination.
            foreach (var drive in DriveInfo.GetDrives())
            {
                if (drive.DriveType == DriveType.Removable)
                    DestinationFolders.Add(drive.Name);
            }
            // Adding each drive selected it in turn; this resets the selection to the first drive.
            if (DestinationFolders.Count > 0) SelectedDestinationFolders = DestinationFolders[0];

            // Likewise each added program was selected in turn; this selects the first one found.
            if (SourcePrograms.Count > 0) SelectedSourcePrograms = SourcePrograms[0];
            // IsChecked is copied from IsCopyDataBase and IsCopyUserTemplates, which nothing has
            // set yet, so both options start unchecked. The worker looks up these two items by Id.
            CopySettings.Add(new CopySettingsItem { Id = CopySettingsItem.SettingsID.CopyDataBases, Name = "Копировать базы данных", Description = "Произвести копирование баз данных и их лицензии", IsChecked = IsCopyDataBase });
            CopySettings.Add(new CopySettingsItem { Id = CopySettingsItem.SettingsID.CopyUserTemplates, Name = "Копировать пользовательские шаблоны", Description = "Произвести копирование пользовательских шаблонов", IsChecked = IsCopyUserTemplates });
        }
        ~ViewModel()
        {
        }
        /// <summary>
        /// Selects the last of the added items so the log view follows the newest message; removals
        /// and resets leave the selection alone.
        /// </summary>
        private void LogMessages_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == NotifyCollectionChangedAction.Add && e.NewItems.Count > 0)
            {
                SelectedLogMessage = (LogMessage)e.NewItems[e.NewItems.Count - 1];
            }
        }
        /// <summary>
        /// Makes the most recently added destination the selected one.
        /// </summary>
        private void DestinationFolders_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == NotifyCollectionChangedAction.Add && e.NewItems.Count > 0)
            {
                SelectedDestinationFolders = (string)e.NewItems[e.NewItems.Count - 1];
            }
        }
        /// <summary>
        /// Makes the most recently added program the selected one.
        /// </summary>
        private void SourcePrograms_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == NotifyCollectionChangedAction.Add && e.NewItems.Count > 0)
            {
                SelectedSourcePrograms = (ProductDescription)e.NewItems[e.NewItems.Count - 1];
            }
        }
        #endregion
        #region Свойства не Биндинга
        /// <summary>
        /// Holds the two option items added in the constructor; the worker looks up each by Id with
        /// First, so both must stay in the collection.
        /// </summary>
        private ObservableCollection<CopySettingsItem> _CopySettings = new ObservableCollection<CopySettingsItem>();
        public ObservableCollection<CopySettingsItem> CopySettings
        {
            get { return _CopySettings; }
            set { Set(ref _CopySettings, value); }
        }
        /// <summary>
        /// Searches the machine-wide uninstall entries in both the 32-bit and 64-bit registry views
        /// and keeps entries whose Contact matches a fixed string and whose DisplayName is one of
        /// two product names. An exception inside the scan returns whatever was collected before
        /// it; the outer catch returns an empty array.
        /// </summary>
        private ProductDescription[] DefaultSourcePrograms()
        {
            try
            {
                List<ProductDescription> Result = new List<ProductDescription>();
                try
                {
                    foreach (var RegistryViewEntry in new RegistryView[] { RegistryView.Registry32, RegistryView.Registry64 })
                    {
                        // A missing uninstall key opens as null and is skipped, as is any subkey
                        // that fails to open.
                        using (var BaseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryViewEntry))
                        using (var key = BaseKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"))
                        if (key != null)
                        {
                            foreach (var SubKey in key.GetSubKeyNames())
                            {
                                using (var Inst = key.OpenSubKey(SubKey))
                                if (Inst != null)
                                {
                                    // GetValue returns null for an absent value, and ?. turns that
                                    // into a null string, which never equals the compared text.
                                    if (Inst.GetValue("Contact")?.ToString() == "ЗАО \"IXVORIX\"")
                                    {
                                        if (Inst.GetValue("DisplayName")?.ToString() == "SmetaWIZARD5" ||
                                            Inst.GetValue("DisplayName")?.ToString() == "ExpertWIZARD")
                                        {
                                            // Each value read may be null if the entry lacks it; a
                                            // null InstallLocation later keeps Next disabled,
                                            // since Directory.Exists returns false for null.
                                            Result.Add(new ProductDescription
                                            {
                                                Name = Inst.GetValue("DisplayName")?.ToString(),
                                                Version = Inst.GetValue("DisplayVersion")?.ToString(),
                                                InstallLocation = Inst.GetValue("InstallLocation")?.ToString(),
                                                HelpLink = Inst.GetValue("HelpLink")?.ToString(),
                                                InstallSource = Inst.GetValue("InstallSource")?.ToString(),
                                                HelpTelephone = Inst.GetValue("HelpTelephone")?.ToString(),
                                                InstallDate = Inst.GetValue("InstallDate")?.ToString()
                                            });
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception) { };
                return Result.ToArray();
            }
            catch (Exception) { };
            return new List<ProductDescription>().ToArray();
        }
        /// <summary>
        /// The log file sits in a subfolder of the user's temp folder; LogStream creates that
        /// subfolder on first write.
        /// </summary>
        private string LogFileName { get; } = Path.Combine(Path.GetTempPath(), @".syvetra\PrtblBuilder.log");
#endregion
    }
}
