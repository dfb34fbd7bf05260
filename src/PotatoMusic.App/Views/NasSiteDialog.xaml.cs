/*
 * Modal dialog that edits one NAS site's fields and hands the result to the library. Save and
 * remove first go to the NAS service, then notify the library view model, and both close the
 * dialog with a true result. The list-shares button queries the typed host with the typed
 * credentials and fills the share box's drop-down.
 */
using System.Windows;
using PotatoMusic.App.Localization;
using PotatoMusic.App.ViewModels;
using PotatoMusic.Core.Library;

namespace PotatoMusic.App.Views;

/// <summary>Adds a NAS site, or edits or removes an existing one (site given).</summary>
public partial class NasSiteDialog : Window
{
    private readonly LibraryViewModel _library;
    private readonly NasSite? _site;

    public NasSiteDialog(LibraryViewModel library, NasSite? site)
    {
        _library = library;
        _site = site;
        InitializeComponent();
        // Remove is offered only when an existing site was passed in. A new site starts with empty
        // fields.
        RemoveButton.Visibility = site is null ? Visibility.Collapsed : Visibility.Visible;
        if (site is null)
            return;
        NameBox.Text = site.Name;
        HostBox.Text = site.Host;
        ShareBox.Text = site.Share;
        UserBox.Text = site.Username;
        // No stored password is loaded, so PasswordBox starts empty for both new and edited sites.
        RootBox.Text = site.RootDir;
    }

    private async void OnListSharesClick(object sender, RoutedEventArgs e)
    {
        // Disabled while the query runs so it can't start twice. The finally block re-enables it
        // after success or failure.
        ListSharesButton.IsEnabled = false;
        ErrorText.Visibility = Visibility.Collapsed;
        try
        {
            ShareBox.ItemsSource = await _library.NasService.ListSharesAsync(
                HostBox.Text.Trim(), UserBox.Text.Trim(), PasswordBox.Password);
            ShareBox.IsDropDownOpen = true;
        }
        catch (Exception ex)
        {
            // Failures are shown as the exception's message instead of escaping the async void
            // handler.
            ErrorText.Text = ex.Message;
            ErrorText.Visibility = Visibility.Visible;
        }
        finally
        {
            ListSharesButton.IsEnabled = true;
        }
    }

    /// <summary>An edited site keeps its Id, so SaveSite replaces the stored one.</summary>
    private void OnSaveClick(object sender, RoutedEventArgs e)
    {
        var site = new NasSite
        {
            Id = _site?.Id ?? Guid.NewGuid(),
            Name = NameBox.Text.Trim(),
            Host = HostBox.Text.Trim(),
            Share = ShareBox.Text.Trim(),
            Username = UserBox.Text.Trim(),
            RootDir = RootBox.Text.Trim(),
        };
        // The password is passed separately from the NasSite record.
        _library.NasService.SaveSite(site, PasswordBox.Password);
        _library.OnNasSiteSaved(site);
        DialogResult = true;
    }

    private void OnRemoveClick(object sender, RoutedEventArgs e)
    {
        // Removal needs an existing site and a Yes answer. No, or closing the box, leaves
        // everything unchanged.
        if (_site is null || MessageBox.Show(this, Loc.T("nas.remove_confirm", _site.DisplayName), Loc.T("app.name"),
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;
        _library.NasService.RemoveSite(_site.Id);
        _library.OnNasSiteRemoved(_site.Id);
        DialogResult = true;
    }
}
