using System;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using RalviLia.Models;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace RalviLia.Services
{
    /// <summary>
    /// Lê os "Campos para inserir no desenho" do Project Navigator (Autodesk
    /// Plant 3D / P&ID) do arquivo DWG ativo e mapeia para <see cref="ProjectData"/>.
    /// Os campos vivem como Custom Properties do <see cref="DatabaseSummaryInfo"/>
    /// do DWG — fonte autoritativa para o projeto a que o arquivo pertence.
    /// </summary>
    internal static class ProjectDataService
    {
        /// <summary>Lê os campos do documento ativo (usa MdiActiveDocument.Database).</summary>
        public static ProjectData ReadFromActiveDocument()
        {
            var data = new ProjectData();
            try
            {
                // A missing active document is a normal case, and the caller gets an empty
                // ProjectData.
                Document? doc = Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return data;
                DatabaseSummaryInfo info = doc.Database.SummaryInfo;
                var e = info.CustomProperties;
                // Any property with an empty value is skipped, so an empty entry never clears a
                // field that was mapped earlier. When two keys map to the same field, the last one
                // enumerated wins.
                while (e.MoveNext())
                {
                    string key = e.Key?.ToString() ?? "";
                    string val = e.Value?.ToString() ?? "";
                    if (string.IsNullOrEmpty(val)) continue;
                    MapField(data, key, val);
                }
            }
            catch { /* sem documento ativo — retorna vazio */ }
            return data;
        }

        /// <summary>Lê os campos de um <see cref="Database"/> específico (útil para
        /// tabelas clonadas em um banco temporário, onde o MdiActiveDocument é null).</summary>
        public static ProjectData ReadFromDatabase(Database db)
        {
            var data = new ProjectData();
            try
            {
                DatabaseSummaryInfo info = db.SummaryInfo;
                var e = info.CustomProperties;
                while (e.MoveNext())
                {
                    string key = e.Key?.ToString() ?? "";
                    string val = e.Value?.ToString() ?? "";
                    if (string.IsNullOrEmpty(val)) continue;
                    MapField(data, key, val);
                }
            }
            catch { }
            return data;
        }

        /// <summary>
        /// Mapeia a chave do Project Navigator (variações pt-BR / en-US) para o
        /// campo correspondente em <see cref="ProjectData"/>.
        /// </summary>
        private static void MapField(ProjectData data, string key, string val)
        {
            // Keys are trimmed and compared ignoring case. The values are stored exactly as read,
            // with no trimming.
            string k = key.Trim();
            // A key that matches no candidate is ignored. The accented and unaccented spellings
            // are listed separately because ordinal comparison treats "ç" and "c" as different
            // characters.
            if (Match(k, "Projeto", "Project"))                              data.Projeto = val;
            else if (Match(k, "Nº do projeto", "N° do projeto", "Numero do projeto", "Project number", "No do projeto"))
                                                                              data.NumeroProjeto = val;
            else if (Match(k, "Cliente", "Client"))                          data.Cliente = val;
            else if (Match(k, "Construção", "Construcao", "Construction"))   data.Construcao = val;
            else if (Match(k, "Local de construção", "Local de construcao", "Construction site", "Construction location"))
                                                                              data.LocalConstrucao = val;
            else if (Match(k, "Atributo do usuário 1", "Atributo do usuario 1", "User attribute 1")) data.ProjUserAttr1 = val;
            else if (Match(k, "Atributo do usuário 2", "Atributo do usuario 2", "User attribute 2")) data.ProjUserAttr2 = val;
            else if (Match(k, "Atributo do usuário 3", "Atributo do usuario 3", "User attribute 3")) data.ProjUserAttr3 = val;
            else if (Match(k, "Atributo do usuário 4", "Atributo do usuario 4", "User attribute 4")) data.ProjUserAttr4 = val;
            else if (Match(k, "Atributo do usuário 5", "Atributo do usuario 5", "User attribute 5")) data.ProjUserAttr5 = val;
        }

        /// <summary>
        /// This is an ordinal, case-insensitive exact match. A key that only contains a candidate,
        /// such as "Projeto X", does not match.
        /// </summary>
        private static bool Match(string key, params string[] candidates)
        {
            foreach (string c in candidates)
                if (string.Equals(key, c, StringComparison.OrdinalIgnoreCase))
                    return true;
            return false;
        }
    }
}
