// Stands in for the CAD program's API (Autodesk.AutoCAD.EditorInput): only the members that AcInterfere and the
// example host call. The Editor prompts on the console and reads typed lines: objects are named by their handles,
// keywords by their names or capital letters; there is no cursor, so Rollover is never raised.
namespace Autodesk.AutoCAD.EditorInput
{
    using Autodesk.AutoCAD.ApplicationServices;
    using Autodesk.AutoCAD.DatabaseServices;
    using Autodesk.AutoCAD.Geometry;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;

    public enum PromptStatus
    {
        OK,
        Cancel,
        None,
        Error,
        Keyword
    }

    public delegate void SelectionAddedEventHandler(object sender, SelectionAddedEventArgs e);

    public delegate void SelectionTextInputEventHandler(object sender, SelectionTextInputEventArgs e);

    public delegate void RolloverEventHandler(object sender, RolloverEventArgs e);

    public class Editor
    {
        private readonly Document document;

        internal Editor(Document document)
        {
            this.document = document;
            this.ViewFrames = new ObjectId[0];
            this.ImpliedSelection = new ObjectId[0];
        }

        public event SelectionAddedEventHandler SelectionAdded;

#pragma warning disable CS0067 // there is no cursor to roll over objects
        public event RolloverEventHandler Rollover;
#pragma warning restore CS0067

        public bool UseCommandLineInterface { get; set; }

        public ObjectId CurrentViewportObjectId
        {
            get { return this.document.Database.CurrentViewportId; }
        }

        /// <summary>The objects the view is zoomed to; none: the whole drawing.</summary>
        internal ObjectId[] ViewFrames { get; set; }

        internal ObjectId[] ImpliedSelection { get; private set; }

        /// <summary>
        /// Writes the text to the console as given. AutoCAD's WriteMessage writes to the command
        /// line and also takes format arguments that it fills in like string.Format.
        /// </summary>
        public void WriteMessage(string message)
        {
            Console.Write(message);
        }

        public PromptSelectionResult GetSelection(PromptSelectionOptions options)
        {
            List<ObjectId> selected = new List<ObjectId>();
            string display = string.Join("/", options.Keywords.Select(k => k.DisplayName));
            while (true)
            {
                string defaultKeyword = options.Keywords.Default != null ? " <" + options.Keywords.Default + ">" : string.Empty;
                this.WriteMessage(options.MessageForAdding + (display.Length > 0 ? " [" + display + "]" : string.Empty) + defaultKeyword + ": ");
                string line = this.ReadLine();
                if (line == null)
                {
                    return new PromptSelectionResult(PromptStatus.Cancel, null);
                }
                if (line.Length == 0)
                {
                    return selected.Count > 0 ? new PromptSelectionResult(PromptStatus.OK, new SelectionSet(selected)) : new PromptSelectionResult(PromptStatus.Error, null);
                }

                string keyword = options.Keywords.Match(line);
                if (keyword != null)
                {
                    SelectionTextInputEventArgs args = new SelectionTextInputEventArgs(keyword);
                    options.OnKeywordInput(args);
                    this.AddToSelection(selected, args.Added);
                }
                else
                {
                    this.AddToSelection(selected, this.FindInCurrentSpace(line.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries)));
                }
            }
        }

        public PromptResult GetKeywords(PromptKeywordOptions options)
        {
            while (true)
            {
                this.WriteMessage(options.Message);
                string line = this.ReadLine();
                if (line == null)
                {
                    return new PromptResult(PromptStatus.Cancel, null);
                }

                string keyword = line.Length == 0 ? options.Keywords.Default : options.Keywords.Match(line);
                if (keyword != null || line.Length == 0)
                {
                    return new PromptResult(keyword != null ? PromptStatus.OK : PromptStatus.None, keyword);
                }
                this.WriteMessage("\nInvalid option keyword.");
            }
        }

        /// <summary>Reads a path of handles, "blockref/.../entity", from a current-space object down to the entity.</summary>
        public PromptNestedEntityResult GetNestedEntity(PromptNestedEntityOptions options)
        {
            while (true)
            {
                this.WriteMessage(options.Message);
                string line = this.ReadLine();
                if (line == null || line.Length == 0)
                {
                    return new PromptNestedEntityResult(line == null ? PromptStatus.Cancel : PromptStatus.None, null);
                }

                string keyword = options.Keywords.Match(line);
                if (keyword != null)
                {
                    return new PromptNestedEntityResult(PromptStatus.Keyword, keyword);
                }

                Database db = this.document.Database;
                List<ObjectId> containers = new List<ObjectId>();
                Matrix3d transform = Matrix3d.Identity;
                ObjectId picked = ObjectId.Null;
                foreach (string handle in line.Split('/'))
                {
                    ObjectId id = db.Find(handle);
                    BlockReference container = picked.IsNull ? null : db.GetObject(picked) as BlockReference;
                    ObjectId owner = picked.IsNull ? db.CurrentSpaceId : (container == null ? ObjectId.Null : container.BlockTableRecord);
                    if (owner.IsNull || id.IsNull || id.IsErased || db.GetObject(id).OwnerId != owner)
                    {
                        picked = ObjectId.Null;
                        break;
                    }
                    if (container != null)
                    {
                        containers.Insert(0, picked);
                        transform = transform * container.BlockTransform;
                    }
                    picked = id;
                }

                if (!picked.IsNull)
                {
                    return new PromptNestedEntityResult(picked, transform, containers.ToArray());
                }
                this.WriteMessage("\n*Invalid selection*");
            }
        }

        public void SetImpliedSelection(ObjectId[] selectedObjects)
        {
            this.ImpliedSelection = selectedObjects ?? new ObjectId[0];
        }

        public void SetImpliedSelection(SelectionSet selection)
        {
            this.SetImpliedSelection(selection == null ? null : selection.GetObjectIds());
        }

        /// <summary>
        /// Returns a new default ViewTableRecord on every call. AutoCAD instead returns a record
        /// holding the current viewport's view settings.
        /// </summary>
        public ViewTableRecord GetCurrentView()
        {
            return new ViewTableRecord();
        }

        // The stand-in has model space only.
        public void SwitchToModelSpace()
        {
        }

        /// <summary>Shows the screen as one line: the highlighted objects and those the view frames.</summary>
        public void UpdateScreen()
        {
            IEnumerable<string> highlighted = this.document.Database.Objects.OfType<Entity>().Where(e => e.IsHighlighted).Select(e => e.ObjectId.ToString());
            string frames = this.ViewFrames.Length > 0 ? string.Join(" ", this.ViewFrames) : "all";
            this.WriteMessage("\n[screen] highlighted: " + string.Join(" ", highlighted) + "; view frames: " + frames);
        }

        private string ReadLine()
        {
            string line = this.document.TakeQueuedLine() ?? Console.In.ReadLine();
            if (line != null && Console.IsInputRedirected)
            {
                Console.Write(line);
            }
            return line == null ? null : line.Trim();
        }

        private IEnumerable<ObjectId> FindInCurrentSpace(IEnumerable<string> handles)
        {
            Database db = this.document.Database;
            foreach (string handle in handles)
            {
                ObjectId id = db.Find(handle);
                if (id.IsNull || id.IsErased || db.GetObject(id).OwnerId != db.CurrentSpaceId)
                {
                    this.WriteMessage("\n" + handle + " not found");
                }
                else
                {
                    yield return id;
                }
            }
        }

        private void AddToSelection(List<ObjectId> selected, IEnumerable<ObjectId> ids)
        {
            SelectionSet added = new SelectionSet(ids.Distinct().Where(id => !selected.Contains(id)));
            SelectionAddedEventArgs args = new SelectionAddedEventArgs(added);
            if (added.Count == 0)
            {
                return;
            }
            if (this.SelectionAdded != null)
            {
                this.SelectionAdded(this, args);
            }
            selected.AddRange(added.GetObjectIds().Where((id, i) => !args.Removed.Contains(i)));
            this.WriteMessage(string.Format("\n{0} found, {1} removed, {2} total", added.Count, args.Removed.Count, selected.Count));
        }
    }

    public class Keyword
    {
        internal Keyword(string globalName, string localName, string displayName)
        {
            this.GlobalName = globalName;
            this.LocalName = localName;
            this.DisplayName = displayName;
        }

        public string GlobalName { get; private set; }

        public string LocalName { get; private set; }

        public string DisplayName { get; private set; }
    }

    public class KeywordCollection : IEnumerable<Keyword>
    {
        private readonly List<Keyword> keywords = new List<Keyword>();

        public string Default { get; set; }

        public void Add(string globalName, string localName, string displayName)
        {
            this.keywords.Add(new Keyword(globalName, localName, displayName));
        }

        public void Clear()
        {
            this.keywords.Clear();
            this.Default = null;
        }

        public IEnumerator<Keyword> GetEnumerator()
        {
            return this.keywords.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }

        /// <summary>The global name of the keyword typed by its local name or by its capital letters, in any case.</summary>
        internal string Match(string input)
        {
            Keyword keyword = this.keywords.FirstOrDefault(k =>
                string.Equals(input, k.LocalName, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(input, new string(k.LocalName.Where(char.IsUpper).ToArray()), StringComparison.OrdinalIgnoreCase));
            return keyword == null ? null : keyword.GlobalName;
        }
    }

    public abstract class PromptOptions
    {
        protected PromptOptions(string messageAndKeywords, string globalKeywords)
        {
            this.Keywords = new KeywordCollection();
            this.SetMessageAndKeywords(messageAndKeywords, globalKeywords);
        }

        public string Message { get; set; }

        public KeywordCollection Keywords { get; private set; }

        /// <summary>The message shows the keywords itself; the global names are typed as they are.</summary>
        public void SetMessageAndKeywords(string messageAndKeywords, string globalKeywords)
        {
            // This stub makes each global name also the local and display name, and it does not
            // read the bracketed keyword list in the message. AutoCAD takes the local names from
            // that list, so here a localized name shown in the prompt matches only when it equals
            // the global name.
            this.Message = messageAndKeywords;
            this.Keywords.Clear();
            foreach (string name in globalKeywords.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                this.Keywords.Add(name, name, name);
            }
        }
    }

    public class PromptKeywordOptions : PromptOptions
    {
        public PromptKeywordOptions(string messageAndKeywords, string globalKeywords)
            : base(messageAndKeywords, globalKeywords)
        {
        }
    }

    public class PromptNestedEntityOptions : PromptOptions
    {
        public PromptNestedEntityOptions(string messageAndKeywords, string globalKeywords)
            : base(messageAndKeywords, globalKeywords)
        {
        }

        public bool AllowNone { get; set; }
    }

    public class PromptSelectionOptions
    {
        public PromptSelectionOptions()
        {
            this.Keywords = new KeywordCollection();
        }

        public event SelectionTextInputEventHandler KeywordInput;

        public string MessageForAdding { get; set; }

        public KeywordCollection Keywords { get; private set; }

        internal void OnKeywordInput(SelectionTextInputEventArgs e)
        {
            if (this.KeywordInput != null)
            {
                this.KeywordInput(this, e);
            }
        }
    }

    public class PromptResult
    {
        internal PromptResult(PromptStatus status, string stringResult)
        {
            this.Status = status;
            this.StringResult = stringResult;
        }

        public PromptStatus Status { get; private set; }

        public string StringResult { get; private set; }
    }

    public class PromptNestedEntityResult : PromptResult
    {
        private readonly ObjectId[] containers = new ObjectId[0];

        internal PromptNestedEntityResult(PromptStatus status, string stringResult)
            : base(status, stringResult)
        {
        }

        internal PromptNestedEntityResult(ObjectId picked, Matrix3d transform, ObjectId[] containers)
            : base(PromptStatus.OK, null)
        {
            this.ObjectId = picked;
            this.Transform = transform;
            this.containers = containers;
        }

        public ObjectId ObjectId { get; private set; }

        public Matrix3d Transform { get; private set; }

        /// <summary>The block references holding the entity, innermost first.</summary>
        public ObjectId[] GetContainers()
        {
            return this.containers;
        }
    }

    public class PromptSelectionResult
    {
        internal PromptSelectionResult(PromptStatus status, SelectionSet value)
        {
            this.Status = status;
            this.Value = value;
        }

        public PromptStatus Status { get; private set; }

        public SelectionSet Value { get; private set; }
    }

    public class SelectedObject
    {
        internal SelectedObject(ObjectId id)
        {
            this.ObjectId = id;
        }

        public ObjectId ObjectId { get; private set; }
    }

    public class SelectionSet : IEnumerable
    {
        private readonly List<SelectedObject> objects;

        internal SelectionSet(IEnumerable<ObjectId> ids)
        {
            this.objects = ids.Select(id => new SelectedObject(id)).ToList();
        }

        public int Count
        {
            get { return this.objects.Count; }
        }

        public ObjectId[] GetObjectIds()
        {
            return this.objects.Select(o => o.ObjectId).ToArray();
        }

        public IEnumerator GetEnumerator()
        {
            return this.objects.GetEnumerator();
        }
    }

    public class SelectionAddedEventArgs : EventArgs
    {
        internal SelectionAddedEventArgs(SelectionSet added)
        {
            this.AddedObjects = added;
            this.Removed = new HashSet<int>();
        }

        public SelectionSet AddedObjects { get; private set; }

        internal HashSet<int> Removed { get; private set; }

        /// <summary>Drops the added object at this index from the selection.</summary>
        public void Remove(int index)
        {
            this.Removed.Add(index);
        }
    }

    public class SelectionTextInputEventArgs : EventArgs
    {
        internal SelectionTextInputEventArgs(string input)
        {
            this.Input = input;
            this.Added = new List<ObjectId>();
        }

        public string Input { get; private set; }

        internal List<ObjectId> Added { get; private set; }

        public void AddObjects(ObjectId[] ids)
        {
            this.Added.AddRange(ids);
        }
    }

    public class RolloverEventArgs : EventArgs
    {
        public FullSubentityPath Highlighted { get; set; }

        public FullSubentityPath Picked { get; private set; }
    }
}
