/*
 * Row editor for one ItemFolder shared by reference with its owner. Fields are filled on Loaded,
 * and Save copies the text boxes back into that object before calling onSave. The owner must
 * assign onSave and onDelete before the buttons are used, since both are called without a null
 * check.
 */
using System.Windows;
using System.Windows.Controls;

namespace scriptmerger.Pages.item
{
    /// <summary>
    /// FolderItem.xaml 的互動邏輯
    /// </summary>
    public partial class FolderItem : UserControl
    {
        public System.Action onSave;

        public System.Action onDelete;

        public FolderItem(ItemFolder item)
        {
            this.item = item;
            InitializeComponent();
            Loaded += FolderItem_Loaded;
        }

        private void FolderItem_Loaded(object sender, RoutedEventArgs e)
        {
            this.txtDirectory.Text = this.item.path;
            this.txtFileType.Text = this.item.filter;
            this.txtOption.Text = this.item.options;
        }

        public ItemFolder item { get; set; }

        private void btnDirBrowse_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog dialog = new Microsoft.Win32.OpenFileDialog();
            if (dialog.ShowDialog() == true)
            {
                // Uses a file dialog and keeps the chosen file's directory. It only changes the
                // text box until Save is clicked.
                this.txtDirectory.Text = System.IO.Path.GetDirectoryName(dialog.FileName);
            }
        }

        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            this.item.path = this.txtDirectory.Text;
            this.item.filter = this.txtFileType.Text;
            this.item.options = this.txtOption.Text;
            onSave();
        }

        private void btnDelete_Click(object sender, RoutedEventArgs e)
        {
            onDelete();
        }
    }
}
