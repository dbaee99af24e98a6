/*
 * Dialog that lets the user choose how valis are formatted (quotes, bracket or plain) and which
 * separator they use, then saves the choice. The Save button is enabled only if the task pane is
 * visible when the dialog is created. On OK, the preferences are saved through AuthRepository and
 * then pushed to ValiManager, and, if requested, every vali in the active document is refreshed
 * before the window closes.
 */
using System;
using System.Windows;
using Ralbedor.Common;
using Ralbedor.DataAccess;
using Ralbedor.DataAccess.Domain;
using FenreNia.Helpers;

namespace FenreNia.UserControls
{
    public partial class ValiTemplate : System.Windows.Controls.UserControl
    {
        private AuthRepository authRepository = new AuthRepository();

        public ValiTemplate()
        {
            InitializeComponent();
            init();
        }
        /// <summary>
        /// Runs only once, from the constructor, so the task pane check reflects the state at the
        /// moment the dialog opens.
        /// </summary>
        private void init()
        {
            if (!Globals.ThisAddIn.IsTaskPaneVisible())
            {
                txWarning.Text = "Please login and open taskpane before making changes !";
                btnInputSave.IsEnabled = false;
            }
            else
            {
                txWarning.Text = "";
                btnInputSave.IsEnabled = true;
            }
        }
        /// <summary>
        /// The window closes only if saving, updating and the optional refresh all succeed. An
        /// exception is logged and the dialog stays open.
        /// </summary>
        private void btnInputTemplateDialogOk_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ValiPreferences valiPreferences = new ValiPreferences();
                valiPreferences.format = getFormat();
                valiPreferences.separator = getSeparatorCharacter(separaterCharacter.Text);
                authRepository.SaveValiPreferences(valiPreferences);
                ValiManager.UpdateValiPreferences(valiPreferences);
                if (this.chkApplyAll.IsChecked.Value)
                    ValiManager.RefreshAllValiComponent(Globals.ThisAddIn.Application.ActiveDocument, true);
                Window.GetWindow(this).Close();
            }
            catch (Exception ex)
            {
                LoggingManager.Log.Error(ex.Message, ex);
            }
        }

        /// <summary>
        /// A colon is stored as the code "cl", empty input as an empty string, and any other text
        /// exactly as typed.
        /// </summary>
        private string getSeparatorCharacter(string character)
        {
            if (character.Length > 0)
            {
                if (character == ":")
                    return "cl";
                else
                    return separaterCharacter.Text;
            }
            else
            {
                return "";
            }
        }

        /// <summary>
        /// If more than one option is checked, Quotes wins over Bracket. A radio button that is
        /// null or not yet loaded counts as unchecked, which gives Plain.
        /// </summary>
        private string getFormat()
        {
            if (rbQuotes != null && rbQuotes.IsLoaded && rbQuotes.IsChecked == true)
            {
                return "Quotes";
            }
            else if (rbBracket != null && rbBracket.IsLoaded && rbBracket.IsChecked == true)
            {
                return "Bracket";
            }
            else
            {
                return "Plain";
            }
        }
    }
}
