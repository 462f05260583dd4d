/*
 * Merges the source files named by a JSON config into one output file and keeps that file up to
 * date. showData loads the config, runs PreChecking against file timestamps and starts watching
 * the first folder. Each change the watcher reports is logged and throttled, then arms MainTimer,
 * whose tick calls regenerating. regenerating joins the sources, removes module wrappers, "export
 * " text and import lines, and can start a configured task. It then polls until the task ends
 * before it turns the icon and background green. Config paths resolve against the config file's
 * directory, and errors are appended to a ".log" file next to it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Linq;
using System.Diagnostics;
using System.Web.Script.Serialization;
using scriptmerger.Pages;
using System.Windows.Shell;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using scriptmerger.model;
using scriptmerger.Lib;

namespace scriptmerger
{
    /// <summary>
    /// MainWindow.xaml 的互動邏輯
    /// </summary>
    public partial class MainWindow : Window
    {
        FileSystemWatcher watcher;
        public MainWindow()
        {
            InitializeComponent();
            // The taskbar entry is created here because regenerating and regeneratingCaller set
            // its progress state and value.
            this.TaskbarItemInfo = new TaskbarItemInfo();
            FileWatcher = new FileWatcherCls();
            FileWatcher.OnChange += regeneratingCaller;
            // One-shot delay: the tick turns the timer off before regenerating, so each time it is
            // enabled it gives exactly one rebuild, one second later.
            MainTimer = new DispatcherTimer();
            MainTimer.Interval = TimeSpan.FromSeconds(1);
            MainTimer.Tick += (a, b) =>
            {
                this.MainTimer.IsEnabled = false;
                this.regenerating();
            };
        }

        /// <summary>
        /// Time of the last accepted change. Because it starts at construction, changes in the
        /// first second after startup are logged but start no rebuild.
        /// </summary>
        DateTime pvTime = DateTime.Now;
        /// <summary>
        /// Every change is logged, but a rebuild is only armed if more than a second has passed
        /// since the last armed one. For example, changes at 0.0s, 0.4s and 1.3s arm at 0.0s and
        /// 1.3s; the 0.4s change only reaches the log.
        /// </summary>
        private void regeneratingCaller(string change)
        {
            using (StreamWriter w = File.AppendText(ConfigFilePath + ".log"))
            {
                w.WriteLine(DateTime.Now.ToString() + "\t" + change);
            }

            if (DateTime.Now - pvTime > TimeSpan.FromSeconds(1))
            {
                // The icon, taskbar and timer belong to the UI thread, so the work is marshalled
                // through the Dispatcher.
                Dispatcher.Invoke(new Action(() =>
                {
                    try
                    {
                        this.TaskbarItemInfo.ProgressValue = 100;
                        this.TaskbarItemInfo.ProgressState = TaskbarItemProgressState.Paused;
                        this.Icon = BitmapFrame.Create(this.OrangeIconPath);
                        MainTimer.IsEnabled = true;
                    }
                    catch (Exception E)
                    {
                        using (StreamWriter w = File.AppendText(ConfigFilePath + ".log"))
                        {
                            w.WriteLine(DateTime.Now.ToString() + "\t" + E.Message);
                        }
                    }

                }));
                pvTime = DateTime.Now;
            }
        }

        public string ConfigFilePath { get; set; }

        internal ScriptFile ConfigData { get; private set; }

        private void btnBrowse_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new Microsoft.Win32.OpenFileDialog();
            if (dialog.ShowDialog() == true)
            {
                ConfigFilePath = dialog.FileName;
                this.showData();
            }
        }

        /// <summary>
        /// If the config is empty or has no ".log" beside it, the setup page opens instead and
        /// nothing is loaded. The setup page's save writes that log, so a saved config takes the
        /// normal path the next time it is opened.
        /// </summary>
        internal void showData()
        {
            var content = File.ReadAllText(ConfigFilePath);
            if (content.Length == 0 || !File.Exists(ConfigFilePath + ".log"))
            {
                Window display = new Window();
                display.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                display.Width = 620;
                display.Height = 950;
                display.Content = new CompileSetup(ConfigFilePath);
                display.Show();
                return;
            }
            var serializer = new JavaScriptSerializer();

            ConfigData = serializer.Deserialize<ScriptFile>(content);
            // The title is the fourth path segment from the end, upper-cased. For
            // C:\w\proj\src\cfg\a.scm it is "PROJ". With fewer than four segments it is empty.
            Title = String.Join(" ", ConfigFilePath.Split('\\').Reverse().Skip(3).Take(1)).ToUpper();
            btnExecute.Visibility = Visibility.Visible;
            PreChecking();

            // The folder path resolves as a URI reference. The directory has no trailing
            // separator, so a relative path resolves against its parent: with the config in
            // C:\p\cfg, "src" gives C:\p\src. An absolute path is used as it is.
            var FolderPath = new Uri(
                    new Uri(Path.GetDirectoryName(ConfigFilePath)),
                    ConfigData.folder[0].path
                );

            FileWatcher.watch(FolderPath.LocalPath);
        }

        /// <summary>
        /// Path.Combine returns an absolute output path unchanged, which is what the setup page's
        /// save dialog stores.
        /// </summary>
        public string outfile
        {
            get
            {
                return Path.Combine(Path.GetDirectoryName(ConfigFilePath), ConfigData.output);
            }
        }

        public string taskAfter
        {
            get
            {
                return Path.Combine(Path.GetDirectoryName(ConfigFilePath), ConfigData.task);
            }
        }
        internal FileWatcherCls FileWatcher { get; private set; }
        public DispatcherTimer MainTimer { get; private set; }

        public Uri GreenIconPath
        {
            get
            {
                return new Uri(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"icons\\green.ico"), UriKind.RelativeOrAbsolute);
            }
        }

        public Uri OrangeIconPath
        {
            get
            {
                return new Uri(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "icons\\orange.ico"), UriKind.RelativeOrAbsolute);
            }
        }
        /// <summary>
        /// Uses the first folder entry's filter for every num. Files in subdirectories come first
        /// and top-level files come last, and this order is the order in which they are merged.
        /// </summary>
        public List<string> SourceFiles(int num)
        {
            var FolderPath = new Uri(
                    new Uri(Path.GetDirectoryName(ConfigFilePath)),
                    ConfigData.folder[num].path
                );

            var TopDirectoryFiles = Directory.GetFiles(FolderPath.LocalPath, ConfigData.folder[0].filter, SearchOption.TopDirectoryOnly);

            var result = Directory.GetFiles(FolderPath.LocalPath, ConfigData.folder[0].filter, SearchOption.AllDirectories).Where(p =>
            {
                return !(TopDirectoryFiles.Contains(p));
            }).ToList();
            result.AddRange(TopDirectoryFiles);

            return result;
        }

        /// <summary>
        /// Rebuilds if the output is missing or older than any source file, otherwise shows the
        /// green icon.
        /// </summary>
        private void PreChecking()
        {

            if (!File.Exists(this.outfile))
            {
                regenerating();
                return;
            }

            var outTime = File.GetLastWriteTime(this.outfile);

            // The cast to nullable makes Max return null on an empty list. null > outTime is
            // false, so no sources means no rebuild.
            if (SourceFiles(0).Max(p => (DateTime?)File.GetLastWriteTime(p)) > outTime)
            {
                regenerating();
                return;
            }

            this.Icon = BitmapFrame.Create(GreenIconPath);
        }
        private void btnExecute_Click(object sender, RoutedEventArgs e)
        {
            this.regenerating();
        }

        /// <summary>
        /// On failure the background turns red and the message is logged and shown. On success a
        /// two-second poll waits for the optional task, then shows "Done" and goes green.
        /// </summary>
        private void regenerating()
        {
            DispatcherTimer timer = new DispatcherTimer();

            this.TaskbarItemInfo.ProgressState = TaskbarItemProgressState.Indeterminate;
            try
            {
                Process processTemp = null;
                File.WriteAllText(this.outfile,
                    String.Join("\n",
                        SourceFiles(0).Select(p =>
                        {
                            // Per file: strip a module wrapper, remove every "export " occurrence
                            // anywhere in the text, split on '\n' and drop lines whose trimmed
                            // start is "import". Files are then joined with '\n'.
                            return String.Join("\n", RemoveModule(File.ReadAllText(p)).Replace("export ", "").Split('\n').Where(t => {
                                return (!t.TrimStart().StartsWith("import"));
                            }));
                        }))
                    );
                if (!String.IsNullOrEmpty(ConfigData.task))
                {
                    var processStartInfo = new ProcessStartInfo();
                    processStartInfo.WorkingDirectory = Path.GetDirectoryName(ConfigFilePath);
                    processStartInfo.FileName = this.taskAfter;

                    // Output and error are redirected and read asynchronously line by line. Both
                    // go to the same handler, so the report box shows the latest line from either
                    // stream.
                    processStartInfo.RedirectStandardOutput = true;
                    processStartInfo.RedirectStandardError = true;
                    processStartInfo.UseShellExecute = false;
                    processStartInfo.CreateNoWindow = true;

                    processTemp = new Process();
                    processTemp.StartInfo = processStartInfo;
                    processTemp.EnableRaisingEvents = true;
                    processTemp.OutputDataReceived += ProcessTemp_OutputDataReceived;
                    processTemp.ErrorDataReceived += ProcessTemp_OutputDataReceived;

                    processTemp.Start();
                    processTemp.BeginOutputReadLine();
                    processTemp.BeginErrorReadLine();
                }

                timer.Interval = TimeSpan.FromSeconds(2);
                timer.Tick += (a, b) =>
                {
                    // Keeps polling while a started task is still running. If no task is
                    // configured, the first tick finishes at once.
                    if (processTemp != null && !processTemp.HasExited)
                    {
                        return;
                    }
                    if (this.WindowState != WindowState.Minimized)
                        this.txtReport.Text = "Done";
                    this.TaskbarItemInfo.ProgressState = TaskbarItemProgressState.None;

                    this.Icon = BitmapFrame.Create(GreenIconPath);

                    timer.IsEnabled = false;
                    timer = null;

                    this.bgPath.Fill = System.Windows.Media.Brushes.Green;
                };
                timer.Start();
            }
            catch (Exception e)
            {
                timer.IsEnabled = false;
                this.WindowState = WindowState.Normal;
                this.bgPath.Fill = System.Windows.Media.Brushes.Red;
                using (StreamWriter w = File.AppendText(ConfigFilePath + ".log"))
                {
                    w.WriteLine(DateTime.Now.ToString() + "\t" + e.Message);
                    this.txtReport.Text = e.Message;
                }

                return;
            }

        }

        /// <summary>
        /// Process raises these events off the UI thread, so the text box is updated through the
        /// Dispatcher. Lines that arrive while the window is minimized are not shown.
        /// </summary>
        private void ProcessTemp_OutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            this.Dispatcher.Invoke(new Action(() =>
            {
                if (this.WindowState != WindowState.Minimized)
                    this.txtReport.Text = e.Data;
            }));
        }

        /// <summary>
        /// Text that starts with "declare module" keeps everything from the newline after that
        /// keyword up to, but not including, the last '}'. "declare module M {\n a;\n}" gives "\n
        /// a;\n".
        /// </summary>
        private string RemoveModule(string v)
        {
            if (!v.Trim().StartsWith("declare module"))
            {
                return v;
            }

            var after = v.Substring(v.IndexOf("\n", v.IndexOf("declare module")));
            return after.Substring(0, after.LastIndexOf("}"));
        }
    }
}
