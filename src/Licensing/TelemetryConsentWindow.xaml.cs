/*
 * Asks for consent with two buttons; each records the answer in Accepted and closes the window. If
 * the window closes without either button, Accepted keeps its default of false.
 */
using System.Windows;

namespace RalviLia.Licensing
{
    /// <summary>
    /// Modal de consentimiento para telemetría de uso profesional.
    /// </summary>
    public partial class TelemetryConsentWindow : Window
    {
        public bool Accepted { get; private set; }

        public TelemetryConsentWindow()
        {
            InitializeComponent();
        }

        private void BtnYes_Click(object sender, RoutedEventArgs e)
        {
            Accepted = true;
            Close();
        }

        private void BtnNo_Click(object sender, RoutedEventArgs e)
        {
            Accepted = false;
            Close();
        }
    }
}
