/*
 * The example host's main window: lists the measure points, shows the registered actions for the
 * selected point and shows the plug-in's pages as tabs. It is also the plug-in's host, handing over
 * the server stand-in and itself.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Lers;
using Lers.Core;
using Lers.Plugins;
using Lers.UI;
using Lers.UI.Tabs;
using Newtonsoft.Json;

namespace ExampleHost
{
    public class HostWindow : Form, IMainWindow, IPluginHost
    {
        private readonly ListBox pointsListBox = new ListBox { Dock = DockStyle.Left, Width = 250, DisplayMember = "Title" };

        private readonly ToolStrip actions = new ToolStrip();

        private readonly TabControl pages = new TabControl { Dock = DockStyle.Fill };

        /// <param name="dataFile">JSON: the device of each measure point by its title, null for none.</param>
        public HostWindow(string dataFile)
        {
            Text = "Пример хоста";
            Size = new Size(1050, 700);
            Server = new Server(JsonConvert.DeserializeObject<Dictionary<string, Equipment>>(File.ReadAllText(dataFile)));
            pointsListBox.Items.AddRange(Server.MeasurePoints);
            pointsListBox.SelectedIndex = 0;
            actions.Items.Add("Закрыть вкладку", null, (sender, e) => (pages.SelectedTab?.Controls[0] as Form)?.Close());
            Controls.Add(pages);
            Controls.Add(pointsListBox);
            Controls.Add(actions);

            Assembly plugin = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "USR730_RemoteConsole.dll"));
            Type pluginType = plugin.GetTypes().First(type => typeof(IPlugin).IsAssignableFrom(type));
            ((IPlugin)Activator.CreateInstance(pluginType)).Initialize(this);
        }

        public Server Server { get; }

        public IMainWindow MainWindow
        {
            get { return this; }
        }

        public void RegisterObjectAction(ObjectType objectType, string text, Image image, ObjectActionHandler handler)
        {
            int actionId = actions.Items.Count;
            actions.Items.Add(text, image, (sender, e) => handler(actionId, pointsListBox.SelectedItem));
        }

        public void AddPage(PageForm page)
        {
            page.TopLevel = false;
            page.FormBorderStyle = FormBorderStyle.None;
            page.Dock = DockStyle.Fill;
            TabPage tab = new TabPage(page.Text);
            tab.Controls.Add(page);
            pages.TabPages.Add(tab);
            pages.SelectedTab = tab;
            // Mono's TabControl fails when a tab is removed while its form is closing.
            page.FormClosed += (sender, e) => BeginInvoke((Action)(() => pages.TabPages.Remove(tab)));
        }
    }
}
