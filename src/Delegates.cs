using Lers;

namespace USR730_RemoteConsole
{
    /// <summary>
    /// Обработчик ответа прибора на запрос.
    /// </summary>
    /// <param name="data">Байты ответа.</param>
    public delegate void UsrDataReadEventHandler(byte[] data);

    /// <summary>
    /// Обработчик записи сообщения в журнал.
    /// </summary>
    /// <param name="importance">Важность сообщения.</param>
    /// <param name="message">Сообщение.</param>
    public delegate void WriteLogEventHandler(Importance importance, string message);
}
