using Lers.Core;

namespace USR730_RemoteConsole
{
    /// <summary>
    /// Параметры формы настройки USR 730.
    /// </summary>
    public class RemoteConsoleFormParams
    {
        /// <summary>
        /// Подключения для опроса устройства.
        /// </summary>
        public PollConnection[] PollConnections { get; set; }

        /// <summary>
        /// Подключение, выбранное при открытии формы.
        /// </summary>
        public PollConnection SelectedConnection { get; set; }

        /// <summary>
        /// Устройство точки учёта.
        /// </summary>
        public Equipment Device { get; set; }
    }
}
