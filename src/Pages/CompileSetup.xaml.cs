/*
 * Page that edits a config: it loads the file or builds a default, shows the output path and one
 * FolderItem per folder entry, and writes the whole object back as JSON each time a folder item is
 * saved or deleted. Each save also appends "update config" to the config's ".log", which lets the
 * main window load the file afterward.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using scriptmerger.Pages.item;
using System.Web.Script.Serialization;
using scriptmerger.model;

namespace scriptmerger.Pages
{
    /// <summary>
    /// CompileSetup.xaml 的互動邏輯
    /// </summary>
    public partial class CompileSetup : Page
    {
        public ScriptFile item { get; set; }


        public string ConfigFilePath { get; private set; }
        public CompileSetup(string PathName)
        {
            InitializeComponent();
            this.ConfigFilePath = PathName;
            this.txtSCMPath.Text = PathName;
            loadItem();
            Display_Data();
        }

        private void Display_Data()
        {
            // Same derivation as the main window title: the fourth path segment from the end.
            Title = String.Join(" ", ConfigFilePath.Split('\\').Reverse().Skip(3).Take(1)).ToUpper();
            this.txtTargetPath.Text = this.item.output;
            foreach (var folderItem in this.item.folder)
            {
                this.addFolderItem(folderItem);
            }

        }

        private void addFolderItem(ItemFolder folderItem)
        {
            var container = new FolderItem(folderItem);
            container.onSave = this.SaveItem;
            container.onDelete = () =>
            {
                // Entries are removed by reference: the ItemFolder given to this row is the same
                // object the row edits.
                this.item.folder = this.item.folder.Where(p => p != folderItem).ToArray();
                this.Container.Children.Remove(container);
                this.SaveItem();
            };
            this.Container.Children.Add(container);
        }

        /// <summary>
        /// Output is read from the text box only here, so a path picked with Browse is stored only
        /// at the next folder save or delete.
        /// </summary>
        private void SaveItem()
        {
            this.item.output = this.txtTargetPath.Text;
            JavaScriptSerializer ser = new JavaScriptSerializer();
            var result = ser.Serialize(this.item);
            File.WriteAllText(this.ConfigFilePath, result);
            using (StreamWriter w = File.AppendText(ConfigFilePath + ".log"))
            {
                w.WriteLine(DateTime.Now.ToString() + "\t" + "update config");
            }
        }

        private void loadItem()
        {
            var content = File.ReadAllText(ConfigFilePath);
            if (content.Length == 0)
            {
                // An empty file gets output "script.ts" and a single placeholder folder. Nothing
                // is written until a save.
                this.item = new ScriptFile();
                this.item.output = "script.ts";
                this.item.folder = new ItemFolder[] {
                    newFolder()
                };
                return;
            }
            var serializer = new JavaScriptSerializer();
            this.item = serializer.Deserialize<ScriptFile>(content);
        }

        private static ItemFolder newFolder()
        {
            return new ItemFolder {
                path = "<folderpath>",
                filter = "*.ts",
                options = "--no-export"
            };
        }

        private void btnBrowse_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new Microsoft.Win32.SaveFileDialog();
            dialog.FileName = this.item.output;
            if (dialog.ShowDialog() == true)
            {
                this.txtTargetPath.Text = dialog.FileName;
            }
        }

        private void btnNewDirectory_Click(object sender, RoutedEventArgs e)
        {
            var folderItem = newFolder();
            // Added to memory and to the screen only. The file changes at the next save.
            this.item.folder = this.item.folder.Concat(new[] { folderItem }).ToArray();
            this.addFolderItem(folderItem);
        }
    }
}
