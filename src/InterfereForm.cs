/*
 * Shows INTERFERE's results in a dialog and steps through the interfering pairs by their position
 * in the application's InterferenceSets, highlighting one pair at a time through
 * IdentifyInterference and UnHighlightCurrentSet. UpdateControls has to run once the application
 * holds its results: it fills the labels and identifies pair 0. The zoom and delete check boxes
 * write straight back into the application as they change, and closing the form un-highlights the
 * pair that is current. LayOut, Row and NewButton are shared with the settings dialog.
 */
namespace Autodesk.AutoCAD.Interfere
{
    using System;
    using System.Windows.Forms;

    /// <summary>
    /// The results of INTERFERE: the counts, and Previous/Next through the interfering pairs
    /// </summary>
    internal class InterfereForm : Form
    {
        private readonly InterfereApplication application;
        private readonly Label comparedLabel = new Label();
        private readonly Label firstSetLabel = new Label();
        private readonly Label secondSetLabel = new Label();
        private readonly Label pairsLabel = new Label();
        private readonly CheckBox zoomCheckBox = new CheckBox();
        private readonly CheckBox deleteCheckBox = new CheckBox();
        /// <summary>
        /// Position in InterferenceSets of the pair now highlighted. MoveToPair and OnFormClosed
        /// un-highlight by this index, so it must name the pair that was last identified.
        /// </summary>
        private int currentIndex;

        internal InterfereForm(InterfereApplication application)
        {
            this.application = application;
            Button previousButton = NewButton("previousButton", "IDS_INTERFERE_FORM_PREVIOUS");
            previousButton.Click += (sender, e) => this.MoveToPair(-1);
            Button nextButton = NewButton("nextButton", "IDS_INTERFERE_FORM_NEXT");
            nextButton.Click += (sender, e) => this.MoveToPair(1);
            Button closeButton = NewButton("closeButton", "IDS_INTERFERE_FORM_CLOSE");
            closeButton.DialogResult = DialogResult.OK;
            // Escape clicks the close button, so the dialog returns OK whether it is closed by
            // Escape or by the button.
            this.CancelButton = closeButton;

            this.zoomCheckBox.Name = "zoomCheckBox";
            this.zoomCheckBox.Text = LocalResources.GetString("IDS_INTERFERE_FORM_ZOOM");
            this.zoomCheckBox.AutoSize = true;
            this.zoomCheckBox.Checked = application.GuiZoom;
            // The setting changes as soon as the box is ticked, not when the form closes.
            this.zoomCheckBox.CheckedChanged += (sender, e) => this.application.GuiZoom = this.zoomCheckBox.Checked;
            this.deleteCheckBox.Name = "deleteCheckBox";
            this.deleteCheckBox.Text = LocalResources.GetString("IDS_INTERFERE_FORM_DELETE");
            this.deleteCheckBox.AutoSize = true;
            this.deleteCheckBox.Checked = application.EraseInterferenceObjects;
            this.deleteCheckBox.CheckedChanged += (sender, e) => this.application.EraseInterferenceObjects = this.deleteCheckBox.Checked;

            foreach (Label label in new Label[] { this.comparedLabel, this.firstSetLabel, this.secondSetLabel, this.pairsLabel })
            {
                label.AutoSize = true;
            }
            // Controls appear top to bottom in this order, with Previous and Next side by side in
            // one row.
            LayOut(this, "IDS_INTERFERE_FORM_TITLE", this.comparedLabel, this.firstSetLabel, this.secondSetLabel, this.pairsLabel, Row(previousButton, nextButton), this.zoomCheckBox, this.deleteCheckBox, closeButton);
        }

        /// <summary>
        /// Makes the form a fixed dialog that shows the controls in one column
        /// </summary>
        internal static void LayOut(Form form, string titleId, params Control[] controls)
        {
            form.Text = LocalResources.GetString(titleId);
            form.FormBorderStyle = FormBorderStyle.FixedDialog;
            form.MaximizeBox = false;
            form.MinimizeBox = false;
            // With GrowAndShrink the form fits itself to the panel, so no fixed size is set.
            form.AutoSize = true;
            form.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            form.StartPosition = FormStartPosition.CenterScreen;
            FlowLayoutPanel panel = new FlowLayoutPanel();
            panel.FlowDirection = FlowDirection.TopDown;
            // Without wrapping, the panel stays one column however tall it grows.
            panel.WrapContents = false;
            panel.AutoSize = true;
            panel.Padding = new Padding(10);
            panel.Controls.AddRange(controls);
            form.Controls.Add(panel);
        }

        internal static FlowLayoutPanel Row(params Control[] controls)
        {
            FlowLayoutPanel row = new FlowLayoutPanel();
            row.AutoSize = true;
            row.Controls.AddRange(controls);
            return row;
        }

        internal static Button NewButton(string name, string textId)
        {
            Button button = new Button();
            button.Name = name;
            button.Text = LocalResources.GetString(textId);
            return button;
        }

        internal void UpdateControls(int objectCount1, int objectCount2)
        {
            this.comparedLabel.Text = Util.ObjectsComparedString(objectCount1, objectCount2);
            this.firstSetLabel.Text = string.Format(LocalResources.GetString("IDS_INTERFERE_FORM_FIRST_SET"), this.application.CountInterferingIdsInSet(this.application.FirstSelectionSet));
            this.secondSetLabel.Text = string.Format(LocalResources.GetString("IDS_INTERFERE_FORM_SECOND_SET"), this.application.CountInterferingIdsInSet(this.application.SecondSelectionSet));
            this.pairsLabel.Text = string.Format(LocalResources.GetString("IDS_INTERFERE_FORM_PAIRS"), this.application.InterferenceSets.Count);
            // New results restart at the first pair, which is identified with the current
            // highlight and zoom settings.
            this.currentIndex = 0;
            this.application.IdentifyInterference(this.currentIndex, this.application.HighlightPairs, this.application.GuiZoom);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            this.application.UnHighlightCurrentSet(this.currentIndex);
            base.OnFormClosed(e);
        }

        /// <summary>
        /// Un-highlights the current pair and identifies the next (1) or previous (-1) one, wrapping round
        /// </summary>
        private void MoveToPair(int step)
        {
            int count = this.application.InterferenceSets.Count;
            this.application.UnHighlightCurrentSet(this.currentIndex);
            // Adding count keeps the sum non-negative before the modulo. With 3 pairs, -1 from 0
            // gives (0 - 1 + 3) % 3 = 2, and +1 from 2 gives 0. Count must be above zero, because
            // a zero count makes the modulo throw DivideByZeroException.
            this.currentIndex = (this.currentIndex + step + count) % count;
            this.application.IdentifyInterference(this.currentIndex, this.application.HighlightPairs, this.application.GuiZoom);
        }
    }
}
