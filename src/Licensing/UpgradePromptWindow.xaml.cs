using System.Diagnostics;
using System.Windows;

namespace RalviLia.Licensing
{
    /// <summary>
    /// Recurso bloqueado pelo plano atual: mostra o plano necessário e duas opções de compra,
    /// abertas no navegador padrão.
    /// </summary>
    public partial class UpgradePromptWindow : Window
    {
        private readonly string _url1;
        private readonly string _url2;

        public UpgradePromptWindow(string feature, string requiredPlan, string currentPlanDisplay,
                                   string url1, string label1, string url2, string label2)
        {
            InitializeComponent();
            _url1 = url1;
            _url2 = url2;
            TxtFeature.Text = feature;
            TxtRequiredPlan.Text = $"Disponível a partir do plano {requiredPlan}.";
            TxtCurrentPlan.Text = $"Seu plano atual: {currentPlanDisplay}";
            BtnOption1.Content = label1;
            BtnOption2.Content = label2;
        }

        private void BtnOption1_Click(object sender, RoutedEventArgs e) => OpenUrl(_url1);

        private void BtnOption2_Click(object sender, RoutedEventArgs e) => OpenUrl(_url2);

        private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

        private static void OpenUrl(string url)
        {
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch { /* nada crítico */ }
        }
    }
}
