// Stands in for the CAD program's API (Autodesk.AutoCAD.ApplicationServices): only the members that AcInterfere
// and the example host call, doing their work plainly. It is not the CAD program.
namespace Autodesk.AutoCAD.ApplicationServices
{
    using Autodesk.AutoCAD.DatabaseServices;
    using Autodesk.AutoCAD.EditorInput;
    using System;
    using System.Collections.Generic;
    using System.Windows.Forms;

    public static class Application
    {
        private static readonly Dictionary<string, object> systemVariables = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
        {
            { "GRIPS", (short)1 },
            { "GTAUTO", (short)1 }
        };

        static Application()
        {
            DocumentManager = new DocumentCollection();
            UserConfigurationManager = new UserConfigurationManager();
        }

        public static DocumentCollection DocumentManager { get; private set; }

        public static UserConfigurationManager UserConfigurationManager { get; private set; }

        /// <summary>The host's main window; null where the host has none.</summary>
        public static IWin32Window MainWindow { get; set; }

        /// <summary>
        /// The persistSizeAndPosition argument is ignored here, whereas AutoCAD stores and restores
        /// the dialog's size and position.
        /// </summary>
        public static DialogResult ShowModalDialog(IWin32Window owner, Form formToShow, bool persistSizeAndPosition)
        {
            return formToShow.ShowDialog(owner);
        }

        /// <summary>
        /// Only GRIPS and GTAUTO are known here, and any other name throws KeyNotFoundException.
        /// SetSystemVariable stores any name unchecked, where AutoCAD rejects unknown variables.
        /// </summary>
        public static object GetSystemVariable(string name)
        {
            return systemVariables[name];
        }

        public static void SetSystemVariable(string name, object value)
        {
            systemVariables[name] = value;
        }
    }

    public class DocumentCollection
    {
        private Document active;

        public Document MdiActiveDocument
        {
            get
            {
                return this.active;
            }
            set
            {
                this.active = value;
                HostApplicationServices.WorkingDatabase = value.Database;
            }
        }
    }

    public class Document
    {
        private readonly Queue<string> queued = new Queue<string>();

        public Document(Database database)
        {
            this.Database = database;
            this.Editor = new Editor(this);
        }

        public Database Database { get; private set; }

        public Editor Editor { get; private set; }

        /// <summary>Queues each line of the text that ends with a newline as typed input: the next prompts read it before the console.</summary>
        public void SendStringToExecute(string command, bool activate, bool wrapUpInactiveDoc, bool echoCommand)
        {
            // The three flags are ignored and nothing runs at once, unlike AutoCAD, which feeds
            // the string to the command line.
            string[] lines = command.Split('\n');
            for (int i = 0; i < lines.Length - 1; i++)
            {
                this.queued.Enqueue(lines[i]);
            }
        }

        internal string TakeQueuedLine()
        {
            return this.queued.Count > 0 ? this.queued.Dequeue() : null;
        }
    }

    public interface IConfigurationSection : IDisposable
    {
        object ReadProperty(string name, object defaultValue);

        void WriteProperty(string name, object value);
    }

    /// <summary>The user's settings, one section per dialog owner's type, kept for the session.</summary>
    public class UserConfigurationManager
    {
        private readonly Dictionary<string, Dictionary<string, object>> sections = new Dictionary<string, Dictionary<string, object>>();

        internal UserConfigurationManager()
        {
        }

        public IConfigurationSection OpenDialogSection(object dialog)
        {
            string name = dialog.GetType().FullName;
            if (!this.sections.ContainsKey(name))
            {
                this.sections[name] = new Dictionary<string, object>();
            }
            return new Section(this.sections[name]);
        }

        private class Section : IConfigurationSection
        {
            private readonly Dictionary<string, object> values;

            internal Section(Dictionary<string, object> values)
            {
                this.values = values;
            }

            public object ReadProperty(string name, object defaultValue)
            {
                object value;
                return this.values.TryGetValue(name, out value) ? value : defaultValue;
            }

            public void WriteProperty(string name, object value)
            {
                this.values[name] = value;
            }

            public void Dispose()
            {
            }
        }
    }
}
