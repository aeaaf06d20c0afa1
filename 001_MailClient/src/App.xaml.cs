using System.Windows;

namespace MailClient
{
    /// <summary>
    /// The WPF application; Yahoos posts its notices through App.Current.Dispatcher.
    /// </summary>
    public partial class App : Application
    {
    }
}
