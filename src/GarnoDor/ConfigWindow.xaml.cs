/*
 * Edits the cps entries of the application's appSettings as a grid of text-box rows, one row per
 * entry, and writes them back on OK. SetButtons fills the rows from the config file. The count box
 * and the plus and minus buttons only change the count text; the TextChanged handler is what adds
 * or removes rows to match it. okBtn_Click rebuilds the appSettings section from the rows, saves
 * it and closes with DialogResult true, which the caller checks before reloading.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Configuration;

namespace GarnoDor
{
    /// <summary>
    /// Logique d'interaction pour ConfigWindow.xaml
    /// </summary>
    public partial class ConfigWindow : Window
    {
        public ConfigWindow()
        {
            InitializeComponent();
            SetButtons();
        }

        private void SetButtons()
        {
            // Every key other than santesocial and santesocialbis counts as a cps entry, matching
            // what okBtn_Click writes: 3 saved rows make 5 keys, and 5 - 2 gives back 3.
            int i = ConfigurationManager.AppSettings.Count - 2;
            scGrid.Children.Clear();
            for (int j = 0; j < i; j++)
            {
                Configuration config = ConfigurationManager.OpenExeConfiguration(System.Reflection.Assembly.GetEntryAssembly().Location);
                AppSettingsSection appConfig = (AppSettingsSection)config.GetSection("appSettings");
                // A cps value holds five '|'-separated fields, and indexes 0 to 4 must all exist
                // or the boxes below throw.
                string[] param = appConfig.Settings["cps" + (j + 1)].Value.Split('|');
                // Rows are stacked 26 pixels apart, so row j starts at 3 + 26 * j, which puts row
                // 2 at 55.
                Grid g = new Grid { VerticalAlignment = System.Windows.VerticalAlignment.Top, Margin = new Thickness(0, 3 + j * 26, 0, 0) };
                // The five boxes show fields 2, 3, 1, 0, 4 in that order; okBtn_Click reads
                // children 3, 2, 0, 1, 4, which restores the stored field order.
                g.Children.Add(new TextBox { Height = 23, HorizontalAlignment = System.Windows.HorizontalAlignment.Left, VerticalAlignment = System.Windows.VerticalAlignment.Top, Width = 151, Text= param[2] });
                g.Children.Add(new TextBox { Height = 23, HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Margin = new Thickness(157, 0, 0, 0), VerticalAlignment = System.Windows.VerticalAlignment.Top, Width = 151, Text= param[3] });
                g.Children.Add(new TextBox { Height = 23, HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Margin = new Thickness(314, 0, 0, 0), VerticalAlignment = System.Windows.VerticalAlignment.Top, Width = 23, Text= param[1] });
                g.Children.Add(new TextBox { Height = 23, HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Margin = new Thickness(343, 0, 0, 0), VerticalAlignment = System.Windows.VerticalAlignment.Top, Width = 36, Text= param[0] });
                g.Children.Add(new TextBox { Height = 23, HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Margin = new Thickness(383, 0, 0, 0), VerticalAlignment = System.Windows.VerticalAlignment.Top, Width = 23, Text= param[4] });
                scGrid.Children.Add(g);
            }
            this.Width = (i + 1) * 64 + 13;
            // The handler is detached while the count is written, so filling the box here does not
            // run the resize logic.
            nbTbx.TextChanged -= new System.Windows.Controls.TextChangedEventHandler(this.nbTbx_TextChanged);
            nbTbx.Text = scGrid.Children.Count.ToString();
            nbTbx.TextChanged += new System.Windows.Controls.TextChangedEventHandler(this.nbTbx_TextChanged);
        }

        private void nbTbx_TextChanged(object sender, TextChangedEventArgs e)
        {
            int v = 2;
            try
            {
                // The text is the wanted row count; rows are only added or dropped at the end, so
                // the rows above keep what was typed in them.
                v = Convert.ToInt32(nbTbx.Text.Trim());
                if (v > scGrid.Children.Count)
                {
                    for (int i = scGrid.Children.Count; i < v; i++)
                    {
                        // New rows use the same spacing and start with field 1 as 10, field 0 as
                        // 9999, field 4 as 1 and both names empty, so saving one gives
                        // 9999|10|||1.
                        Grid g = new Grid { VerticalAlignment = System.Windows.VerticalAlignment.Top, Margin = new Thickness(0, 3 + i * 26, 0, 0) };
                        g.Children.Add(new TextBox { Height = 23, HorizontalAlignment = System.Windows.HorizontalAlignment.Left, VerticalAlignment = System.Windows.VerticalAlignment.Top, Width = 151 });
                        g.Children.Add(new TextBox { Height = 23, HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Margin = new Thickness(157, 0, 0, 0), VerticalAlignment = System.Windows.VerticalAlignment.Top, Width = 151 });
                        g.Children.Add(new TextBox { Height = 23, HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Margin = new Thickness(314, 0, 0, 0), VerticalAlignment = System.Windows.VerticalAlignment.Top, Width = 23, Text="10" });
                        g.Children.Add(new TextBox { Height = 23, HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Margin = new Thickness(343, 0, 0, 0), VerticalAlignment = System.Windows.VerticalAlignment.Top, Width = 36, Text="9999" });
                        g.Children.Add(new TextBox { Height = 23, HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Margin = new Thickness(383, 0, 0, 0), VerticalAlignment = System.Windows.VerticalAlignment.Top, Width = 23, Text="1" });
                        scGrid.Children.Add(g);
                    }
                }
                else if (v < scGrid.Children.Count)
                {
                    // A count of zero removes every row.
                    while (v < scGrid.Children.Count)
                    {
                        scGrid.Children.RemoveAt(scGrid.Children.Count - 1);
                    }
                }
            }
            catch (Exception)
            {
                // An emptied box, while a new count is typed, leaves the rows as they are. Other
                // text is set to 2 here, which raises TextChanged again and resizes the grid to 2
                // rows.
                if (nbTbx.Text.Trim().Length > 0)
                {
                    v = 2;
                    nbTbx.Text = v.ToString();
                }
            }
        }

        private void plusBtn_Click(object sender, RoutedEventArgs e)
        {
            int v = 2;
            try
            {
                // Non-numeric text becomes 2; the new text raises TextChanged, which is where rows
                // are actually added.
                v = Convert.ToInt32(nbTbx.Text.Trim());
                v++;
            }
            catch (Exception)
            {

            }
            nbTbx.Text = v.ToString();
        }

        private void minBtn_Click(object sender, RoutedEventArgs e)
        {
            int v = 2;
            try
            {
                v = Convert.ToInt32(nbTbx.Text.Trim());
                v--;
                // The minus button stops at 2, though a smaller count typed into the box is still
                // applied.
                if (v < 2) v = 2;
            }
            catch (Exception)
            {

            }
            nbTbx.Text = v.ToString();
        }

        private void cancelBtn_Click(object sender, RoutedEventArgs e)
        {
            // False makes MainWindow's Closed handler keep its buttons as they are.
            DialogResult = false;
            this.Close();
        }

        private void okBtn_Click(object sender, RoutedEventArgs e)
        {
            int nb = scGrid.Children.Count;
            Configuration configM = ConfigurationManager.OpenExeConfiguration(System.Reflection.Assembly.GetEntryAssembly().Location);
            AppSettingsSection settingsM = (AppSettingsSection)configM.GetSection("appSettings");
            // The two folder settings are read before Clear and added back first, because the
            // section is rebuilt from nothing.
            string ssval = settingsM.Settings["santesocial"].Value;
            string ssvalbis = settingsM.Settings["santesocialbis"].Value;
            settingsM.Settings.Clear();
            settingsM.Settings.Add("santesocial", ssval);
            settingsM.Settings.Add("santesocialbis", ssvalbis);
            // Keys are renumbered cps1..cpsN in row order, so removed rows leave no gap and the
            // count rule in SetButtons still holds.
            for (int i=0;i<nb;i++)
            {
                Grid g=scGrid.Children[i] as Grid;
                settingsM.Settings.Add("cps" + (i + 1), ((TextBox)g.Children[3]).Text + "|" + ((TextBox)g.Children[2]).Text + "|" + ((TextBox)g.Children[0]).Text + "|" + ((TextBox)g.Children[1]).Text+"|"+((TextBox)g.Children[4]).Text);
            }
            configM.Save();
            // Refreshing drops the cached section, so the next ConfigurationManager.AppSettings
            // read, including the count in SetButtons, sees the saved file.
            ConfigurationManager.RefreshSection("appSettings");
            DialogResult = true;
            this.Close();
        }
    }
}
