using System.Drawing;

namespace USR730_RemoteConsole.Properties
{
    /// <summary>
    /// Ресурсы плагина, встроенные в сборку.
    /// </summary>
    internal static class Resources
    {
        /// <summary>
        /// Значок действия "Настройка USR 730".
        /// </summary>
        internal static Image usr730_icon
        {
            get { return new Bitmap(typeof(Resources).Assembly.GetManifestResourceStream("USR730_RemoteConsole.Properties.usr730_icon.png")); }
        }
    }
}
