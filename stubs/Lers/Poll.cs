/*
 * Stand-in for the host's poll SDK (Lers.Poll): the remote console that passes raw packets to a
 * device over one poll connection. Here the device is the USR 730 modem stand-in of the
 * connection's comm device; its answers arrive on another thread, one after another, in the order
 * of the packets.
 */
using System;
using System.Threading.Tasks;
using Lers.Core;
using Stubs;

namespace Lers.Poll
{
    /// <summary>
    /// Параметры отправки команды.
    /// </summary>
    public class CommandSettings
    {
        public CommandSettings(string prefix, int timeout, int pause, int responseLength, int attempts)
        {
        }
    }

    public class DeviceDataEventArgs : EventArgs
    {
        public DeviceDataEventArgs(byte[] response)
        {
            Response = response;
        }

        public byte[] Response { get; }
    }

    /// <summary>
    /// Пульт удалённой консоли.
    /// </summary>
    public class RemoteConsole
    {
        private Usr730Modem modem;

        /// <summary>
        /// The answers are chained so that each one is raised after the one before it.
        /// </summary>
        private Task answers = Task.CompletedTask;

        public RemoteConsole(Server server)
        {
        }

        public event EventHandler<DeviceDataEventArgs> DeviceDataReceived;

        public bool IsConnected
        {
            get { return modem != null; }
        }

        public Task ConnectAsync(PollConnection connection)
        {
            modem = connection.CommDevice.Modem;
            return Task.CompletedTask;
        }

        public Task DisconnectAsync()
        {
            modem = null;
            return Task.CompletedTask;
        }

        public Task SendCommandAsync(byte[] request, CommandSettings settings, int flags)
        {
            Usr730Modem device = modem;
            if (device == null)
            {
                throw new LersException("Пульт не подключён.");
            }
            lock (this)
            {
                answers = answers.ContinueWith(previous =>
                    DeviceDataReceived?.Invoke(this, new DeviceDataEventArgs(device.Answer(request))));
            }
            return Task.CompletedTask;
        }
    }
}
