/*
 * Shows one button per cps entry of appSettings and, on a click, installs table files and sends
 * two commands to a local service through VZLoop. SetButtons builds the buttons from the config
 * file; configBtn opens ConfigWindow modally, and a close with DialogResult true rebuilds the
 * buttons from the saved settings. A click reads its entry's five fields: field 4 picks which CCAM
 * table set is installed, after CCAM.zip has been extracted into a CCAM folder beside the exe, and
 * fields 1 and 0 go into the two commands. UnzipFile, IsInsideFolder and RemoveIllegalCharacters
 * limit extraction to paths under the destination folder.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using VZTESTREST;
using System.Configuration;
using System.IO;
using ICSharpCode.SharpZipLib.Zip;
using System.Text.RegularExpressions;
using System.Text;
using System.Threading;

namespace GarnoDor
{
    /// <summary>
    /// Logique d'interaction pour MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            SetButtons();
        }

        private void SetButtons()
        {
            // Same count rule as ConfigWindow: all keys but santesocial and santesocialbis are cps
            // entries.
            int i = ConfigurationManager.AppSettings.Count-2;
            // Children are removed from the front until one is left; new buttons are inserted at
            // index 0, so that last child is never removed and stays after them.
            while (mainGrid.Children.Count > 1)
            {
                mainGrid.Children.RemoveAt(0);
            }
            for (int j=0;j<i;j++)
            {
                Configuration config = ConfigurationManager.OpenExeConfiguration(System.Reflection.Assembly.GetEntryAssembly().Location);
                AppSettingsSection appConfig = (AppSettingsSection)config.GetSection("appSettings");
                string[] param = appConfig.Settings["cps" + (j + 1)].Value.Split('|');
                // Tag holds the 1-based entry number as text, which Button_Click turns back into
                // the cpsN key; buttons 61 pixels wide sit 64 pixels apart.
                Button btn = new Button { Height = 61, HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Tag = (j + 1).ToString(), Margin = new Thickness(j * 64, 0, 0, 0), VerticalAlignment = System.Windows.VerticalAlignment.Top, Width = 61 };
                btn.Click += Button_Click;
                btn.Content = new TextBlock { Text = "DR " + param[2] + " " + param[3], Height = 55, Width = 55, TextWrapping = TextWrapping.Wrap,FontSize=10 };
                mainGrid.Children.Insert(0, btn);
            }
            configBtn.Margin = new Thickness(i * 64, 0, 0, 0);
            // The config button takes the slot after the last entry: with 3 entries it sits at 192
            // and the window is 4 * 64 + 13 = 269 wide.
            this.Width = (i + 1) * 64 + 13;
        }

        private void configBtn_Click(object sender, RoutedEventArgs e)
        {
            ConfigWindow cfgwin = new ConfigWindow();
            cfgwin.Closed += new EventHandler(cfgwin_Closed);
            cfgwin.ShowDialog();
        }

        void cfgwin_Closed(object sender, EventArgs e)
        {
            ConfigWindow cfgwin = sender as ConfigWindow;
            if (cfgwin != null)
            {
                // Only an OK close, which saved the settings, triggers a rebuild.
                if (cfgwin.DialogResult.Value)
                {
                    ConfigurationManager.RefreshSection("appSettings");
                    SetButtons();
                }
            }
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            Button btn = sender as Button;
            if (btn != null)
            {
                try
                {
                    int num = Convert.ToInt32(btn.Tag);
                    // The install directory comes from removing the exe file name from its path,
                    // which works only while the file is named exactly GarnoDor.exe.
                    string appDir = System.Reflection.Assembly.GetEntryAssembly().Location.Replace("GarnoDor.exe", "");
                    Configuration config = ConfigurationManager.OpenExeConfiguration(System.Reflection.Assembly.GetEntryAssembly().Location);
                    AppSettingsSection appConfig = (AppSettingsSection)config.GetSection("appSettings");
                    string[] param = appConfig.Settings["cps" + num].Value.Split('|');
                    // Without CCAM.zip the table step is skipped and only the commands are sent.
                    if (File.Exists(appDir + "CCAM.zip"))
                    {
                        // Extraction runs only while no CCAM folder exists, so a replaced zip is
                        // not unpacked again until that folder is gone.
                        if (!Directory.Exists(appDir + "CCAM"))
                        {
                            using (Stream zip = File.OpenRead(appDir + "CCAM.zip"))
                            {
                                UnzipFile(zip, appDir, new string[] { ".tab", ".xml", ".srt" });
                            }
                        }
                        // Field 4 picks the table set and coordination letter: 1 gives set 1 with
                        // N, 2 gives set 2 with N, 3 gives set 1 with O; any other value copies
                        // nothing.
                        switch (param[4])
                        {
                            case "1":
                                InstallTables(appDir, "1", "N", appConfig);
                                break;
                            case "2":
                                InstallTables(appDir, "2", "N", appConfig);
                                break;
                            case "3":
                                InstallTables(appDir, "1", "O", appConfig);
                                break;
                        }
                    }
                    // Field 1 is wrapped as CG0 + field + 01 and field 0 gets a P prefix, so a new
                    // row's defaults 9999|10|||1 send CG01001 then P9999. Replies are not read,
                    // and VZLoop returns an empty string instead of throwing when a request fails.
                    VZLoop vz = new VZLoop();
                    vz.SSV_Command(1, "CG0" + param[1] + "01");
                    // The UI thread is blocked for one second between the two commands.
                    Thread.Sleep(1000);
                    vz.SSV_Command(1, "P" + param[0]);
                }
                catch (Exception ex)
                {
                    // Errors from the config lookup, extraction or file copies land here as a
                    // message, and the rest of the click is skipped.
                    MessageBox.Show(ex.Message);
                }
            }
        }

        private void InstallTables(string appDir, string tableSet, string coordination, AppSettingsSection appConfig)
        {
            // Every copy overwrites its target; a missing source file throws and stops the
            // remaining copies.
            string source = appDir + "CCAM\\" + tableSet + "\\";
            // The santesocial value is joined directly to the file name, so it must end with a
            // path separator.
            File.Copy(source + "tablebin.srt", appConfig.Settings["santesocial"].Value + "tablebin.srt", true);
            if (appConfig.Settings["santesocialbis"].Value.Length > 0)
            {
                File.Copy(source + "tablebin.srt", appConfig.Settings["santesocialbis"].Value + "tablebin.srt", true);
            }
            File.Copy(source + "CCAM.tab", "C:\\pyxvital\\Tables\\CCAM.tab", true);
            File.Copy(source + "Ccam.xml", "C:\\pyxvital\\Tables\\Ccam.xml", true);
            File.Copy(source + "Ccambis.tab", "C:\\pyxvital\\Tables\\Ccambis.tab", true);
            File.Copy(source + "tablebin1.tab", "C:\\pyxvital\\Tables\\tablebin1.tab", true);
            if (File.Exists("c:\\pyxvital\\Pyxvital.ini"))
            {
                // The ini is read and written as Windows-1252. The first matching branch wins: an
                // O or N value is swapped for the new letter, another value gets the letter
                // inserted right after '=', a missing key is added on a line after the [MT]
                // header, and without that header the text is written back unchanged.
                string ini = File.ReadAllText("c:\\pyxvital\\Pyxvital.ini", Encoding.GetEncoding(1252));
                if (ini.Contains("Option_coordination=O")) ini = ini.Replace("Option_coordination=O", "Option_coordination=" + coordination);
                else if (ini.Contains("Option_coordination=N")) ini = ini.Replace("Option_coordination=N", "Option_coordination=" + coordination);
                else if (ini.Contains("Option_coordination=")) ini = ini.Replace("Option_coordination=", "Option_coordination=" + coordination);
                else ini = ini.Replace("[MT]", "[MT]\r\nOption_coordination=" + coordination + "\r\n");
                File.WriteAllText("c:\\pyxvital\\Pyxvital.ini", ini, Encoding.GetEncoding(1252));
            }
        }

        /// <summary>
        /// Reads the zip entry by entry, writes those that pass the extension and folder checks
        /// under destinationDir, and returns how many were accepted. Errors are swallowed, so a
        /// partial extraction still returns normally. destinationDir is joined directly to entry
        /// names and must end with a separator.
        /// </summary>
        private int UnzipFile(Stream datas, string destinationDir, string[] extentions = null)
        {
            int nbrejected = 0, nbaccepted = 0;
            bool accepted;
            try
            {
                if (datas.Length > 0)
                {
                    ZipInputStream zipStream = new ZipInputStream(datas);
                    ZipEntry entry;
                    while ((entry = zipStream.GetNextEntry()) != null)
                    {
                        // Each entry's folder is created when it resolves inside destinationDir,
                        // even for entries rejected below.
                        string directoryName = Path.GetDirectoryName(entry.Name);
                        //creation des repertoires
                        if (IsInsideFolder(destinationDir, destinationDir + directoryName) && !Directory.Exists(destinationDir + directoryName)) Directory.CreateDirectory(destinationDir + directoryName);
                        // With a filter, a name containing any listed extension anywhere is
                        // accepted, so CCAM/1/Ccam.xml passes on .xml; a null filter accepts every
                        // entry.
                        accepted = false;
                        if (extentions != null)
                        {
                            foreach (string ext in extentions)
                            {
                                if ((entry.Name.Length > 5 && entry.Name.Substring(entry.Name.Length - 5).Contains(ext)) || entry.Name.Contains(ext))
                                {
                                    accepted = true;
                                    break;
                                }
                            }
                        }
                        else accepted = true;
                        // The name is cleaned as it will be when the file is created, and a
                        // cleaned path that resolves outside destinationDir, for example through
                        // '..', is rejected.
                        if (accepted && !IsInsideFolder(destinationDir, destinationDir + RemoveIllegalCharacters(entry.Name))) accepted = false;
                        if (accepted)
                        {                            
                                nbaccepted++;
                                try
                                {
                                    // The entry is copied in 4 KB blocks until Read returns 0; a
                                    // failure here is ignored and the entry still counts as
                                    // accepted.
                                    FileStream fs = File.Create(destinationDir + RemoveIllegalCharacters(entry.Name));
                                    int size = 4096;
                                    byte[] buffer = new byte[4096];
                                    while (true)
                                    {
                                        size = zipStream.Read(buffer, 0, buffer.Length);
                                        if (size > 0)
                                        {
                                            fs.Write(buffer, 0, size);
                                        }
                                        else break;
                                    }
                                    fs.Close();
                                }
                                catch (Exception)
                                {
                                }                           
                        }
                        else
                        {
                            // Rejected entries are read to their end and discarded.
                            nbrejected++;
                            try
                            {
                                int size = 4096;
                                byte[] buffer = new byte[4096];
                                while (true)
                                {
                                    size = zipStream.Read(buffer, 0, buffer.Length);
                                    if (size <= 0) break;
                                }
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                    zipStream.Close();
                }
            }
            catch (Exception)
            {
            }
            // Button_Click ignores this count.
            return nbaccepted;
        }
        /// <summary>
        /// Both paths are made absolute and compared ignoring case, with the root ending in a
        /// separator so C:\AppX is not taken as inside C:\App; the root itself counts as inside,
        /// and any path error gives false.
        /// </summary>
        private static bool IsInsideFolder(string baseDir, string path)
        {
            try
            {
                string root = Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir);
                if (!root.EndsWith(Path.DirectorySeparatorChar.ToString())) root += Path.DirectorySeparatorChar;
                string full = Path.GetFullPath(string.IsNullOrEmpty(path) ? "." : path);
                if (!full.EndsWith(Path.DirectorySeparatorChar.ToString()) && string.Equals(full + Path.DirectorySeparatorChar, root, StringComparison.OrdinalIgnoreCase)) return true;
                return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Strips ? * : &lt; &gt; from a name, so a:b?.tab becomes ab.tab; an exception gives an
        /// empty string.
        /// </summary>
        private string RemoveIllegalCharacters(string illegal)
        {
            try
            {
                var invalidChars = "?*:<>";
                Regex removeInvalidChars = new Regex(string.Format("[{0}]", Regex.Escape(invalidChars)));
                illegal = removeInvalidChars.Replace(illegal, "");
                return illegal;
            }
            catch (Exception)
            {
                return "";
            }
        }
    }
}
