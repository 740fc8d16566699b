/*
 * Shows the id and name of a peer asking for access and lets the user accept or reject it,
 * exposing the decision and two permission checkboxes to the caller.
 */
using System.Windows;

namespace FenraRio.App.Views;

public partial class AuthorizationDialog : Window
{
    public bool IsAccepted { get; private set; }
    /// <summary>
    /// An unchecked or indeterminate (null) checkbox counts as not allowed.
    /// </summary>
    public bool AllowInput => ChkAllowInput.IsChecked ?? false;
    public bool AllowFiles => ChkAllowFiles.IsChecked ?? false;

    public AuthorizationDialog(string requesterId, string requesterName)
    {
        InitializeComponent();
        TxtRequesterId.Text = $"ID: {requesterId}";
        TxtRequesterName.Text = $"Nome: {requesterName}";
    }

    private void BtnAccept_Click(object sender, RoutedEventArgs e)
    {
        IsAccepted = true;
        DialogResult = true;
        Close();
    }

    private void BtnReject_Click(object sender, RoutedEventArgs e)
    {
        IsAccepted = false;
        DialogResult = false;
        Close();
    }
}
