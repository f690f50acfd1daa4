using System.Windows;

namespace PrtblBuilder
{
    /// <summary>
    /// Application class; it opens the wizard's main window.
    /// </summary>
    public partial class App : Application
    {
    }
}
