/*
 * Lets the user choose between a trial and logging in and exposes the choice as Choice once the
 * window closes. The chrome close button also records Trial, so dismissing the window counts as
 * choosing the trial.
 */
using System.Windows;

namespace RalviLia.Licensing
{
    public partial class WelcomeChoiceWindow : Window
    {
        public WelcomeUserChoice Choice { get; private set; }

        public WelcomeChoiceWindow()
        {
            InitializeComponent();
        }

        private void BtnTrial_Click(object sender, RoutedEventArgs e)
        {
            Choice = WelcomeUserChoice.Trial;
            Close();
        }

        private void BtnLogin_Click(object sender, RoutedEventArgs e)
        {
            Choice = WelcomeUserChoice.Login;
            Close();
        }

        private void OnChromeClose(object sender, RoutedEventArgs e)
        {
            Choice = WelcomeUserChoice.Trial;
            Close();
        }
    }
}
