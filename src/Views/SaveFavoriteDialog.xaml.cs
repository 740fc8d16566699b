/*
 * Modal dialog that collects a computer code and a nickname for a favorite; the caller reads
 * DeviceId and Alias after ShowDialog returns true, and the dialog closes only when both are
 * filled in.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace FenraRio.App.Views;

public partial class SaveFavoriteDialog : Window
{
    /// <summary>
    /// Spaces are removed, so the grouped display "123 456 789" is returned as "123456789".
    /// </summary>
    public string DeviceId => TxtDeviceId.Text.Replace(" ", "").Trim();
    public string Alias => TxtAlias.Text.Trim();

    public SaveFavoriteDialog(string deviceId = "", string initialAlias = "", bool lockDeviceId = false)
    {
        InitializeComponent();

        string cleanId = (deviceId ?? "").Replace(" ", "").Trim();
        // Nine-character codes are shown in groups of three, for example "123456789" becomes "123
        // 456 789"; other lengths are shown as given.
        if (cleanId.Length == 9)
            TxtDeviceId.Text = $"{cleanId[..3]} {cleanId.Substring(3, 3)} {cleanId[6..]}";
        else
            TxtDeviceId.Text = cleanId;

        TxtAlias.Text = initialAlias;

        // The code is locked only when one was actually passed in.
        if (lockDeviceId && !string.IsNullOrEmpty(deviceId))
        {
            TxtDeviceId.IsReadOnly = true;
            TxtDeviceId.Background = new SolidColorBrush(Color.FromRgb(24, 24, 37));
        }

        Loaded += (s, e) => {
            if (string.IsNullOrEmpty(TxtAlias.Text))
                TxtAlias.Focus();
            else
            {
                TxtAlias.SelectAll();
                TxtAlias.Focus();
            }
        };
    }

    private void TxtAlias_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Enter runs the same validation as the Save button.
        if (e.Key == System.Windows.Input.Key.Return)
        {
            BtnSave_Click(sender, e);
        }
    }

    private void BtnSave_Click(object sender, RoutedEventArgs e)
    {
        // An empty code or nickname keeps the dialog open and moves focus to the missing field.
        if (string.IsNullOrWhiteSpace(DeviceId))
        {
            MessageBox.Show("Informe o código do computador.", "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
            TxtDeviceId.Focus();
            return;
        }

        if (string.IsNullOrWhiteSpace(Alias))
        {
            MessageBox.Show("Informe um nome ou apelido para o computador favorito.", "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
            TxtAlias.Focus();
            return;
        }

        DialogResult = true;
        Close();
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
