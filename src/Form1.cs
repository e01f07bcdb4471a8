/*
 * Builds the main window's text: takes the cached package hash from config.ini when it exists,
 * then lists each file DownLoadManager still reports for download, with its readable size and a
 * total, in one label.
 */
using System.Text;
using System.Windows.Forms;

namespace QQLanderApplication
{
    public partial class Form1 : Form
    {
        public static Form1 Instance;
        public string m_cache_md5 = "";

        public Form1()
        {
            InitializeComponent();
            Instance = this;
            SystemInfo info = DownLoadManager.GetIniInfo("config.ini");
            if (info != null)
            {
                m_cache_md5 = info.m_zip_md5;
            }
            // Starts at zero because GetDownLoadList adds the sizes to the value it gets; the
            // tests show 5 growing to 1025.
            long all_size = 0;
            StringBuilder list_text = new StringBuilder();
            foreach (DownloadFileInfo file_info in DownLoadManager.GetDownLoadList(ref all_size))
            {
                list_text.AppendLine(file_info.m_file_name + "  " + DownLoadManager.GetAutoSizeString(file_info.m_size));
            }
            list_text.Append("Total: " + DownLoadManager.GetAutoSizeString(all_size));
            m_list_label.Text = list_text.ToString();
        }
    }
}
