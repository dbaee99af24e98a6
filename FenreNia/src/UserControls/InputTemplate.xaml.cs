namespace FenreNia.UserControls
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Documents;
    using System.Windows.Media;
    using Microsoft.Office.Interop.Word;
    using FenreNia.Helpers;
    using Ralbedor.DataAccess;
    using Ralbedor.DataAccess.Domain;
    using Ralbedor.Services;

    /// <summary>
    /// Interaction logic for InputTemplate.xaml
    /// </summary>
    public partial class InputTemplate : UserControl
    {
        /// <summary>
        /// The default template name
        /// </summary>
        public const string DEFAULT_TEMPLATE_NAME = "New Template";
        /// <summary>
        /// The default template text
        /// </summary>
        public const string DEFAULT_TEMPLATE_TEXT = "| ---------------------------------------------------------------------- | --------- |\r\n| {{identifier}} \\ {{verification_methods}}                             | {{text}}  |\r\n| ---------------------------------------------------------------------- | --------- |\r\n";
        /// <summary>
        /// The authentication repository
        /// </summary>
        private AuthRepository authRepository = new AuthRepository();
        /// <summary>
        /// The template preferences list
        /// </summary>
        List<TemplatePreferences> templatePreferencesList = new List<TemplatePreferences>();
        /// <summary>
        /// The file path
        /// </summary>
        private string filePath;
        /// <summary>
        /// Initializes a new instance of the <see cref="InputTemplate"/> class.
        /// </summary>
        public InputTemplate()
        {
            InitializeComponent();


            // The name and text boxes start filled with the defaults, so a first save without
            // edits stores a valid template named "New Template".
            txtTemplateName.Text = DEFAULT_TEMPLATE_NAME;
            txtTemplate.Text = DEFAULT_TEMPLATE_TEXT;
            LoadComboBox();
        }
        /// <summary>
        /// Gets the input text.
        /// </summary>
        /// <value>
        /// The input text.
        /// </value>
        public string InputText
        {
            get { return txtTemplate.Text; }
        }
        
        /// <summary>
        /// Gets the name of the template text.
        /// </summary>
        /// <value>
        /// The name of the template text.
        /// </value>
        public string TemplateNameText
        {
            get
            {
                return (txtTemplateName.Text);
            }
        }

        /// <summary>
        /// Handles the Click event of the btnInputTemplateDialogOk control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void btnInputTemplateDialogOk_Click(object sender, RoutedEventArgs e)
        {
            // Only null or empty input is rejected; a name or text of spaces alone still passes.
            if (string.IsNullOrEmpty(TemplateNameText)) { MessageBox.Show("Please enter the name."); return; }
            if (string.IsNullOrEmpty(InputText)) { MessageBox.Show("Please enter the Template text"); return; }
            bool status = SaveTemplatePreferences(TemplateNameText, InputText);
            if (status)
            {
                MessageBox.Show("Successfully added.", "Word", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                LoadComboBox();
            }
        }
        /// <summary>
        /// Clears the template box.
        /// </summary>
        private void ClearTemplateBox()
        {
            txtTemplate.Text = string.Empty;
            txtTemplateName.Text = string.Empty;
        }
        /// <summary>
        /// Handles the DropDownClosed event of the ComboBox control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="EventArgs"/> instance containing the event data.</param>
        private void ComboBox_DropDownClosed(object sender, EventArgs e)
        {
            SetDataOnComboSelection();
        }
        /// <summary>
        /// Handles the SelectionChanged event of the ComboBox control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="EventArgs"/> instance containing the event data.</param>
        private void ComboBox_SelectionChanged(object sender, EventArgs e)
        {
            SetDataOnComboSelection();
        }
        /// <summary>
        /// Gets the template preferences.
        /// </summary>
        /// <returns></returns>
        private List<TemplatePreferences> GetTemplatePreferences()
        {
            return authRepository.GetTemplatePreferences();
        }
        /// <summary>
        /// Loads the combo box.
        /// </summary>
        private void LoadComboBox()
        {
            // The list is rebuilt from the repository on every load, so any unsaved in-memory
            // edits are dropped here.
            templatePreferencesList.Clear();
            if (templatePreferencesList.Count < 1)
            {
                List<TemplatePreferences> templateList = GetTemplatePreferences();
                // Index 0 is always the "Create New" placeholder with TemplateID 0;
                // SetDataOnComboSelection treats index 0 as add mode and any higher index as an
                // existing template.
                templatePreferencesList.Add(new TemplatePreferences { TemplateID = 0, TemplateName = "Create New", TemplateText = "" });
                if (templateList != null && templateList.Count > 0)
                {
                    templatePreferencesList.AddRange(templateList);
                }
            }

            // ItemsSource is cleared first because the same list instance is reassigned, and
            // without the reset the combo box would not pick up the changed contents.
            cmbTemplate.ItemsSource = null;
            cmbTemplate.ItemsSource = templatePreferencesList;
            cmbTemplate.DisplayMemberPath = "TemplateName";
            // Setting index 0 raises SelectionChanged, which resets the form to add mode.
            cmbTemplate.SelectedIndex = 0;
        }
        /// <summary>
        /// Saves the template preferences.
        /// </summary>
        /// <param name="templateName">Name of the template.</param>
        /// <param name="templateText">The template text.</param>
        /// <returns></returns>
        private bool SaveTemplatePreferences(string templateName, string templateText)
        {
            bool bStatus = false;

            // The count includes the "Create New" placeholder, so with two saved templates the
            // count is 3 and the new ID becomes 4.
            int currentCount = templatePreferencesList.Count;
            // The button caption is the mode flag: "_Update" is set only when an existing template
            // is selected, so the caption text must stay in step with SetDataOnComboSelection.
            if (btnInputTemplateDialogOk.Content.ToString() == "_Update")
            {
                int index = cmbTemplate.SelectedIndex;
                if (templatePreferencesList[index].isUploaded && !string.IsNullOrEmpty(filePath)) templateText = filePath;
                // The combo box and the list share indexes, so the selected index addresses the
                // same item; only the text changes, and the name stays fixed in update mode.
                templatePreferencesList[index].TemplateText = templateText;
            }
            else // new entry add
            {
                // Name matching is exact and case-sensitive, so "Spec" and "spec" count as
                // different templates.
                TemplatePreferences item = templatePreferencesList.Find(x => x.TemplateName == templateName);
                if ((item != null) && (!string.IsNullOrEmpty(item.TemplateName)))
                {
                    MessageBox.Show("Template Name already exists.\n Please, provide a unique name!"); return bStatus;
                }
                bool isUploaded = rbUpload.IsChecked.Value;
                if (isUploaded)
                {
                    // For an uploaded template the stored text is the chosen file path, not
                    // template content.
                    templateText = filePath;
                }
                TemplatePreferences p = new TemplatePreferences { TemplateID = currentCount + 1, TemplateName = templateName, TemplateText = templateText, isUploaded = isUploaded };
                templatePreferencesList.Add(p);
            }

            // The whole list, placeholder included, is passed to the repository before the
            // placeholder is removed below.
            authRepository.SaveTemplatePreferences(templatePreferencesList);

            List<TemplatePreferences> list = templatePreferencesList;
            if (list.Count > 0)
            {
                // The placeholder is taken out of the shared list itself, so after this point list
                // indexes no longer match combo box indexes until LoadComboBox runs again.
                int createdItemIndex = list.FindIndex(x => x.TemplateID == 0);
                if (createdItemIndex >= 0) list.RemoveAt(createdItemIndex);

                // The cached list is replaced rather than added twice, since the cache is keyed by
                // type.
                if (RalbedorCacheStore.Exists<List<TemplatePreferences>>())
                {
                    RalbedorCacheStore.Remove<List<TemplatePreferences>>();
                }
                RalbedorCacheStore.Add<List<TemplatePreferences>>(list);

                if (btnInputTemplateDialogOk.Content.ToString() == "_Update")
                {
                    // SelectedItem is read after the placeholder removal; it still refers to the
                    // edited object, so its ID is unchanged.
                    int templateId = ((TemplatePreferences)cmbTemplate.SelectedItem).TemplateID;
                    RequirementManager.RefreshAllRequirementContent(Globals.ThisAddIn.Application.ActiveDocument, templateId);
                }

            }
            // Reaching this point returns true whenever no duplicate name was found; failures from
            // the repository are not turned into a false result here.
            bStatus = true;
            return bStatus;
        }
        /// <summary>
        /// Sets the data on combo selection.
        /// </summary>
        private void SetDataOnComboSelection()
        {
            txtTemplateName.Focusable = true;
            int selectedIndex = cmbTemplate.SelectedIndex;
            // An index below 1 covers both the placeholder at 0 and -1 when nothing is selected.
            if (selectedIndex < 1)
            {
                btnInputTemplateDialogOk.Content = "_Add";
                txtTemplateName.Text = DEFAULT_TEMPLATE_NAME;
                txtTemplate.Text = DEFAULT_TEMPLATE_TEXT;
                templateRadioLbl.Visibility = Visibility.Visible;
                msg.Content = "";
                filePath = "";

                // If Upload is still chosen, the file path was just cleared above, so the button
                // stays disabled until a new file is picked.
                if (rbUpload.IsChecked == true)
                {
                    rbUploadChecked(null, null);
                    btnInputTemplateDialogOk.IsEnabled = false;
                }
                else rbDesignChecked(null, null);
            }
            else
            {
                btnInputTemplateDialogOk.Content = "_Update";
                btnInputTemplateDialogOk.IsEnabled = true;
                TemplatePreferences item = templatePreferencesList[selectedIndex];
                txtTemplateName.Text = item.TemplateName;
                txtTemplate.Text = item.TemplateText;
                // The name cannot be changed for an existing template, because updates match by
                // position and the ID is kept.
                txtTemplateName.Focusable = false;
                templateRadioLbl.Visibility = Visibility.Hidden;
                filePath = "";
                if (item.isUploaded)
                {
                    rbUploadChecked(null, null);
                    msg.Foreground = new SolidColorBrush(System.Windows.Media.Colors.White);
                    msg.Content = "File: " + item.TemplateText;
                }
                else
                    rbDesignChecked(null, null);
                return;
            }
        }
        /// <summary>
        /// Handles the ContentRendered event of the Window control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="EventArgs"/> instance containing the event data.</param>
        private void Window_ContentRendered(object sender, EventArgs e)
        {
            txtTemplate.SelectAll();
            txtTemplate.Focus();
        }
        /// <summary>
        /// Handles the Checked event of the rbDesign control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void rbDesignChecked(object sender, RoutedEventArgs e)
        {
            // Checked fires during InitializeComponent because of IsChecked="True", before the
            // later-named controls exist, so the null checks guard that first call.
            if (lblTemplateTexr != null && txtTemplate != null && BrowseButton != null)
            {
                rbDesign.IsChecked = true;
                lblTemplateTexr.Content = "Template Text:";
                txtTemplate.Visibility = Visibility.Visible; ;
                BrowseButton.Visibility = Visibility.Hidden;
                btnInputTemplateDialogOk.IsEnabled = true;
            }
        }
        /// <summary>
        /// Handles the Checked event of the rbUpload control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void rbUploadChecked(object sender, RoutedEventArgs e)
        {
            lblTemplateTexr.Content = "";
            txtTemplate.Visibility = Visibility.Hidden;
            BrowseButton.Visibility = Visibility.Visible;
            // This reads filePath.Length, so filePath must not be null here;
            // SetDataOnComboSelection sets it to "" before calling this method.
            if (filePath.Length == 0) btnInputTemplateDialogOk.IsEnabled = false;
        }
        /// <summary>
        /// Handles the Click event of the BrowseButton control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void BrowseButton_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();

            Nullable<bool> result = dlg.ShowDialog();
            if (result == true)
            {
                string fname = dlg.FileName;
                System.IO.FileInfo fi = new System.IO.FileInfo(fname);
                string extension = fi.Extension;
                // The extension check is case-sensitive, so ".DOCX" is rejected.
                if (extension == ".doc" || extension == ".docx")
                {
                    filePath = fname;
                    msg.Foreground = new SolidColorBrush(System.Windows.Media.Colors.White);
                    msg.Content = "File: " + filePath;
                    btnInputTemplateDialogOk.IsEnabled = true;
                }
                else
                {
                    filePath = "";
                    msg.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Yellow);
                    msg.Content = "Only DOC or DOCX file can be uploaded";
                }

            }
        }
    }
}
