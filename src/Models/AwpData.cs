namespace RalviLia.Models;

/// <summary>
/// AWP values of one part, as stored in its "RalviLia_AWP" Xrecord. Strings start empty and the
/// Include flags start ticked, so an untagged part reads as empty values with every box on.
/// </summary>
public class AwpData
{
    public string Version { get; set; } = "";
    public string Cwa { get; set; } = "";
    public string Cwp { get; set; } = "";
    public string Iwp { get; set; } = "";
    public string Timestamp { get; set; } = "";
    public bool IncludeCwa { get; set; } = true;
    public bool IncludeCwp { get; set; } = true;
    public bool IncludeIwp { get; set; } = true;

    public string Info1 { get; set; } = "";
    public string Info2 { get; set; } = "";
    public string Info3 { get; set; } = "";
    public string Info4 { get; set; } = "";
    public string Info5 { get; set; } = "";
    public string Info6 { get; set; } = "";
    public string Info7 { get; set; } = "";
    public string Info8 { get; set; } = "";
    public string Info9 { get; set; } = "";
    public string Info10 { get; set; } = "";

    public bool IncludeInfo1 { get; set; } = true;
    public bool IncludeInfo2 { get; set; } = true;
    public bool IncludeInfo3 { get; set; } = true;
    public bool IncludeInfo4 { get; set; } = true;
    public bool IncludeInfo5 { get; set; } = true;
    public bool IncludeInfo6 { get; set; } = true;
    public bool IncludeInfo7 { get; set; } = true;
    public bool IncludeInfo8 { get; set; } = true;
    public bool IncludeInfo9 { get; set; } = true;
    public bool IncludeInfo10 { get; set; } = true;
}
