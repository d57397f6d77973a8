/*
 * Stand-in for the host's UI SDK (Lers.UI, Lers.UI.Tabs): the main window that a plug-in adds
 * its actions and pages to. The host program implements IMainWindow.
 */
using System.Drawing;
using System.Windows.Forms;
using Lers.UI.Tabs;

namespace Lers.UI
{
    /// <summary>
    /// Тип объекта, для которого регистрируется действие.
    /// </summary>
    public enum ObjectType
    {
        MeasPoint
    }

    /// <summary>
    /// Вызывается, когда пользователь выбирает действие; sender - выбранный объект.
    /// </summary>
    public delegate void ObjectActionHandler(int actionId, object sender);

    /// <summary>
    /// Главное окно хоста.
    /// </summary>
    public interface IMainWindow
    {
        void RegisterObjectAction(ObjectType objectType, string text, Image image, ObjectActionHandler handler);

        void AddPage(PageForm page);
    }
}

namespace Lers.UI.Tabs
{
    /// <summary>
    /// Форма, которую главное окно показывает вкладкой.
    /// </summary>
    public class PageForm : Form
    {
        /// <summary>
        /// Выводит вкладку формы на передний план.
        /// </summary>
        public new bool Focus()
        {
            if (Parent is TabPage page && page.Parent is TabControl tabs)
            {
                tabs.SelectedTab = page;
            }
            return base.Focus();
        }
    }
}
