/*
 * Saves an account card bitmap to a PNG the user picks, closing the dialog on success and showing
 * a localized error on failure.
 */
using System.Windows.Media.Imaging;
using Torvero.App.Models;
using Torvero.App.Services;
using Torvero.App.Views;

namespace Torvero.App;

public partial class MainWindow
{
    private async Task SaveAccountCardImageAsync(BrandDialog dialog, AuthSession owner, BitmapSource bitmap)
    {
        dialog.ConfirmButton.IsEnabled = false;
        try
        {
            var picker = new Microsoft.Win32.SaveFileDialog { Filter = "PNG|*.png", DefaultExt = ".png", FileName = "alrania-account.png", OverwritePrompt = true };
            if (picker.ShowDialog(dialog) != true) return;
            // The picker is modal, so the dialog or the signed-in user and device may have changed
            // meanwhile; if so, nothing is written.
            if (!dialog.IsVisible || authSession?.UserId != owner.UserId || authSession?.DeviceId != owner.DeviceId) return;
            await Task.Run(() => AccountCardImage.Save(bitmap, picker.FileName));
            if (dialog.IsVisible) dialog.DialogResult = true;
        }
        catch (Exception)
        {
            if (dialog.IsVisible) dialog.ShowError(L("AccountCardSaveFailed"));
        }
        finally
        {
            // Re-enabled whenever the dialog is still shown, including after a cancelled picker.
            if (dialog.IsVisible) dialog.ConfirmButton.IsEnabled = true;
        }
    }
}
