/*
 * Shows an information window with an icon from the add-in's embedded resources. Closing it clears
 * ThisAddIn.versionUpdatePrompt, and its OK button closes whatever window RalbedorHelper.window
 * holds.
 */
namespace FenreNia.UserControls
{
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media.Imaging;
    using IO = System.IO;
    using FenreNia.Helpers;

    /// <summary>
    /// Interaction logic for PromptWindow.xaml
    /// </summary>
    public partial class PromptWindow : Window
    {
        public PromptWindow()
        {
            InitializeComponent();
            
            info.Source = new BitmapImage(new Uri("pack://application:,,,/FenreNia;component/Resources/info.png"));
        }

        private void Window_Closed(object sender, System.EventArgs e)
        {
            // This runs whenever this window closes, whatever closed it, so the flag is reset even
            // when OK is not used.
            ThisAddIn.versionUpdatePrompt = false;
        }

        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            // This closes the window held by RalbedorHelper.window, not necessarily this
            // instance.
            RalbedorHelper.window.Close();
        }


    }
}
