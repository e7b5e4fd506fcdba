namespace RalviLia.Models
{
    /// <summary>
    /// Campos do projeto lidos das Custom Properties do desenho (ver ProjectDataService).
    /// Every field starts as an empty string.
    /// </summary>
    public class ProjectData
    {
        public string Projeto { get; set; } = "";
        public string NumeroProjeto { get; set; } = "";
        public string Cliente { get; set; } = "";
        public string Construcao { get; set; } = "";
        public string LocalConstrucao { get; set; } = "";
        public string ProjUserAttr1 { get; set; } = "";
        public string ProjUserAttr2 { get; set; } = "";
        public string ProjUserAttr3 { get; set; } = "";
        public string ProjUserAttr4 { get; set; } = "";
        public string ProjUserAttr5 { get; set; } = "";

        /// <summary>True when any field holds text.</summary>
        public bool HasAnyValue =>
            !string.IsNullOrEmpty(Projeto) || !string.IsNullOrEmpty(NumeroProjeto) ||
            !string.IsNullOrEmpty(Cliente) || !string.IsNullOrEmpty(Construcao) ||
            !string.IsNullOrEmpty(LocalConstrucao) ||
            !string.IsNullOrEmpty(ProjUserAttr1) || !string.IsNullOrEmpty(ProjUserAttr2) ||
            !string.IsNullOrEmpty(ProjUserAttr3) || !string.IsNullOrEmpty(ProjUserAttr4) ||
            !string.IsNullOrEmpty(ProjUserAttr5);
    }
}
