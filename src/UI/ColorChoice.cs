namespace RalviLia.UI;

/// <summary>
/// Item dos combos de cor da BomListWindow (DisplayMemberPath="Name"). IsTransparent marca a
/// opção "Sem fundo" dos combos de fundo.
/// </summary>
public sealed class ColorChoice
{
    public string Name { get; set; } = "";
    public byte R { get; set; }
    public byte G { get; set; }
    public byte B { get; set; }
    public bool IsTransparent { get; set; }
}
