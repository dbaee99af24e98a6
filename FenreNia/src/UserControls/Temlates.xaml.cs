/*
 * A window that, on construction, reads the Vali preferences and mirrors them into its ValiPanel:
 * the separator text plus one radio button chosen by the format name.
 */
using System.Windows;
using System.Windows.Controls;
using FenreNia.Helpers;

namespace FenreNia.UserControls
{
    public partial class Temlates : Window
    {
        public Temlates()
        {
            this.InitializeComponent();
            updateValiUI();
        }

        private void updateValiUI()
        {
            Ralbedor.DataAccess.Domain.ValiPreferences valiPreferences = ValiManager.getValiPreferences();
            this.ValiPanel.separaterCharacter.Text = valiPreferences.separator;
            // Only "Plain", "Quotes" and "Bracket" check a button; any other format leaves the
            // radio buttons as the XAML set them.
            if (valiPreferences.format == "Plain")
            {
                this.ValiPanel.rbPlain.IsChecked = true;
            }
            else if(valiPreferences.format == "Quotes")
            {
                this.ValiPanel.rbQuotes.IsChecked = true;
            }
            else if(valiPreferences.format == "Bracket")
            {
                this.ValiPanel.rbBracket.IsChecked = true;
            }
        }
    }
}
