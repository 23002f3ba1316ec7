/*
 * Fills the about window's labels from the given name, version and translated texts, and its
 * button only closes the window.
 */
using System.Windows;
using zensaRix.Services;

namespace zensaRix.Views;

public partial class AboutWindow : Window
{
    public AboutWindow(string productName, string version, LocalizationService localizationService)
    {
        InitializeComponent();
        Title = localizationService.T("About");
        ProductNameText.Text = productName;
        VersionText.Text = version;
        CloseButton.Content = localizationService.T("Close");
    }

    /// <summary>
    /// Brings the window to the front without leaving it above every other window afterwards.
    /// </summary>
    public void ShowTemporarilyTopmost()
    {
        Show();
        // Show leaves a minimized window minimized, so it is restored before being raised and
        // activated.
        if (WindowState == WindowState.Minimized)
        {
            WindowState = WindowState.Normal;
        }

        Topmost = true;
        Activate();
        Topmost = false;
    }

    private void OnCloseClick(object sender, RoutedEventArgs e) => Close();
}
