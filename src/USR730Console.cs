/*
 * Sends commands to the modem through a RemoteConsole and pairs each reply with the callback of
 * its request, using a first-in-first-out queue of handlers. Each Read or Send method wraps its
 * payload with the shared password, a fixed prefix and a terminator in PackRequest. SendRequest
 * then queues the caller's handler and sends the packet with an expected reply length. Every reply
 * arrives through DeviceDataReceived, which removes the oldest handler. A reply under 10 bytes
 * raises RequestError and disconnects; any other reply is passed to the handler. GetLocation works
 * on its own, posting cell data to an HTTP geolocation service and returning "longitude,latitude".
 */
using Lers.Poll;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Lers;
using System.Linq;
using System.Configuration;

namespace USR730_RemoteConsole
{
    /// <summary>
    /// Класс для управления USR 730 с помощью пульта удалённой консоли.
    /// </summary>
    class USR730Console
    {
        /// <summary>
        /// Обработчик ошибки чтения данных с устройства.
        /// В частности, ошибки отправки пакетов, получения ошибочного ответа и пр.
        /// </summary>
        public event EventHandler RequestError;

        /// <summary>
        /// Вызывает обработчик ошибок, если он задан.
        /// </summary>
        private void CallRequestError ()
        {
            // Raised when a send fails and from the short-reply path in remoteConsole_DeviceDataReceived.
            if (RequestError != null)
            {
                RequestError(this, EventArgs.Empty);
            }
        }

#region Log routines

        /// <summary>
        /// Событие записи сообщения в журнал.
        /// </summary>
        public event WriteLogEventHandler WriteLog;
        
        /// <summary>
        /// Записывает в журнал простое инфороамционное сообщение.
        /// </summary>
        /// <param name="msg">Сообщение.</param>
        private void LogMessage(string msg)
        {
            // All three log helpers do nothing when WriteLog has no subscribers. They differ only
            // in the importance level they pass.
            if (WriteLog != null)
            {
                WriteLog(Importance.Debug, msg);
            }
        }

        /// <summary>
        /// Записывает в журнал предупреждающее сообщение.
        /// </summary>
        /// <param name="msg">Сообщение.</param>
        private void LogWarning(string msg)
        {
            if (WriteLog != null)
            {
                WriteLog(Importance.Important, msg);
            }
        }

        /// <summary>
        /// Записывает в журнал сообщение об ошибке.
        /// </summary>
        /// <param name="msg">Сообщение.</param>
        private void LogError(string msg)
        {
            if (WriteLog != null)
            {
                WriteLog(Importance.Error, msg);
            }
        }

        #endregion
        /// <summary>
        /// Список очереди обработчиков чтения данных.
        /// Для каждого запроса необходимо помещать в конец списка свой обработчик.
        /// При получении данных по обработчику берётся первый список и вызывается.
        /// Таким образом, это гарантирует соблюдения соответствия между обработчиком и запросом,
        /// если все запросы будут отправляться, и затем обрабатываться именно из обработчика DeviceDataReceived.
        /// </summary>
        private LinkedList<UsrDataReadEventHandler> handlers = new LinkedList<UsrDataReadEventHandler>();

        /// <summary>
        /// Объект пульта удалённой консоли.
        /// </summary>
        private RemoteConsole remoteConsole;

        /// <summary>
        /// Inserted into the api_key field of the JSON body built in GetLocation.
        /// </summary>
        private const string apikey = "YOUR_GEOLOCATION_API_KEY";
        
        /// <summary>
        /// Holds the expected reply length of the request most recently passed to SendRequest.
        /// </summary>
        private int responseLength;

        /// <summary>
        /// Пароль устройства, для которого создан пульт: Plugin задаёт его перед созданием формы.
        /// </summary>
        private readonly string password = Plugin.GlobalConfig.USRPassword;

        public USR730Console(RemoteConsole remoteConsole)
        {
            this.remoteConsole = remoteConsole;
            // The subscription is made in the constructor so that every reply goes through
            // remoteConsole_DeviceDataReceived. Matching replies to handlers depends on that
            // single path.
            this.remoteConsole.DeviceDataReceived += new EventHandler<DeviceDataEventArgs>(remoteConsole_DeviceDataReceived);
        }
        public void Reset()
        {
            // Discards every queued handler without calling it, so any reply that follows is
            // matched against handlers queued after this call.
            lock (handlers)
            {
                handlers.Clear();
            }
        }

        /// <summary>
        /// Обратиться к прбиру для считывания значения.
        /// </summary>
        /// <param name="readHandler">Метод, вызываемый при получении значения.</param>
        public void ReadCSQ(UsrDataReadEventHandler readHandler)
        {
            // Each read method follows the same pattern: a fixed payload, an expected reply length
            // (24 here), and then a log line. SendRequest is async void, so its handler is queued
            // and the send is started before this method continues. The "Чтение…" line is
            // therefore usually logged before SendRequest's "Запрос отправлен" line.
            byte[] requestData = PackRequest(new byte[] { 67, 83, 81 });
            SendRequest(requestData, 24, readHandler);
            LogMessage("Чтение уровня сигнала:");
        }

        /// <summary>
        /// Обратиться к прбиру для считывания значения.
        /// </summary>
        /// <param name="readHandler">Метод, вызываемый при получении значения.</param>
        public void ReadUART ( UsrDataReadEventHandler readHandler )
        {
            byte[] requestData = PackRequest(new byte[] { 85, 65, 82, 84 });
            // This read expects the longest reply among the fixed reads, 60 bytes.
            SendRequest(requestData, 60, readHandler);
            LogMessage("Чтение параметров последовательного порта:");
        }

        /// <summary>
        /// Обратиться к прбиру для считывания значения.
        /// </summary>
        /// <param name="readHandler">Метод, вызываемый при получении значения.</param>
        public void ReadVER ( UsrDataReadEventHandler readHandler )
        {
            byte[] requestData = PackRequest(new byte[] { 86, 69, 82 });
            SendRequest(requestData, 24, readHandler);
            LogMessage("Чтение версии ПО:");
        }

        /// <summary>
        /// Обратиться к прбиру для считывания значения.
        /// </summary>
        /// <param name="readHandler">Метод, вызываемый при получении значения.</param>
        public void ReadSN ( UsrDataReadEventHandler readHandler )
        {
            // The IMEI and reboot-timeout reads also expect 35 bytes, and the ICCID, LAC/CID and
            // MCC/MNC reads expect 45.
            byte[] requestData = PackRequest(new byte[] { 83, 78 });
            SendRequest(requestData, 35, readHandler);
            LogMessage("Чтение серийного номера:");
        }

        /// <summary>
        /// Обратиться к прбиру для считывания значения.
        /// </summary>
        /// <param name="readHandler">Метод, вызываемый при получении значения.</param>
        public void ReadIMEI ( UsrDataReadEventHandler readHandler )
        {
            byte[] requestData = PackRequest(new byte[] { 73, 77, 69, 73 });
            SendRequest(requestData, 35, readHandler);
            LogMessage("Чтение IMEI:");
        }

        /// <summary>
        /// Обратиться к прбиру для считывания значения.
        /// </summary>
        /// <param name="readHandler">Метод, вызываемый при получении значения.</param>
        public void ReadICCID ( UsrDataReadEventHandler readHandler )
        {
            byte[] requestData = PackRequest(new byte[] { 73, 67, 67, 73, 68 });
            SendRequest(requestData, 45, readHandler);
            LogMessage("Чтение ICCID:");
        }

        /// <summary>
        /// Обратиться к прбиру для считывания значения.
        /// </summary>
        /// <param name="readHandler">Метод, вызываемый при получении значения.</param>
        public void ReadRSTIM ( UsrDataReadEventHandler readHandler )
        {
            byte[] requestData = PackRequest(new byte[] { 82, 83, 84, 73, 77 });
            SendRequest(requestData, 35, readHandler);
            LogMessage("Чтение таймаута перезагрузки:");
        }

        /// <summary>
        /// Обратиться к прбиру для считывания значения.
        /// </summary>
        /// <param name="readHandler">Метод, вызываемый при получении значения.</param>
        public void ReadLBS ( UsrDataReadEventHandler readHandler )
        {
            byte[] requestData = PackRequest(new byte[] { 76, 66, 83 });
            SendRequest(requestData, 45, readHandler);
            LogMessage("Чтение LAC/CID:");
        }

        /// <summary>
        /// Обратиться к прбиру для считывания значения.
        /// </summary>
        /// <param name="readHandler">Метод, вызываемый при получении значения.</param>
        public void ReadCIMI ( UsrDataReadEventHandler readHandler )
        {
            byte[] requestData = PackRequest(new byte[] { 67, 73, 77, 73 });
            SendRequest(requestData, 45, readHandler);
            LogMessage("Чтение MCC/MNC:");
        }

        /// <summary>
        /// Получение координат по сетевой информации с помощью Яндекс.
        /// </summary>
        /// <param name="mcc">МСС оператора.</param>
        /// <param name="mnc">МНС оператора.</param>
        /// <param name="lac">Локация.</param>
        /// <param name="cid">ИД.</param>
        /// <returns>Долгота/Широта.</returns>
        public async Task<string> GetLocation(string mcc, string mnc, string lac, string cid)
        {
            using var client = new HttpClient();
            // The service address is the GeolocationUrl setting of the host's configuration.
            using var request = new HttpRequestMessage(HttpMethod.Post, ConfigurationManager.AppSettings["GeolocationUrl"] ?? "http://api.lbs.yandex.net/geolocation");
            // The body is one form field, json=, holding JSON text. mcc, cid and lac are written
            // unquoted, so they must be numeric strings. mnc has its leading zeros trimmed, so
            // "02" is sent as 2 and "00" as 0.
            request.Content = new StringContent($"json={{\"common\": {{\"version\": \"1.0\", \"api_key\": \"{apikey}\"}}, \"gsm_cells\": [ {{ \"countrycode\": {mcc}, \"operatorid\": {mnc.TrimStart('0').PadLeft(1, '0')}, \"cellid\": {cid}, \"lac\": {lac}}} ]}}");
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/x-www-form-urlencoded");
            using var response = await client.SendAsync(request);
            // A non-success status throws here, and the exception reaches whoever awaits the
            // returned task.
            response.EnsureSuccessStatusCode();
            var result = JObject.Parse(await response.Content.ReadAsStringAsync());
            LogMessage("Местоположение определено:");
            // If the position fields are missing, both tokens are null and the method returns just
            // ",".
            var latitude = (string)result.SelectToken($"position.latitude");
            var longitude = (string)result.SelectToken($"position.longitude");
            LogMessage("Широта: " + latitude);
            LogMessage("Долгота: " + longitude);
            // Longitude comes first: latitude 55.7 and longitude 37.6 give "37.6,55.7".
            return (longitude + "," + latitude);
        }

        /// <summary>
        /// Сохранить сетевые настройки.
        /// </summary>
        /// <param name="readHandler">Метод, вызываемый при получении значения.</param>
        public void SendATS(UsrDataReadEventHandler readHandler)
        {
            // Uses a single-byte payload and expects a 24-byte reply.
            byte[] requestData = PackRequest(new byte[] { 83 });
            SendRequest(requestData, 24, readHandler);
            LogMessage("Сохранение настроек");
        }

        /// <summary>
        /// Обратиться к прбиру для считывания значения.
        /// </summary>
        /// <param name="readHandler">Метод, вызываемый при получении значения.</param>
        public void SendATCUSTOM(UsrDataReadEventHandler readHandler, string data)
        {
            // The text is ASCII-encoded, so any non-ASCII character is sent as '?'. Custom
            // commands and UART writes allow replies of up to 255 bytes.
            byte[] requestData = PackRequest(Encoding.ASCII.GetBytes(data));
            SendRequest(requestData, 255, readHandler);
            LogMessage("Отправка пользовательской AT команды");
        }

        /// <summary>
        /// Обратиться к прбиру для считывания значения.
        /// </summary>
        /// <param name="readHandler">Метод, вызываемый при получении значения.</param>
        public void SendATUART(UsrDataReadEventHandler readHandler, string data)
        {
            // The caller's text follows "UART=", so an input of X is sent as the payload "UART=X".
            string atuart = "UART=" + data;
            byte[] requestData = PackRequest(Encoding.ASCII.GetBytes(atuart));
            SendRequest(requestData, 255, readHandler);
            LogMessage("Запись параметров последовательного порта");
        }

        /// <summary>
        /// Дополняет данные запроса паролем и префиксом AT-команды.
        /// </summary>
        /// <param name="rqData">Данные запроса для дополнения.</param>
        /// <returns>Итоговый сформированный пакет.</returns>
        private byte[] PackRequest(byte[] rqData)
        {
            // The packet is the ASCII password, then a fixed four-byte prefix, then the payload,
            // then a two-byte terminator. A 6-character password with a 3-byte payload gives
            // 6+4+3+2 = 15 bytes. The password must be set, because Encoding.GetBytes throws on null.
            List<byte> packRequest = new List<byte>();
            packRequest.AddRange(Encoding.ASCII.GetBytes(password));
            packRequest.AddRange(new byte[] { 0x23, 0x41, 0x54, 0x2B });
            packRequest.AddRange(rqData);
            packRequest.AddRange(new byte[] { 0x0D, 0x0A });
            return packRequest.ToArray();
        }

        /// <summary>
        /// Отправляет данные в прибор.
        /// </summary>
        /// <param name="request">Байты пакета.</param>
        /// <param name="responseLength">Ожидаемая длина ответа.</param>
        /// <param name="readHandler">Обработчик получения ответа на запрос.</param>
        private async void SendRequest(byte[] request, int responseLength, UsrDataReadEventHandler readHandler)
        {
            // The expected reply length is passed on to the remote console. The other arguments
            // are the same for every request.
            CommandSettings cs = new CommandSettings("", 4000, 10, responseLength, 3);
            // The handler is queued before sending, so its position in the queue follows the order
            // of SendRequest calls. That order is how replies are matched to handlers.
            // Replies arrive on another thread, so the queue is used under a lock.
            LinkedListNode<UsrDataReadEventHandler> node;
            lock (handlers)
            {
                node = handlers.AddLast(readHandler);
            }
            this.responseLength = responseLength;
            // This is the number of leading password bytes to leave out of the log. The Min keeps
            // it within the packet, and the null fallback gives 0. For example, password "abc"
            // with a 15-byte packet logs bytes 3 to 14.
            int passwordLength = Math.Min(Encoding.ASCII.GetByteCount(password ?? string.Empty), request.Length);
            try
            {
                await remoteConsole.SendCommandAsync(request, cs, 0);
                // The log is written only after the send completes. If the send fails, the error
                // is logged, the handler added above leaves the queue and RequestError is raised.
                LogMessage("Запрос отправлен: " + Encoding.Default.GetString(request, passwordLength, request.Length - passwordLength));
            }
            catch (Exception ex)
            {
                LogError("Ошибка чтения данных. " + ex.Message);
                lock (handlers)
                {
                    if (node.List != null)
                    {
                        handlers.Remove(node);
                    }
                }
                CallRequestError();
            }
        }

        /// <summary>
        /// Обработчик получения данных с прибора.
        /// </summary>
        /// <param name="sender">Объект события.</param>
        /// <param name="args">Аргументы события.</param>
        private async void remoteConsole_DeviceDataReceived(object sender, DeviceDataEventArgs args)
        {
            // даже при обрыве соединения, если данные приняты без ошибки, будет вызвано событие поступления данных.
            // так что следует проверить, что пульт подключен.
            if (!remoteConsole.IsConnected)
            {
                // The handler queue is left untouched when the console is not connected.
                return;
            }

            // Takes the oldest handler, the one queued for the earliest outstanding request. It is
            // removed before the length check, so a rejected reply still uses up its request's
            // handler. A reply that finds no queued request (after Reset, say) has none.
            UsrDataReadEventHandler handler;
            lock (handlers)
            {
                handler = handlers.First?.Value;
                if (handlers.Count > 0)
                {
                    handlers.RemoveFirst();
                }
            }
            // A 7-byte reply, for example, is logged as an error, raises RequestError and leads to
            // a disconnect, and its handler is never called.
            if (args.Response.Length < 10)
            {
                LogError("Неверная длина ответа прибора. Ожидалось не менее 10 байт, получено " + args.Response.Length);
                CallRequestError();
                try
                {
                    // отключаемся от пульта. Вероятно, обмен нарушен поврежденными данными 
                    // и не получится получить корректный ответ уже при следующем запросе.
                    await remoteConsole.DisconnectAsync();
                }
                catch (Lers.LersException ex)
                {
                    // Only LersException is caught here; any other exception from DisconnectAsync
                    // is not.
                    LogError("Ошибка отключения удалённого пульта. " + ex.Message);
                }
                return;
            }
            // A request queued with a null handler still has its reply consumed here, and the
            // reply is discarded.
            if (handler != null)
            {
                // The handler receives the raw reply bytes and does its own parsing.
                handler(args.Response);
                LogMessage("Значение считано");
            }
        }
    }
}
