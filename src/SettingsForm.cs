/*
 * Builds the settings dialog from the application's HighlightPairs and writes the choice back only
 * when OK is clicked; Cancel, Escape or closing the window leave the setting as it was.
 */
namespace Autodesk.AutoCAD.Interfere
{
    using System;
    using System.Drawing;
    using System.Windows.Forms;

    /// <summary>
    /// The INTERFERE settings: whether a pair's two objects or its interference object is highlighted
    /// </summary>
    internal class SettingsForm : Form
    {
        internal SettingsForm(InterfereApplication application)
        {
            RadioButton pairRadioButton = new RadioButton();
            pairRadioButton.Name = "pairRadioButton";
            pairRadioButton.Text = LocalResources.GetString("IDS_INTERFERE_SETTINGS_PAIR");
            pairRadioButton.AutoSize = true;
            pairRadioButton.Checked = application.HighlightPairs;
            RadioButton interferenceRadioButton = new RadioButton();
            interferenceRadioButton.Name = "interferenceRadioButton";
            interferenceRadioButton.Text = LocalResources.GetString("IDS_INTERFERE_SETTINGS_INTERFERENCE");
            interferenceRadioButton.AutoSize = true;
            // The two buttons share the group box, so checking one clears the other and exactly
            // one stays checked.
            interferenceRadioButton.Checked = !application.HighlightPairs;

            // A GroupBox does not lay out its children, so the buttons get fixed positions inside
            // a box sized to hold them.
            pairRadioButton.Location = new Point(10, 20);
            interferenceRadioButton.Location = new Point(10, 45);
            GroupBox highlight = new GroupBox();
            highlight.Text = LocalResources.GetString("IDS_INTERFERE_SETTINGS_HIGHLIGHT");
            highlight.Size = new Size(220, 75);
            highlight.Controls.AddRange(new Control[] { pairRadioButton, interferenceRadioButton });

            Button okButton = InterfereForm.NewButton("okButton", "IDS_INTERFERE_SETTINGS_OK");
            okButton.DialogResult = DialogResult.OK;
            // The handler reads only the pair button, so choosing the interference button stores
            // false.
            okButton.Click += (sender, e) => application.HighlightPairs = pairRadioButton.Checked;
            Button cancelButton = InterfereForm.NewButton("cancelButton", "IDS_INTERFERE_SETTINGS_CANCEL");
            cancelButton.DialogResult = DialogResult.Cancel;
            // Enter clicks OK and Escape clicks Cancel.
            this.AcceptButton = okButton;
            this.CancelButton = cancelButton;

            InterfereForm.LayOut(this, "IDS_INTERFERE_SETTINGS_TITLE", highlight, InterfereForm.Row(okButton, cancelButton));
        }
    }
}
