/*
 * Drives the dialog version of the interference command. Typed answers go through the console as
 * in the command tests, while a timer performs one scripted step per tick on the most recently
 * opened dialog, such as clicking a control or recording its check state. Steps are plain
 * delegates run in the order given, and any dialog still open once they run out is closed, so the
 * command is not left waiting on a dialog the script does not cover.
 */
namespace Autodesk.AutoCAD.Interfere.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows.Forms;
    using Xunit;

    public class DialogTests
    {
        /// <summary>
        /// Runs INTERFERE with the typed input, doing one step on the open dialog at each tick of a timer
        /// </summary>
        private static string RunWithDialogs(string input, params Action<Form>[] steps)
        {
            Queue<Action<Form>> queue = new Queue<Action<Form>>(steps);
            using (Timer timer = new Timer())
            {
                // A Windows Forms timer raises Tick through this thread's message loop, so while
                // the command runs here, steps fire only when a modal dialog is pumping messages.
                timer.Interval = 100;
                timer.Tick += (sender, e) =>
                {
                    // The most recently opened form is acted on, so a settings dialog shown over
                    // the prompt gets the step; a tick with no open form does nothing and keeps
                    // the step queued.
                    Form form = System.Windows.Forms.Application.OpenForms.Cast<Form>().LastOrDefault();
                    if (form != null)
                    {
                        (queue.Count > 0 ? queue.Dequeue() : f => f.Close())(form);
                    }
                };
                timer.Start();
                return CommandTests.Run(Commands.DoIt, CommandTests.Drawing, input);
            }
        }

        private static Control Find(Form form, string name)
        {
            // Searches all nested controls by name; Single throws when the name is missing or
            // repeated, which fails the test at that step.
            return form.Controls.Find(name, true).Single();
        }

        private static void Click(Form form, string name)
        {
            CheckBox checkBox = Find(form, name) as CheckBox;
            if (checkBox != null)
            {
                // A check box is toggled directly, so clicking it twice restores its state.
                checkBox.Checked = !checkBox.Checked;
            }
            else
            {
                // Other controls are clicked through a PerformClick method found by reflection, so
                // buttons and radio buttons both work without a shared base method. For a control
                // without one, GetMethod returns null and the call throws.
                Find(form, name).GetType().GetMethod("PerformClick").Invoke(Find(form, name), null);
            }
        }

        private static bool IsChecked(Form form, string name)
        {
            Control control = Find(form, name);
            // Any control that is not a check box is cast to a radio button, and the cast fails
            // for anything else.
            return control is CheckBox ? ((CheckBox)control).Checked : ((RadioButton)control).Checked;
        }

        private static IEnumerable<string> Texts(Control control)
        {
            // Texts come depth first, each child before its own children, and the form's own title
            // is left out.
            return control.Controls.Cast<Control>().SelectMany(c => new[] { c.Text }.Concat(Texts(c)));
        }

        [Fact]
        public void ResultsDialogBrowsesThePairsAndKeepsTheOverlapsWhenAsked()
        {
            string texts = null;
            // The steps record the results dialog's texts, move to the next pair, go back twice
            // (wrapping from the first pair to the last), toggle the delete box so the overlaps
            // stay, then close.
            string output = RunWithDialogs("6 7\n\n8\n\n",
                form => texts = string.Join("\n", Texts(form)),
                form => Click(form, "nextButton"),
                form => Click(form, "previousButton"),
                form => Click(form, "previousButton"),
                form => Click(form, "deleteCheckBox"),
                form => Click(form, "closeButton"));

            Assert.Contains("Objects compared: 2 in the first set with 1 in the second set\nInterfering objects in the first set: 2\nInterfering objects in the second set: 1\nInterfering pairs found: 2", texts);
            Assert.Contains("[screen] highlighted: 7 8; view frames: 7 8\n[screen] highlighted: 6 8; view frames: 6 8\n" +
                "[screen] highlighted: 7 8; view frames: 7 8\n[screen] highlighted: 6 8; view frames: 6 8\n[screen] highlighted: ; ", output);
            Assert.Contains("[B] box 4 1 0 5 2 1\n[C] box 1 1 0 2 2 1", output);
        }

        [Fact]
        public void SettingsChooseWhatIsHighlightedAndComeBackWithTheZoomChoice()
        {
            // s opens the settings dialog first. Choosing the interference radio button highlights
            // the overlap object B instead of the pair, and with zoom ticked, the pair 7 8 is
            // framed. The overlaps are not kept because the delete box is left as it is.
            string first = RunWithDialogs("s\n6 7\n\n8\n\n",
                form => Click(form, "interferenceRadioButton"),
                form => Click(form, "okButton"),
                form => Click(form, "zoomCheckBox"),
                form => Click(form, "closeButton"));
            Assert.Contains("[screen] highlighted: B; view frames: 7 8\n", first);
            Assert.DoesNotContain("[B]", first);

            List<bool> seen = new List<bool>();
            // Opening settings twice shows that the interference choice carried over from the
            // first run and survived Cancel, while the results dialog's zoom box starts unchecked.
            // Pair highlighting chosen with OK brings back 7 8 as the highlighted pair.
            string second = RunWithDialogs("s\ns\n6 7\n\n8\n\n",
                form => seen.Add(IsChecked(form, "interferenceRadioButton")),
                form => Click(form, "pairRadioButton"),
                form => Click(form, "cancelButton"),
                form => seen.Add(IsChecked(form, "interferenceRadioButton")),
                form => Click(form, "pairRadioButton"),
                form => Click(form, "okButton"),
                form => seen.Add(IsChecked(form, "zoomCheckBox")),
                form => Click(form, "zoomCheckBox"),
                form => Click(form, "closeButton"));
            Assert.Equal(new[] { true, true, false }, seen);
            Assert.Contains("[screen] highlighted: 7 8; view frames: 7 8 6 8\n", second);
        }
    }
}
