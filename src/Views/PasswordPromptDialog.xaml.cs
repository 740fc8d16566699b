/*
 * Modal prompt that returns true only through the connect button or Enter; the caller reads the
 * typed text from Password afterwards.
 */
using System.Windows;
using System.Windows.Input;

namespace FenraRio.App.Views;

public partial class PasswordPromptDialog : Window
{
    public string Password => TxtPassword.Password;

    public PasswordPromptDialog()
    {
        InitializeComponent();
        // Focus moves to the password box once the window has loaded, so typing can start at once.
        Loaded += (s, e) => TxtPassword.Focus();
    }

    private void BtnConnect_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
        Close();
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void TxtPassword_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            BtnConnect_Click(sender, e);
        }
    }
}
