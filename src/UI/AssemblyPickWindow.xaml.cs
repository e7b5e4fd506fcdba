using System.Linq;
using System.Windows;
using RalviLia.UI.Localization;

namespace RalviLia.UI;

/// <summary>
/// Janela de seleção de um ou mais conjuntos (Assembly) para representar
/// como shape sólido 3D. Opera exclusivamente por Assembly Mark. Este
/// diálogo apenas apresenta o universo de marks recebidos, com a contagem
/// de peças por mark para o usuário decidir o que importa.
///
/// Multisseleção: Ctrl+clique alterna, Shift+clique amplia intervalo.
/// O botão "Selecionar Tudo" preenche todos.
/// </summary>
public partial class AssemblyPickWindow : System.Windows.Window
{
    private readonly System.Collections.Generic.List<string> _marks;

    public bool Confirmed { get; private set; }

    /// <summary>
    /// <paramref name="marks"/>: pares {markName, contagem de peças com
    /// aquele mark}.
    /// </summary>
    public AssemblyPickWindow(System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<string, int>> marks)
    {
        InitializeComponent();
        // Position i in _marks matches item i of MarksList. This holds only if enumerating marks
        // twice yields the same order.
        _marks = new System.Collections.Generic.List<string>(
            System.Linq.Enumerable.Select(marks, m => m.Key));

        foreach (var kvp in marks)
        {
            // The display text carries the count, so the mark is recovered through the item index
            // rather than by parsing the text.
            MarksList.Items.Add($"{kvp.Key}   ({kvp.Value} peça(s))");
        }

        SubText.Text = $"{_marks.Count} conjunto(s). Selecione um ou mais.";
        // Everything starts selected, so OK with no other action takes every mark.
        MarksList.SelectAll();
    }

    /// <summary>Marks selecionados.</summary>
    public System.Collections.Generic.HashSet<string> SelectedMarks()
    {
        var result = new System.Collections.Generic.HashSet<string>();
        foreach (var item in MarksList.SelectedItems.Cast<object>())
        {
            // IndexOf returns the first equal item, so two identical display lines both resolve to
            // the first index. The HashSet also removes duplicate marks.
            var idx = MarksList.Items.IndexOf(item);
            if (idx >= 0 && idx < _marks.Count)
                result.Add(_marks[idx]);
        }
        return result;
    }

    private void BtnAll_Click(object sender, RoutedEventArgs e)
    {
        MarksList.SelectAll();
    }

    private void BtnOk_Click(object sender, RoutedEventArgs e)
    {
        // At least one mark must be selected before the dialog can be confirmed.
        if (MarksList.SelectedItems.Count == 0)
        {
            System.Windows.MessageBox.Show(
                LocalizationManager.Get("Assembly_MsgSelectOne"),
                "RalviLia",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Information);
            return;
        }
        // Confirmed is set only on this path; Cancel, Esc and the chrome close button all leave it
        // false.
        Confirmed = true;
        Close();
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e) => Close();

    private void OnChromeMinimize(object sender, RoutedEventArgs e)
    {
        WindowState = WindowState.Minimized;
    }

    private void OnChromeClose(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
