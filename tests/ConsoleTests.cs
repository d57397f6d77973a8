/*
 * Tests of the plug-in in the example host: the host loads the points and the plug-in, the tests
 * use its action and drive the opened form by its own controls, against the modem and geolocation
 * stand-ins. The tests share one UI thread.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using ExampleHost;
using Lers.Poll;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Each test runs inside WithHost on the shared UI thread with a fresh host built from points.json.
/// It finds controls by Name or by Text, so renaming a field, button or caption in the form breaks
/// these tests. Points 0 and 1 open forms; points 2 and 3 only show messages.
/// </summary>
public class ConsoleTests
{
    /// <summary>
    /// The output folder, which holds the plug-in dll the host loads, points.json and cells.txt.
    /// </summary>
    private static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;

    /// <summary>
    /// The tests' one UI thread: Mono's Windows Forms hands awaited continuations to the first
    /// thread that used it.
    /// </summary>
    private static readonly BlockingCollection<Action> UiThread = new BlockingCollection<Action>();

    /// <summary>
    /// Runs once before the first test: it starts the geolocation listener and the single UI thread
    /// that every test uses.
    /// </summary>
    static ConsoleTests()
    {
        // The prefix comes from the app config. HttpListener requires it to end with '/'.
        GeoService.Program.Start(ConfigurationManager.AppSettings["GeolocationUrl"], Path.Combine(Dir, "cells.txt"));
        Thread thread = new Thread(() =>
        {
            // GetConsumingEnumerable blocks until an action is queued, so this thread runs the
            // queued tests one at a time, in order, for the whole run.
            foreach (Action action in UiThread.GetConsumingEnumerable())
            {
                action();
            }
        }) { IsBackground = true };
        // Windows Forms needs a single-threaded apartment on its UI thread.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    /// <summary>
    /// Queues the test onto the UI thread and blocks the calling xUnit thread until it finishes. A
    /// failure is carried across and rethrown here.
    /// </summary>
    private static void WithHost(Action<HostWindow> test)
    {
        Exception failure = null;
        using (ManualResetEventSlim done = new ManualResetEventSlim())
        {
            UiThread.Add(() =>
            {
                HostWindow host = new HostWindow(Path.Combine(Dir, "points.json"));
                try
                {
                    host.Show();
                    test(host);
                }
                catch (Exception ex)
                {
                    failure = ex;
                }
                // Disposed after a failure too, so the next test starts without this host's forms.
                host.Dispose();
                done.Set();
            });
            done.Wait();
        }
        if (failure != null)
        {
            // ExceptionDispatchInfo keeps the original stack trace of the failure.
            ExceptionDispatchInfo.Capture(failure).Throw();
        }
    }

    private static ToolStripItem Item(HostWindow host, string text)
    {
        // Single throws on zero or several items with the text, so registering the action twice
        // fails the test.
        return host.Controls.OfType<ToolStrip>().Single().Items.Cast<ToolStripItem>().Single(item => item.Text == text);
    }

    private static TabControl Pages(HostWindow host)
    {
        return host.Controls.OfType<TabControl>().Single();
    }

    /// <summary>
    /// Uses the action on the point and returns the page in front.
    /// </summary>
    private static Form Open(HostWindow host, int point)
    {
        host.Controls.OfType<ListBox>().Single().SelectedIndex = point;
        Item(host, "Настройка USR 730").PerformClick();
        // Null when no tab is open, as after a refused action.
        return (Form)Pages(host).SelectedTab?.Controls[0];
    }

    /// <summary>
    /// Uses the action on the point and returns the text of the message box it shows, closing it.
    /// </summary>
    private static string OpenWithMessage(HostWindow host, int point)
    {
        // The message box is modal, so Open returns only after it closes. The timer ticks on this
        // same thread inside the box's message loop, finds the box and closes it.
        string message = null;
        using (System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 })
        {
            timer.Tick += (sender, e) =>
            {
                Form box = Application.OpenForms.Cast<Form>().FirstOrDefault(form => form.GetType().Name == "MessageBoxForm");
                if (box != null)
                {
                    timer.Stop();
                    // Reads the text from a private field of the runtime's message box form by
                    // reflection, so it depends on that type name and field name.
                    message = (string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);
                    box.Close();
                }
            };
            timer.Start();
            Open(host, point);
        }
        // Null if no box appeared while the action ran.
        return message;
    }

    private static Form Connected(HostWindow host, int point)
    {
        Form form = Open(host, point);
        Press(form, "Подключить");
        return form;
    }

    private static RemoteConsole RemoteConsoleOf(Form form)
    {
        // Reads the form's private remoteConsole field by its name, so renaming the field breaks
        // the tests that use it.
        return (RemoteConsole)form.GetType().GetField("remoteConsole", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
    }

    private static Stubs.Usr730Modem Modem(HostWindow host, int point)
    {
        // The modem behind the point's first connection. Tests change its password or lock its
        // values to steer the replies.
        return host.Server.MeasurePoints[point].Device.PollSettings.Connections[0].CommDevice.Modem;
    }

    private static IEnumerable<Control> Descendants(Control control)
    {
        // Depth first, each parent before its children, so it reaches controls inside the table
        // and its flow rows.
        return control.Controls.Cast<Control>().SelectMany(child => new[] { child }.Concat(Descendants(child)));
    }

    private static Control Field(Form form, string name)
    {
        // Single: every name looked up must be unique within the form.
        return Descendants(form).Single(control => control.Name == name);
    }

    private static void Press(Form form, string text)
    {
        Descendants(form).OfType<Button>().Single(button => button.Text == text).PerformClick();
    }

    private static string[] Log(Form form)
    {
        return ((ListBox)Field(form, "Log")).Items.Cast<string>().ToArray();
    }

    /// <summary>
    /// Runs the form's thread until the condition holds or five seconds pass.
    /// </summary>
    private static void WaitFor(Func<bool> condition)
    {
        // 500 rounds of 10 ms give about five seconds. DoEvents runs posted actions and await
        // continuations, which is needed because the test itself holds the UI thread. It returns
        // quietly on timeout and leaves the failure to the following assert.
        for (int i = 0; i < 500 && !condition(); i++)
        {
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }

    private static Func<bool> Logged(Form form, string line)
    {
        // Rereads the log on each check, so it works as a WaitFor condition.
        return () => Log(form).Contains(line);
    }

    [Fact]
    public void Initialize_RegistersTheActionWithItsIcon()
    {
        WithHost(host => Assert.NotNull(Item(host, "Настройка USR 730").Image));
    }

    [Fact]
    public void Action_OpensOneFormPerDevice_BringsItForward_AndANewOneAfterClose()
    {
        WithHost(host =>
        {
            Form first = Open(host, 0);
            Assert.Equal("Настройка USR 730", first.Text);
            Assert.NotSame(first, Open(host, 1));
            // Opening the same point again returns its existing form and adds no tab.
            Assert.Same(first, Open(host, 0));
            Assert.Equal(2, Pages(host).TabCount);
            // The host removes the tab later through BeginInvoke, hence the wait.
            Item(host, "Закрыть вкладку").PerformClick();
            WaitFor(() => Pages(host).TabCount == 1);
            Assert.Equal(1, Pages(host).TabCount);
            Assert.NotSame(first, Open(host, 0));
            Assert.Equal(2, Pages(host).TabCount);
        });
    }

    [Fact]
    public void Action_WithoutDeviceOrWithAnotherModel_ShowsItsMessageAndNoForm()
    {
        WithHost(host =>
        {
            Assert.StartsWith("У выбранной точки учёта не задано устройство.", OpenWithMessage(host, 2));
            Assert.Equal("В точке учета не настроено подключение к USR 730", OpenWithMessage(host, 3));
            Assert.Equal(0, Pages(host).TabCount);
        });
    }

    [Fact]
    public void Connect_UsesTheSelectedConnection_AndClosingTheFormDisconnects()
    {
        WithHost(host =>
        {
            Form form = Connected(host, 0);
            Assert.Equal("Подключено", Field(form, "State").Text);
            Press(form, "Прочитать");
            WaitFor(() => Field(form, "CSQ").Text != "");
            Assert.Equal("24", Field(form, "CSQ").Text);

            // The replies of a read are held back until the console has connected again: they find no request.
            lock (Modem(host, 0).Values)
            {
                // Answer locks these values, and the remote console raises replies one after
                // another, so every reply of this read waits until the lock is released after
                // Подключить has run.
                Press(form, "Прочитать");
                Press(form, "Подключить");
            }
            // Lets the held replies arrive and be dropped before the next read, so the CSQ field
            // can change only through the new connection.
            Thread.Sleep(200);
            Descendants(form).OfType<ComboBox>().Single().SelectedIndex = 1;
            Press(form, "Подключить");
            Press(form, "Прочитать");
            // The second connection's modem answers CSQ with 11, so this value can only come from
            // the connection picked at index 1.
            WaitFor(() => Field(form, "CSQ").Text == "11");
            Assert.Equal("11", Field(form, "CSQ").Text);

            RemoteConsole console = RemoteConsoleOf(form);
            Item(host, "Закрыть вкладку").PerformClick();
            // Close raises FormClosed synchronously, so the console is already disconnected
            // without any wait.
            Assert.False(console.IsConnected);
        });
    }

    [Fact]
    public void Read_ShowsEveryValueInItsField()
    {
        WithHost(host =>
        {
            Form form = Connected(host, 0);
            Press(form, "Прочитать");
            // CIMI is read last and replies are raised and posted in request order, so once it is
            // filled the other fields are too.
            WaitFor(() => Field(form, "CIMI").Text != "");
            Assert.Equal(
                new[] { "24", "9600,8,1,NONE,NFC", "V1.0.10", "07300019051500001234", "868323023456789", "89701020123456789012", "1800", "7840,20961", "250020123456789" },
                new[] { "CSQ", "UART", "VER", "SN", "IMEI", "ICCID", "RSTIM", "LBS", "CIMI" }.Select(name => Field(form, name).Text));
        });
    }

    [Fact]
    public void Location_ShowsLongitudeAndLatitudeOfTheCell()
    {
        WithHost(host =>
        {
            Form form = Connected(host, 0);
            Press(form, "Прочитать");
            WaitFor(() => Field(form, "CIMI").Text != "");
            Press(form, "Определить");
            // This lookup needs the CIMI and LBS fields from the read before it and the listener
            // started in the static constructor.
            WaitFor(() => Field(form, "Location").Text != "");
            Assert.Equal("37.618423,55.751244", Field(form, "Location").Text);
        });
    }

    [Fact]
    public void Location_OfAnUnknownCell_IsReportedInTheLog()
    {
        WithHost(host =>
        {
            // Point 1's cell is looked up in cells.txt with no match, so the service answers 404;
            // the form logs the error and leaves the field empty.
            Form form = Connected(host, 1);
            Press(form, "Прочитать");
            WaitFor(() => Field(form, "CIMI").Text != "");
            Press(form, "Определить");
            WaitFor(() => Log(form).Any(line => line.StartsWith("Error: Ошибка определения местоположения.")));
            Assert.Contains(Log(form), line => line.StartsWith("Error: Ошибка определения местоположения."));
            Assert.Equal("", Field(form, "Location").Text);
        });
    }

    [Fact]
    public void Save_SendsATSAndShowsTheReply()
    {
        WithHost(host =>
        {
            Form form = Connected(host, 0);
            Press(form, "Сохранить настройки");
            WaitFor(() => Field(form, "Reply").Text != "");
            // The reply keeps the modem's echo, and only the outer line breaks are trimmed.
            Assert.Equal("AT+S\r\n\r\nOK", Field(form, "Reply").Text);
        });
    }

    [Fact]
    public void CustomCommand_ShowsTheReply()
    {
        WithHost(host =>
        {
            Form form = Connected(host, 0);
            Field(form, "Custom").Text = "VER";
            Press(form, "Отправить");
            WaitFor(() => Field(form, "Reply").Text != "");
            Assert.Equal("AT+VER\r\n\r\n+VER:V1.0.10\r\n\r\nOK", Field(form, "Reply").Text);
        });
    }

    [Fact]
    public void WriteUART_SetsThePortParameters()
    {
        WithHost(host =>
        {
            Form form = Connected(host, 0);
            Field(form, "UART").Text = "115200,8,1,NONE,NFC";
            Press(form, "Записать");
            WaitFor(() => Field(form, "Reply").Text != "");
            Assert.Equal("AT+UART=115200,8,1,NONE,NFC\r\n\r\nOK", Field(form, "Reply").Text);
            // Cleared first so the wait sees the value read back rather than the one typed.
            Field(form, "UART").Text = "";
            Press(form, "Прочитать");
            WaitFor(() => Field(form, "UART").Text != "");
            Assert.Equal("115200,8,1,NONE,NFC", Field(form, "UART").Text);
        });
    }

    [Fact]
    public void Log_ShowsRequestsWithoutThePassword_RepliesAndErrors_WithImportance()
    {
        WithHost(host =>
        {
            Form form = Connected(host, 0);
            // The connection drops: the sends fail and the form shows that it is disconnected.
            RemoteConsoleOf(form).DisconnectAsync();
            Press(form, "Прочитать");
            // The send throws while the console is disconnected, so the label returns to
            // Отключено.
            WaitFor(() => Field(form, "State").Text == "Отключено");
            Assert.Equal("Отключено", Field(form, "State").Text);
            Press(form, "Подключить");
            Field(form, "Custom").Text = "CSQ";
            Press(form, "Отправить");
            WaitFor(Logged(form, "Debug: Значение считано"));
            string[] log = Log(form);
            Assert.Contains("Error: Ошибка чтения данных. Пульт не подключён.", log);
            Assert.Contains("Debug: Отправка пользовательской AT команды", log);
            // The logged request starts at '#', leaving out the password that precedes it in the
            // packet.
            Assert.Contains("Debug: Запрос отправлен: #AT+CSQ\r\n", log);
            Assert.Contains("Debug: Значение считано", log);
            Assert.DoesNotContain(log, line => line.Contains("usr.cn"));
            Assert.Equal("AT+CSQ\r\n\r\n+CSQ:24\r\n\r\nOK", Field(form, "Reply").Text);
        });
    }

    [Fact]
    public void ShortReply_LogsAnError_Disconnects_SkipsTheHandler_AndPairingRestartsOnConnect()
    {
        WithHost(host =>
        {
            Form first = Open(host, 0);
            // Each console packs its requests with its own device's password.
            Open(host, 1);
            // Brings the first form's tab forward. Both forms stay open, each with its own
            // console.
            Pages(host).SelectedIndex = 0;
            Press(first, "Подключить");
            Press(first, "Прочитать");
            WaitFor(() => Field(first, "CIMI").Text != "");
            Assert.Equal("24", Field(first, "CSQ").Text);

            // Once the modem's password is changed, it refuses every request with a short reply.
            Modem(host, 0).Password = "730730";
            // Cleared so an empty field afterwards shows that no handler wrote to it.
            Field(first, "CSQ").Text = Field(first, "CIMI").Text = "";
            Press(first, "Прочитать");
            // With the wrong password every reply is short, and the console logs a length error
            // and reports the disconnect.
            WaitFor(() => Field(first, "State").Text == "Отключено");
            // This read goes to a disconnected console and is expected to log the not-connected
            // error.
            Press(first, "Прочитать");
            WaitFor(Logged(first, "Error: Ошибка чтения данных. Пульт не подключён."));
            // The length error is logged once for the whole read, although the read sent nine
            // requests.
            Assert.Single(Log(first), line => line == "Error: Неверная длина ответа прибора. Ожидалось не менее 10 байт, получено 7");
            Assert.Equal("Отключено", Field(first, "State").Text);
            // The handler of the short reply was skipped, so CSQ stays empty.
            Assert.Equal("", Field(first, "CSQ").Text);

            Modem(host, 0).Password = "usr.cn";
            // Opening point 0 again brings back the same form instead of creating one.
            Assert.Same(first, Open(host, 0));
            // After reconnecting, requests and replies pair up again from the start, so both the
            // first and the last value are read correctly.
            Press(first, "Подключить");
            Press(first, "Прочитать");
            WaitFor(() => Field(first, "CIMI").Text != "");
            Assert.Equal("24", Field(first, "CSQ").Text);
            Assert.Equal("250020123456789", Field(first, "CIMI").Text);
        });
    }
}
