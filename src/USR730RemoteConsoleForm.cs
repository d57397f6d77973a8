/*
 * The console form, shown by the host as a page. Initialize creates the host's RemoteConsole and
 * the USR730Console on it; the form connects it over the chosen poll connection, drives every
 * call that USR730Console offers and shows the values, the replies and the log. Replies, log
 * entries and errors arrive off the UI thread and are handed to the form's thread.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using Lers;
using Lers.Core;
using Lers.Poll;
using Lers.UI.Tabs;

namespace USR730_RemoteConsole
{
    /// <summary>
    /// Форма настройки USR 730.
    /// </summary>
    public class USR730RemoteConsoleForm : PageForm
    {
        /// <summary>
        /// Created in Initialize rather than in the constructor because it needs the server.
        /// Connect, the sends and OnFormClosed all use it, so Initialize has to run before the form
        /// is clicked or closed.
        /// </summary>
        private RemoteConsole remoteConsole;

        /// <summary>
        /// Every request goes through this console. Its WriteLog and RequestError events are wired
        /// to the form in Initialize, and replies come back to the per-request handlers passed to
        /// its Send and Read calls.
        /// </summary>
        private USR730Console console;

        /// <summary>
        /// Lists the poll connections by Title. Connect reads the item selected at click time, so
        /// choosing another item and pressing Подключить again switches the connection.
        /// </summary>
        private readonly ComboBox connectionComboBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, DisplayMember = "Title", Width = 250 };

        /// <summary>
        /// Set to connected after ConnectAsync completes and back to disconnected whenever the
        /// console raises RequestError. The Name lets the tests find it.
        /// </summary>
        private readonly Label stateLabel = new Label { Name = "State", Text = "Отключено", AutoSize = true };

        /// <summary>
        /// Поля значений по именам команд.
        /// </summary>
        private readonly Dictionary<string, TextBox> values = new Dictionary<string, TextBox>();

        /// <summary>
        /// Filled only by the Определить button and cleared when locating fails.
        /// </summary>
        private readonly TextBox locationTextBox = new TextBox { Name = "Location", Width = 250, ReadOnly = true };

        private readonly TextBox customTextBox = new TextBox { Name = "Custom", Width = 250 };

        /// <summary>
        /// Shows the whole reply of a write, save or custom command, echo included, trimmed only at
        /// both ends.
        /// </summary>
        private readonly TextBox replyTextBox = new TextBox { Name = "Reply", Width = 400, ReadOnly = true };

        /// <summary>
        /// Each line reads "Importance: message", for example "Debug: Значение считано".
        /// </summary>
        private readonly ListBox logListBox = new ListBox { Name = "Log", Dock = DockStyle.Fill };

        /// <summary>
        /// Параметры, с которыми открыта форма.
        /// </summary>
        public RemoteConsoleFormParams Parameters { get; private set; }

        /// <summary>
        /// Builds a two-column table with captions on the left and a flow row of controls on the
        /// right. The fill-docked log is added before the top-docked table so the table is laid out
        /// first and the log takes the remaining space.
        /// </summary>
        public USR730RemoteConsoleForm()
        {
            TableLayoutPanel table = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2 };
            // The connect row also holds the state label that connectButton_Click and
            // console_RequestError update.
            AddRow(table, "Подключение", connectionComboBox, NewButton("Подключить", connectButton_Click), stateLabel);
            // Each NewValueBox registers its box in values under the command name, the key that
            // ShowValue and the location lookup use.
            AddRow(table, "Уровень сигнала (CSQ)", NewValueBox("CSQ"));
            AddRow(table, "Параметры порта (UART)", NewValueBox("UART"), NewButton("Записать", uartButton_Click));
            AddRow(table, "Версия ПО (VER)", NewValueBox("VER"));
            AddRow(table, "Серийный номер (SN)", NewValueBox("SN"));
            AddRow(table, "IMEI", NewValueBox("IMEI"));
            AddRow(table, "ICCID", NewValueBox("ICCID"));
            AddRow(table, "Таймаут перезагрузки (RSTIM)", NewValueBox("RSTIM"));
            AddRow(table, "LAC/CID (LBS)", NewValueBox("LBS"));
            AddRow(table, "MCC/MNC (CIMI)", NewValueBox("CIMI"));
            AddRow(table, "Местоположение", locationTextBox, NewButton("Определить", locationButton_Click));
            AddRow(table, "AT+", customTextBox, NewButton("Отправить", customButton_Click));
            AddRow(table, "Ответ", replyTextBox);
            // The empty caption still occupies the first column, so the buttons line up with the
            // fields above.
            AddRow(table, "", NewButton("Прочитать", readButton_Click), NewButton("Сохранить настройки", saveButton_Click));
            Controls.Add(logListBox);
            Controls.Add(table);
            Size = new Size(750, 650);
        }

        /// <summary>
        /// Запоминает параметры и создаёт пульт удалённой консоли.
        /// </summary>
        /// <param name="parameters">Параметры формы.</param>
        /// <param name="server">Сервер.</param>
        public void Initialize(RemoteConsoleFormParams parameters, Server server)
        {
            Parameters = parameters;
            // Each form gets its own remote console, so two open forms keep separate connections
            // and separate request queues.
            remoteConsole = new RemoteConsole(server);
            console = new USR730Console(remoteConsole);
            console.WriteLog += console_WriteLog;
            console.RequestError += console_RequestError;
            // SelectedItem matches by Equals, so the selected connection has to be one of the
            // objects in PollConnections for it to show as chosen.
            connectionComboBox.Items.AddRange(parameters.PollConnections);
            connectionComboBox.SelectedItem = parameters.SelectedConnection;
        }

        /// <summary>
        /// A two-column TableLayoutPanel fills cells left to right, so adding the caption and then
        /// the row puts the caption in column 0 and the controls in column 1.
        /// </summary>
        private static void AddRow(TableLayoutPanel table, string caption, params Control[] controls)
        {
            FlowLayoutPanel row = new FlowLayoutPanel { AutoSize = true };
            row.Controls.AddRange(controls);
            table.Controls.Add(new Label { Text = caption, AutoSize = true, Anchor = AnchorStyles.Left });
            table.Controls.Add(row);
        }

        private static Button NewButton(string text, EventHandler click)
        {
            Button button = new Button { Text = text, AutoSize = true };
            button.Click += click;
            return button;
        }

        /// <summary>
        /// The command name is both the box's Name, by which the tests find it, and its key in
        /// values. Dictionary.Add throws on a duplicate command.
        /// </summary>
        private TextBox NewValueBox(string command)
        {
            TextBox box = new TextBox { Name = command, Width = 250 };
            values.Add(command, box);
            return box;
        }

        /// <summary>
        /// Выполняет действие в потоке формы.
        /// </summary>
        private void Post(Action action)
        {
            // BeginInvoke queues the action and returns without waiting, so the thread raising a
            // reply never blocks on the UI. It needs the form's handle to exist.
            BeginInvoke(action);
        }

        /// <summary>
        /// Возвращает обработчик, который показывает значение из ответа "+CMD:значение" в поле команды.
        /// </summary>
        private UsrDataReadEventHandler ShowValue(string command)
        {
            // Each read gets its own handler bound to its command. The parsing runs on the UI
            // thread after Post.
            return data => Post(() =>
            {
                string reply = Encoding.ASCII.GetString(data);
                string prefix = "+" + command + ":";
                int start = reply.IndexOf(prefix);
                // Example: for "AT+CSQ\r\n\r\n+CSQ:24\r\n\r\nOK\r\n", the echo has no colon after
                // CSQ, so IndexOf finds "+CSQ:". The substring is "24\r\n\r\nOK\r\n", and
                // splitting at '\r' leaves "24". A reply without the prefix is shown whole,
                // trimmed.
                values[command].Text = start < 0 ? reply.Trim() : reply.Substring(start + prefix.Length).Split('\r')[0];
            });
        }

        private void ShowReply(byte[] data)
        {
            Post(() => replyTextBox.Text = Encoding.ASCII.GetString(data).Trim());
        }

        private void AddLog(Importance importance, string message)
        {
            // Runs only on the UI thread: directly from the location handler and through Post from
            // console_WriteLog. The enum formats as its name.
            logListBox.Items.Add(importance + ": " + message);
        }

        private void console_WriteLog(Importance importance, string message)
        {
            Post(() => AddLog(importance, message));
        }

        private void console_RequestError(object sender, EventArgs e)
        {
            // Only the label changes here.
            Post(() => stateLabel.Text = "Отключено");
        }

        private async void connectButton_Click(object sender, EventArgs e)
        {
            // Handlers of requests that got no reply before a disconnect would take the replies
            // of the new connection.
            console.Reset();
            await remoteConsole.ConnectAsync((PollConnection)connectionComboBox.SelectedItem);
            // The await resumes on the UI thread, so the label can be set directly.
            stateLabel.Text = "Подключено";
        }

        private void readButton_Click(object sender, EventArgs e)
        {
            // The nine requests are sent without waiting. Each handler writes only its own field,
            // so the order of the replies does not matter to the result.
            console.ReadCSQ(ShowValue("CSQ"));
            console.ReadUART(ShowValue("UART"));
            console.ReadVER(ShowValue("VER"));
            console.ReadSN(ShowValue("SN"));
            console.ReadIMEI(ShowValue("IMEI"));
            console.ReadICCID(ShowValue("ICCID"));
            console.ReadRSTIM(ShowValue("RSTIM"));
            console.ReadLBS(ShowValue("LBS"));
            console.ReadCIMI(ShowValue("CIMI"));
        }

        private async void locationButton_Click(object sender, EventArgs e)
        {
            try
            {
                // MCC is the first three digits of the IMSI and MNC the next two; LBS is "lac,cid".
                string imsi = values["CIMI"].Text;
                // Example: CIMI "250020123456789" gives MCC "250" and MNC "02", and LBS
                // "7840,20961" gives lac "7840" and cid "20961".
                string[] cell = values["LBS"].Text.Split(',');
                // A CIMI shorter than five characters or an LBS without a comma throws here, like
                // any failure of GetLocation, and lands in the catch.
                locationTextBox.Text = await console.GetLocation(imsi.Substring(0, 3), imsi.Substring(3, 2), cell[0], cell[1]);
            }
            catch (Exception ex)
            {
                // Cleared so no earlier location stays beside the logged error.
                locationTextBox.Text = "";
                AddLog(Importance.Error, "Ошибка определения местоположения. " + ex.Message);
            }
        }

        private void uartButton_Click(object sender, EventArgs e)
        {
            // The box text is sent as typed. The reply goes to the reply field, so only a later
            // read shows the stored value in the UART box.
            console.SendATUART(ShowReply, values["UART"].Text);
        }

        private void customButton_Click(object sender, EventArgs e)
        {
            console.SendATCUSTOM(ShowReply, customTextBox.Text);
        }

        private void saveButton_Click(object sender, EventArgs e)
        {
            console.SendATS(ShowReply);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // The task is not awaited. Disconnecting before base raises FormClosed means the
            // console is already disconnected when the host's handler removes the tab.
            remoteConsole.DisconnectAsync();
            base.OnFormClosed(e);
        }
    }
}
