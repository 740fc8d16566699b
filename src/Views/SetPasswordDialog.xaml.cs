using System.Windows;

namespace FenraRio.App.Views;

public partial class SetPasswordDialog : Window
{
    /// <summary>
    /// Empty when saved with an empty box, which the main window reads as turning the unattended
    /// password off.
    /// </summary>
    public string ResultPassword { get; private set; } = string.Empty;

    public SetPasswordDialog()
    {
        InitializeComponent();
        Loaded += (s, e) => TxtPassword.Focus();
    }

    private void BtnSave_Click(object sender, RoutedEventArgs e)
    {
        ResultPassword = TxtPassword.Password;
        DialogResult = true;
        Close();
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
