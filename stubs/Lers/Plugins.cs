/*
 * Stand-in for the host's plug-in SDK (Lers.Plugins, Lers.Plugins.Attributes): the contract
 * between the host program and a plug-in that it loads. Only what the plug-in uses.
 */
using System;
using Lers.UI;

namespace Lers.Plugins
{
    /// <summary>
    /// Класс плагина, который создаёт и инициализирует хост.
    /// </summary>
    public interface IPlugin
    {
        void Initialize(IPluginHost pluginHost);
    }

    /// <summary>
    /// То, что хост передаёт плагину: сервер и главное окно.
    /// </summary>
    public interface IPluginHost
    {
        Server Server { get; }

        IMainWindow MainWindow { get; }
    }
}

namespace Lers.Plugins.Attributes
{
    /// <summary>
    /// Идентификатор плагина.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class GuidAttribute : Attribute
    {
        public GuidAttribute(string guid)
        {
        }
    }
}
