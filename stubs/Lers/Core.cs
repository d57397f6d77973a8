/*
 * Stand-in for the host's data SDK (Lers, Lers.Core): the server with its measure points and
 * their devices, as the host program loads them. Only what the plug-in uses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lers.Core;
using Stubs;

namespace Lers
{
    /// <summary>
    /// Важность сообщения журнала.
    /// </summary>
    public enum Importance
    {
        Debug,
        Important,
        Error
    }

    public class LersException : Exception
    {
        public LersException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// Сервер: устройства точек учёта по их названиям (null - устройство не задано).
    /// </summary>
    public class Server
    {
        private readonly Dictionary<string, Equipment> devices;

        public Server(Dictionary<string, Equipment> devices)
        {
            this.devices = devices;
            MeasurePoints = devices.Keys.Select(title => new MeasurePoint(this, title)).ToArray();
        }

        public MeasurePoint[] MeasurePoints { get; }

        internal Equipment GetDevice(string title)
        {
            return devices[title];
        }
    }
}

namespace Lers.Core
{
    [Flags]
    public enum MeasurePointInfoFlags
    {
        Device = 1
    }

    /// <summary>
    /// Точка учёта. Устройство загружается с сервера при Refresh.
    /// </summary>
    public class MeasurePoint
    {
        private readonly Server server;

        internal MeasurePoint(Server server, string title)
        {
            this.server = server;
            Title = title;
        }

        public string Title { get; }

        public Equipment Device { get; private set; }

        public void Refresh(MeasurePointInfoFlags flags)
        {
            if (flags.HasFlag(MeasurePointInfoFlags.Device))
            {
                Device = server.GetDevice(Title);
            }
        }
    }

    public class Equipment
    {
        public PollSettings PollSettings { get; set; }
    }

    public class PollSettings
    {
        public PollConnection[] Connections { get; set; }
    }

    /// <summary>
    /// Подключение для опроса через коммуникационное устройство.
    /// </summary>
    public class PollConnection
    {
        public string Title { get; set; }

        public CommDevice CommDevice { get; set; }
    }

    public class CommDevice
    {
        public DeviceModel Model { get; set; }

        public string Password { get; set; }

        /// <summary>
        /// Модем за этим устройством (в хосте его нет: это стенд для удалённого пульта).
        /// </summary>
        public Usr730Modem Modem { get; set; }
    }

    public class DeviceModel
    {
        public int Id { get; set; }
    }
}
