/*
 * Stand-in for a USR 730 cellular modem, the device behind a comm device: it answers the network
 * AT form "password#AT+CMD\r\n" from its table of values, with echo on.
 */
using System.Collections.Generic;
using System.Text;

namespace Stubs
{
    public class Usr730Modem
    {
        public string Password { get; set; }

        /// <summary>
        /// Values by command name, e.g. CSQ, UART, LBS ("lac,cid"), CIMI (the IMSI).
        /// </summary>
        public Dictionary<string, string> Values { get; set; } = new Dictionary<string, string>();

        public byte[] Answer(byte[] packet)
        {
            string text = Encoding.ASCII.GetString(packet);
            string prefix = Password + "#AT+";
            if (!text.StartsWith(prefix) || !text.EndsWith("\r\n"))
            {
                return Encoding.ASCII.GetBytes("\r\nERR\r\n");
            }
            string command = text.Substring(prefix.Length, text.Length - prefix.Length - 2);
            string answer;
            lock (Values)
            {
                int equals = command.IndexOf('=');
                if (equals > 0)
                {
                    Values[command.Substring(0, equals)] = command.Substring(equals + 1);
                    answer = "\r\nOK\r\n";
                }
                else if (command == "S")
                {
                    answer = "\r\nOK\r\n";
                }
                else if (Values.TryGetValue(command, out string value))
                {
                    answer = "\r\n+" + command + ":" + value + "\r\n\r\nOK\r\n";
                }
                else
                {
                    answer = "\r\n+ERR:-2\r\n";
                }
            }
            return Encoding.ASCII.GetBytes("AT+" + command + "\r\n" + answer);
        }
    }
}
