namespace FenreNia.UserControls
{
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;
    using Ralbedor.Common;
    using FenreNia.Helpers;
    using Microsoft.Office.Interop.Word;
    using Ralbedor.DataAccess.Domain;
    using Ralbedor.Services;

    /// <summary>
    /// Interaction logic for MatrixDisplayEditor.xaml
    /// </summary>
    public partial class MatrixDisplayEditor : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// The current content control
        /// </summary>
        Microsoft.Office.Interop.Word.ContentControl _currentContentControl;

        /// <summary>
        /// Gets the current document.
        /// </summary>
        /// <value>
        /// The current document.
        /// </value>
        Microsoft.Office.Interop.Word.Document CurrentDocument
        {
            get
            {
                // This walks three levels of ParentPanel, and each level must be set before the
                // document is read.
                return ParentPanel.ParentPanel.ParentPanel.RalbedorTaskPaneDoc;
            }
        }

        /// <summary>
        /// Gets or sets the current matrix.
        /// </summary>
        /// <value>
        /// The current matrix.
        /// </value>
        public Ralbedor.DataAccess.Domain.Matrix CurrentMatrix { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="MatrixDisplayEditor"/> class.
        /// </summary>
        public MatrixDisplayEditor()
        {
            InitializeComponent();


        }

        /// <summary>
        /// Binds the events.
        /// </summary>
        public void BindEvents()
        {

            chkIncludeName.Checked += IncludeName_Checked;
            chkIncludeName.Unchecked += IncludeName_Unchecked;

            chkIncludeValiValue.Checked += IncludeValiValue_Checked;
            chkIncludeValiValue.Unchecked += IncludeValiValue_Unchecked;

            chkIncludeValiUnit.Checked += IncludeValiUnit_Checked;
            chkIncludeValiUnit.Unchecked += IncludeValiUnit_Unchecked;

            chkIncludeValiName.Checked += IncludeValiName_Checked;
            chkIncludeValiName.Unchecked += IncludeValiName_Unchecked;

            chkIncludeValiFormula.Checked += IncludeValiFormula_Checked;
            chkIncludeValiFormula.Unchecked += IncludeValiFormula_Unchecked;


        }

        /// <summary>
        /// Unbinds the events.
        /// </summary>
        public void UnbindEvents()
        {

            chkIncludeName.Checked -= IncludeName_Checked;
            chkIncludeName.Unchecked -= IncludeName_Unchecked;

            chkIncludeValiValue.Checked -= IncludeValiValue_Checked;
            chkIncludeValiValue.Unchecked -= IncludeValiValue_Unchecked;

            chkIncludeValiUnit.Checked -= IncludeValiUnit_Checked;
            chkIncludeValiUnit.Unchecked -= IncludeValiUnit_Unchecked;

            chkIncludeValiName.Checked -= IncludeValiName_Checked;
            chkIncludeValiName.Unchecked -= IncludeValiName_Unchecked;

            chkIncludeValiFormula.Checked -= IncludeValiFormula_Checked;
            chkIncludeValiFormula.Unchecked -= IncludeValiFormula_Unchecked;

        }

        /// <summary>
        /// Gets or sets the current content control.
        /// </summary>
        /// <value>
        /// The current content control.
        /// </value>
        public Microsoft.Office.Interop.Word.ContentControl CurrentContentControl
        {
            get
            {
                return _currentContentControl;
            }
            set
            {
                _currentContentControl = value;
                if (_currentContentControl == null)
                {
                    // Clearing the content control also clears the matrix, so link and update
                    // logic never see a matrix without its control.
                    this.CurrentMatrix = null;
                }
            }
        }

        /// <summary>
        /// Gets or sets the parent panel.
        /// </summary>
        /// <value>
        /// The parent panel.
        /// </value>
        public RalbedorProjectPanel ParentPanel { get; set; }

        /// <summary>
        /// Handles the Click event of the Done control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void Done_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (ParentPanel.CheckTag(this.CurrentContentControl))
                {
                    var selection = Globals.ThisAddIn.Application.Selection;
                    int offset;
                    // If the cursor is past the control, it moves back to the control's end. If
                    // the control starts after the cursor, it moves to just inside the start.
                    if (selection.End > this.CurrentContentControl.Range.End)
                    {
                        selection.Move(WdUnits.wdCharacter, this.CurrentContentControl.Range.End - selection.End);
                    }
                    else if (this.CurrentContentControl.Range.Start > selection.End)
                    {
                        selection.Move(WdUnits.wdCharacter, this.CurrentContentControl.Range.Start - selection.End + 1);
                    }

                    // This moves the cursor one character past the control's end so typing does
                    // not land inside it. For example, when the end is 40 and the cursor is at 40,
                    // the offset is 0, so the cursor moves 1 to 41.
                    offset = this.CurrentContentControl.Range.End - selection.End;
                    offset = offset > 0 ? offset + 1 : 1;
                    selection.Move(WdUnits.wdCharacter, offset);
                }

            }
            catch (Exception ex)
            {
                LoggingManager.Log.Fatal(ex.Message, ex);
            }
            finally
            {
                // These keystrokes always run, even after a failure, so that focus goes from the
                // task pane back to the document. F10 then Esc toggles the menu focus away.
                System.Windows.Forms.SendKeys.Send("{F10}");
                System.Windows.Forms.SendKeys.Send("{Esc}");
            }

        }

        /// <summary>
        /// Alerts the function.
        /// </summary>
        /// <returns></returns>
        private bool AlertFunction()
        {
            // The unit box is not counted, because unit depends on value and cannot be the only
            // option.
            if (this.chkIncludeName.IsChecked == false && this.chkIncludeValiValue.IsChecked == false &&
                this.chkIncludeValiName.IsChecked == false && this.chkIncludeValiFormula.IsChecked == false)
            {
                RalbedorHelper.ShowPromptMessage("At least one option must be selected");

                return true;
            }
            return false;
        }

        /// <summary>
        /// Gets the matrix link URL.
        /// </summary>
        /// <value>
        /// The matrix link URL.
        /// </value>
        public string MatrixLinkURL
        {
            get
            {
                if (this.CurrentMatrix != null)
                    return "https://" + RalbedorServicesManager.DOMAIN + "/matrix/" + this.CurrentMatrix.id.ToString();
                return string.Empty;
            }
        }


        /// <summary>
        /// Opens the matrix link.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void OpenMatrixLink(object sender, RoutedEventArgs e)
        {
            RalbedorHelper.OpenLink(this.MatrixLinkURL);
        }

        /// <summary>
        /// Includes the name checked.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void IncludeName_Checked(object sender, RoutedEventArgs e)
        {
            UpdateMatrix();
        }


        /// <summary>
        /// Includes the name unchecked.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void IncludeName_Unchecked(object sender, RoutedEventArgs e)
        {
            if (AlertFunction() == true)
            {
                // The handler is detached while the box is re-checked, so restoring the last
                // option does not call UpdateMatrix a second time.
                chkIncludeName.Checked -= IncludeName_Checked;
                this.chkIncludeName.IsChecked = true;
                chkIncludeName.Checked += IncludeName_Checked;
            }

            else
                UpdateMatrix();
        }

        /// <summary>
        /// Includes the vali value checked.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void IncludeValiValue_Checked(object sender, RoutedEventArgs e)
        {
            UpdateMatrix();
        }

        /// <summary>
        /// Includes the vali value unchecked.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void IncludeValiValue_Unchecked(object sender, RoutedEventArgs e)
        {
            if (AlertFunction() == true)
            {
                chkIncludeValiValue.Checked -= IncludeValiValue_Checked;
                this.chkIncludeValiValue.IsChecked = true;
                chkIncludeValiValue.Checked += IncludeValiValue_Checked;
            }
            else
            {
                // Unit depends on value, so unchecking value also clears unit, and its Unchecked
                // handler runs UpdateMatrix once more.
                this.chkIncludeValiUnit.IsChecked = false;
                UpdateMatrix();
            }
        }

        /// <summary>
        /// Includes the vali unit checked.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void IncludeValiUnit_Checked(object sender, RoutedEventArgs e)
        {
            // Checking unit forces value on. If value was off, its Checked handler also calls
            // UpdateMatrix.
            this.chkIncludeValiValue.IsChecked = true;
            UpdateMatrix();
        }

        /// <summary>
        /// Includes the vali unit unchecked.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void IncludeValiUnit_Unchecked(object sender, RoutedEventArgs e)
        {
            UpdateMatrix();
        }

        /// <summary>
        /// Includes the name of the vali.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void IncludeValiName_Checked(object sender, RoutedEventArgs e)
        {
            UpdateMatrix();
        }

        /// <summary>
        /// Includes the name of the vali.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void IncludeValiName_Unchecked(object sender, RoutedEventArgs e)
        {
            if (AlertFunction() == true)
            {
                chkIncludeValiName.Checked -= IncludeValiName_Checked;
                this.chkIncludeValiName.IsChecked = true;
                chkIncludeValiName.Checked += IncludeValiName_Checked;
            }
            else
                UpdateMatrix();
        }

        /// <summary>
        /// Includes the vali formula checked.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void IncludeValiFormula_Checked(object sender, RoutedEventArgs e)
        {
            UpdateMatrix();
        }

        /// <summary>
        /// Includes the vali formula unchecked.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void IncludeValiFormula_Unchecked(object sender, RoutedEventArgs e)
        {
            if (AlertFunction() == true)
            {
                chkIncludeValiFormula.Checked -= IncludeValiFormula_Checked;
                this.chkIncludeValiFormula.IsChecked = true;
                chkIncludeValiFormula.Checked += IncludeValiFormula_Checked;
            }
            else
                UpdateMatrix();
        }



        /// <summary>
        /// Updates the matrix.
        /// </summary>
        private void UpdateMatrix()
        {
            // The tag holds the display options, so it must be rewritten before UpdateMatrix
            // renders from it. CurrentContentControl and CurrentMatrix must both be set.
            this.CurrentContentControl.Tag =
                MatrixManager.GetNewMatrixTag(this.CurrentMatrix.id.ToString(),
                                                                    chkIncludeName.IsChecked.Value,
                                                                    chkIncludeValiValue.IsChecked.Value,
                                                                    chkIncludeValiUnit.IsChecked.Value,
                                                                    chkIncludeValiName.IsChecked.Value,
                                                                    chkIncludeValiFormula.IsChecked.Value);

            MatrixManager.UpdateMatrix(this.CurrentContentControl, this.CurrentMatrix, this.CurrentDocument);
        }

        /// <summary>
        /// Closes the matrix editor.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void CloseMatrixEditor(object sender, RoutedEventArgs e)
        {
            // Closing uses the same cursor and focus handling as Done.
            Done_Click(null, null);
        }



    }
}
