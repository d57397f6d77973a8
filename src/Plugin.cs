/*
 * Adds a measure-point action to the host's main window and, when the action is used, opens or
 * reuses a console form for that point's device. Before opening, it refreshes the point and
 * requires a device whose first poll connection has a comm device with model id 370. It then
 * copies that comm device's password into a static property, which a new USR730Console keeps
 * for every request packet it builds. Open forms are kept in a locked list, one per device, and are
 * removed from it when they close.
 */
using Lers.UI;
using Lers.Poll;
using Lers.Core;
using Lers.UI.Tabs;
using System.Collections.Generic;
using System.Windows.Forms;
using Lers.Plugins.Attributes;
using System;

namespace USR730_RemoteConsole
{
    /// <summary>
    /// Класс плагина.
    /// </summary>
    [Guid("8132D39E-DDDA-4B7E-8E1C-47389F60B752")]
	public class Plugin : Lers.Plugins.IPlugin
    {
        /// <summary>
        /// Set once in Initialize and used by NewForm for the server connection and the main
        /// window.
        /// </summary>
        internal static Lers.Plugins.IPluginHost Host
        {
            get;
            private set;
        }
                
        public static class GlobalConfig
        {
            /// <summary>
            /// Written on every action call before a form is opened or reused; each console keeps
            /// the value it finds when created, so it packs requests with its own point's password.
            /// </summary>
            public static string USRPassword { get; set; }
        }

        /// <summary>
        /// Holds the open forms so a repeated action for the same device brings the existing form
        /// forward. Entries are added in NewForm and removed in currentForm_FormClosed, always
        /// under a lock on the list.
        /// </summary>
        private List<USR730RemoteConsoleForm> visibleForms = new List<USR730RemoteConsoleForm>();

        private void OnRemoteConsoleOpen ( int actionId, object sender )
        {
            Lers.Core.MeasurePoint mp = (Lers.Core.MeasurePoint) sender;
            
            // Refreshes the device data so the null check and the model check below see the
            // current device and poll settings.
            mp.Refresh(MeasurePointInfoFlags.Device);

            if ( mp.Device == null )
            {
				MessageBox.Show("У выбранной точки учёта не задано устройство. Выберите точку учёта с поддерживаемым устройством.", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return;
            }
            
            if ( !CheckDeviceModel(mp.Device) )
            {
                MessageBox.Show("В точке учета не настроено подключение к USR 730", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return;
            }

            // Reaching this line means CheckDeviceModel has already read Connections[0].CommDevice
            // without an exception.
            GlobalConfig.USRPassword = mp.Device.PollSettings.Connections[0].CommDevice.Password;

                USR730RemoteConsoleForm form = GetOpenedForm(mp.Device);
            if (form == null)
            {
                NewForm(mp.Device);
            }
            else
            {
                form.Show();
                form.Focus();
            }
        }

        /// <summary>
        /// Проверяет, поддерживается ли подключённая модель устройства.
        /// </summary>
        /// <param name="device">Устройство.</param>
        /// <returns>Флаг поддержки устройства.</returns>
        private bool CheckDeviceModel ( Equipment device )
        {
            try
            {
                // Any exception counts as unsupported. For example, an empty Connections array
                // throws here and returns false, so the caller shows a message instead of failing.
                return device.PollSettings.Connections[0].CommDevice.Model.Id == 370;
            }
            catch
            {
                return false;
            }
        }

        private void NewForm ( Equipment device )
        {
            USR730RemoteConsoleForm form = new USR730RemoteConsoleForm();

            form.Text = "Настройка USR 730";

            RemoteConsoleFormParams formParams = new RemoteConsoleFormParams();

            formParams.PollConnections = device.PollSettings.Connections;
            // If there are no connections, SelectedConnection is left unset and the form still
            // opens.
            if (formParams.PollConnections != null && formParams.PollConnections.Length > 0)
            {
                formParams.SelectedConnection = formParams.PollConnections[0];
            }
            formParams.Device = device;
            
            // The form gets its parameters and the server before it is added as a page and shown.
            form.Initialize(formParams, Host.Server);

            Host.MainWindow.AddPage(form);
            form.Show();
            // After a form closes, the handler drops it from the list, so the next action for that
            // device creates a new form.
            form.FormClosed += new FormClosedEventHandler(currentForm_FormClosed);
            lock (visibleForms)
            {
                visibleForms.Add(form);
            }
        }

        private USR730RemoteConsoleForm GetOpenedForm ( Equipment device )
        {
            lock (visibleForms)
            {
                foreach (USR730RemoteConsoleForm form in visibleForms)
                {
                    // The match uses the Device stored in the form's parameters, which NewForm set
                    // from the point's device.
                    if (form.Parameters.Device == device)
                    {
                        return form;
                    }
                }
            }
            return null;
        }

        private void currentForm_FormClosed ( object sender, FormClosedEventArgs e )
        {
            lock (visibleForms)
            {
                visibleForms.Remove((USR730RemoteConsoleForm)sender);
            }
        }

        #region IPlugin implementation
        public void Initialize ( Lers.Plugins.IPluginHost pluginHost )
        {
            Host = pluginHost;
			// Registers the action for measure points. The host passes the chosen point as sender,
			// and OnRemoteConsoleOpen casts it to MeasurePoint.
			Host.MainWindow.RegisterObjectAction(Lers.UI.ObjectType.MeasPoint, "Настройка USR 730", Properties.Resources.usr730_icon, OnRemoteConsoleOpen);
        }
        #endregion
    }
}
