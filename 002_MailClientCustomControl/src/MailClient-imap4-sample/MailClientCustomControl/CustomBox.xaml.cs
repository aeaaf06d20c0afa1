/*
 * Shows a message in a small window, plays the storyboard cached from the window's resources, then
 * closes the window. Call SetViewText before Begin so the text appears while the animation plays.
 */
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace MailClientCustomControl
{
    /// <summary>
    /// CustomBox.xaml の相互作用ロジック
    /// </summary>
    public partial class CustomBox : Window
    {
        BeginStoryboard beginstoryboard;
        public CustomBox()
        {
            InitializeComponent();
            if (this.Resources["Storyboardnotifykey"] is BeginStoryboard)
            {
                beginstoryboard = this.Resources["Storyboardnotifykey"] as BeginStoryboard;
            }
        }

        public void SetViewText(string text)
        {
            MyViewText.Text = text;
        }

        public async void Begin()
        {
            beginstoryboard.Storyboard.Begin();
            // Waiting 500 ms lets the animation run before Close. Begin is async void, so callers
            // return at once.
            await Task.Delay(500);
            this.Close();
        }
    }
}
