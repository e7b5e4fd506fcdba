/*
 * Lets the user edit two case-insensitively unique lists of role names, one for beams and one for
 * columns, held in a single IfcRoleMapping that is loaded when the window opens. Each add, remove
 * or restore handler changes that in-memory mapping and then calls RefreshLists to redraw both
 * list boxes. Nothing is written back until Save is clicked, which stores the mapping, confirms
 * with a message box and closes the window.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using RalviLia.Models;
using RalviLia.UI.Localization;

namespace RalviLia.UI;

public partial class IfcRoleMappingWindow : Window
{
    /// <summary>
    /// The one mapping every handler edits; restoring defaults swaps in a new object rather than
    /// clearing the lists.
    /// </summary>
    private IfcRoleMapping _mapping;

    public IfcRoleMappingWindow()
    {
        InitializeComponent();
        _mapping = IfcRoleMapping.Load();
        RefreshLists();
    }

    /// <summary>
    /// Rebuilds both list boxes from scratch in list order, so list box index i always matches list
    /// element i, which the remove handlers rely on.
    /// </summary>
    private void RefreshLists()
    {
        LstBeamRoles.Items.Clear();
        foreach (string name in _mapping.BeamRoles)
            LstBeamRoles.Items.Add(name);

        LstColumnRoles.Items.Clear();
        foreach (string name in _mapping.ColumnRoles)
            LstColumnRoles.Items.Add(name);
    }

    private void BtnAddBeamRole_Click(object sender, RoutedEventArgs e)
    {
        string name = TxtNewBeamRole.Text.Trim();
        if (string.IsNullOrEmpty(name)) return;

        foreach (string existing in _mapping.BeamRoles)
        {
            // Duplicates are silently ignored and the text box keeps its text: with "Beam" stored,
            // typing " beam " trims to "beam", matches and adds nothing.
            if (string.Equals(existing, name, StringComparison.OrdinalIgnoreCase)) return;
        }

        _mapping.BeamRoles.Add(name);
        TxtNewBeamRole.Text = "";
        RefreshLists();
    }

    private void BtnRemoveBeamRole_Click(object sender, RoutedEventArgs e)
    {
        int idx = LstBeamRoles.SelectedIndex;
        // SelectedIndex is -1 when no row is selected.
        if (idx < 0) return;

        _mapping.BeamRoles.RemoveAt(idx);
        RefreshLists();
    }

    private void BtnAddColumnRole_Click(object sender, RoutedEventArgs e)
    {
        string name = TxtNewColumnRole.Text.Trim();
        if (string.IsNullOrEmpty(name)) return;

        foreach (string existing in _mapping.ColumnRoles)
        {
            if (string.Equals(existing, name, StringComparison.OrdinalIgnoreCase)) return;
        }

        _mapping.ColumnRoles.Add(name);
        TxtNewColumnRole.Text = "";
        RefreshLists();
    }

    private void BtnRemoveColumnRole_Click(object sender, RoutedEventArgs e)
    {
        int idx = LstColumnRoles.SelectedIndex;
        if (idx < 0) return;

        _mapping.ColumnRoles.RemoveAt(idx);
        RefreshLists();
    }

    private void BtnRestoreDefault_Click(object sender, RoutedEventArgs e)
    {
        // The defaults stay in memory only, so closing without Save keeps the stored mapping.
        _mapping = IfcRoleMapping.Default();
        RefreshLists();
    }

    private void BtnSave_Click(object sender, RoutedEventArgs e)
    {
        _mapping.Save();
        MessageBox.Show(LocalizationManager.Get("Ifc_MappingSaved"), "RalviLia", MessageBoxButton.OK, MessageBoxImage.Information);
        Close();
    }
}
