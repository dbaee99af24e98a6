/*
 * Window that tells the user a newer plugin version exists and offers to open its download page.
 * Every button closes it through the shared RalbedorRibbon.versionUpdate instance, and its Closed
 * handler clears ThisAddIn.versionUpdatePrompt so the prompt can be shown again. Checking the box
 * turns off update prompts in the user preferences.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Ralbedor.Services;
using System.Diagnostics;


namespace FenreNia.UserControls
{
    /// <summary>
    /// Interaction logic for VersionUpdate.xaml
    /// </summary>
    public partial class VersionUpdate : Window
    {
        public VersionUpdate()
        {
            InitializeComponent();
            info.Source = new BitmapImage(new Uri("pack://application:,,,/FenreNia;component/Resources/info.png"));
        }

        private void BtnUpdateOk_Click(object sender, RoutedEventArgs e)
        {
            RalbedorRibbon.versionUpdate.Close();
        }

        /// <summary>
        /// Only checking is handled, so unchecking the box does not turn the preference back on.
        /// </summary>
        private void ChkUpdate_Checked(object sender, RoutedEventArgs e)
        {
            Globals.ThisAddIn.UserPreference.UpdatePreference = false;
        }

        private void BtnYes_Click(object sender, RoutedEventArgs e)
        {
            // Opens the download address with the system's default handler before closing the
            // dialog.
            Process.Start(RalbedorServicesManager.BASEURL + "/rest/plugins/word/windows/get/");
            RalbedorRibbon.versionUpdate.Close();
        }

        private void BtnNo_Click(object sender, RoutedEventArgs e)
        {
            RalbedorRibbon.versionUpdate.Close();
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            ThisAddIn.versionUpdatePrompt = false;
        }

    }
}
