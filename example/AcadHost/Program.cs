// The example host: it does the CAD program's part and no more. It opens a plain text drawing, loads
// AcInterfere.dll like NETLOAD, calls its IExtensionApplication, and runs typed command names through the
// [CommandMethod] commands; their prompts read the lines that follow. At end of input it calls Terminate.
namespace AcadHost
{
    using Autodesk.AutoCAD.ApplicationServices;
    using Autodesk.AutoCAD.DatabaseServices;
    using Autodesk.AutoCAD.Geometry;
    using Autodesk.AutoCAD.Runtime;
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Reflection;

    public static class Program
    {
        public static int Main(string[] args)
        {
            // Exactly one argument, the drawing file, is taken. Any other count prints the usage
            // and returns exit code 2, while a normal run returns 0.
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: AcadHost.exe DRAWING");
                return 2;
            }

            Database db;
            using (StreamReader reader = File.OpenText(args[0]))
            {
                db = ReadDrawing(reader);
            }
            // Util.curDb and Util.print reach the database and editor through MdiActiveDocument,
            // so the document is set before the plug-in loads. The stub's setter also makes this
            // database the working database.
            Application.DocumentManager.MdiActiveDocument = new Document(db);
            // Listing the drawing here and again after Terminate shows, by handle, what the
            // commands added or erased.
            Console.WriteLine(ListDrawing(db));

            // The plug-in is looked for beside the host's own executable, not in the current
            // directory, so a run from another folder still finds it.
            Assembly plugin = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AcInterfere.dll"));
            // Every non-abstract type assignable to IExtensionApplication is created through its
            // parameterless constructor. The interface itself counts as abstract and is skipped,
            // and a class without such a constructor makes Activator throw.
            List<IExtensionApplication> applications = plugin.GetTypes()
                .Where(t => typeof(IExtensionApplication).IsAssignableFrom(t) && !t.IsAbstract)
                .Select(t => (IExtensionApplication)Activator.CreateInstance(t)).ToList();
            // Each application is initialized, in the order GetTypes returns the types, before any
            // command can run.
            applications.ForEach(a => a.Initialize());
            // Lookups ignore case, so a command is found however its name is typed.
            Dictionary<string, MethodInfo> commands = new Dictionary<string, MethodInfo>(StringComparer.OrdinalIgnoreCase);
            // Only public static methods are searched, so a command on an instance or non-public
            // method is never registered.
            foreach (MethodInfo method in plugin.GetTypes().SelectMany(t => t.GetMethods(BindingFlags.Public | BindingFlags.Static)))
            {
                foreach (CommandMethodAttribute command in method.GetCustomAttributes(typeof(CommandMethodAttribute), false))
                {
                    // A second method with the same global name overwrites the first without
                    // warning.
                    commands[command.GlobalName] = method;
                }
            }
            Console.WriteLine("Loaded AcInterfere.dll: " + string.Join(", ", commands.Keys));

            string line;
            // Prompt only writes the prompt ahead of each read. The loop ends when ReadLine gives
            // null at the end of input.
            while (Prompt("\nCommand: ") && (line = Console.ReadLine()) != null)
            {
                Echo(line);
                MethodInfo method;
                // The trimmed line is the command name, and the method is invoked with no
                // arguments. An exception from a command arrives wrapped in
                // TargetInvocationException and is not caught. A line that is blank after trimming
                // reaches neither branch and is skipped without a message.
                if (commands.TryGetValue(line.Trim(), out method))
                {
                    method.Invoke(null, null);
                }
                else if (line.Trim().Length > 0)
                {
                    Console.Write("\nUnknown command \"" + line.Trim() + "\".");
                }
            }

            // Terminate runs for each application only after input ends, and the final listing
            // then shows the drawing as the commands left it.
            applications.ForEach(a => a.Terminate());
            Console.WriteLine("\nTerminated AcInterfere.dll");
            Console.WriteLine(ListDrawing(db));
            return 0;
        }

        /// <summary>
        /// Reads a drawing: "box x1 y1 z1 x2 y2 z2", "line x1 y1 z1 x2 y2 z2", "block NAME" ... "end"
        /// and "insert NAME x y z"; a line starting with # is a comment.
        /// </summary>
        public static Database ReadDrawing(TextReader reader)
        {
            Database db = new Database();
            Dictionary<string, ObjectId> blocks = new Dictionary<string, ObjectId>();
            using (Transaction trans = db.TransactionManager.StartTransaction())
            {
                // The top of the stack is the space that entity lines go into. Model space sits at
                // the bottom, and a block definition sits on top while its block ... end section
                // is open, so block sections can nest.
                Stack<BlockTableRecord> spaces = new Stack<BlockTableRecord>();
                spaces.Push((BlockTableRecord)trans.GetObject(db.CurrentSpaceId, OpenMode.ForWrite));
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    string[] words = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    if (words.Length == 0 || words[0].StartsWith("#"))
                    {
                        continue;
                    }
                    // Numbers are parsed before the keyword is checked. Box and line skip only the
                    // keyword, and the other keywords also skip the name, so "insert A 1 2 3"
                    // gives 1, 2, 3 and "block A" or "end" gives none. A word that is not an
                    // invariant-culture number throws FormatException, even on a line with an
                    // unknown keyword.
                    double[] numbers = words.Skip(words[0] == "box" || words[0] == "line" ? 1 : 2).Select(w => double.Parse(w, CultureInfo.InvariantCulture)).ToArray();
                    switch (words[0])
                    {
                        case "box":
                            // The first three numbers are one corner and the rest are the other,
                            // so "box 0 0 0 2 1 3" becomes a box from (0,0,0) to (2,1,3).
                            spaces.Peek().AppendEntity(new Solid3d(numbers.Take(3).ToArray(), numbers.Skip(3).ToArray()));
                            break;
                        case "line":
                            spaces.Peek().AppendEntity(new Line(numbers.Take(3).ToArray(), numbers.Skip(3).ToArray()));
                            break;
                        case "block":
                            // The definition goes into the database but into no space. Its id is
                            // kept by name so that later insert lines can find it, and a repeated
                            // name points later inserts at the newer block.
                            BlockTableRecord block = new BlockTableRecord { Name = words[1] };
                            blocks[block.Name] = db.AddDBObject(block);
                            spaces.Push(block);
                            break;
                        case "end":
                            // An end with no open block pops model space itself, and the next
                            // entity line then throws InvalidOperationException from Peek.
                            spaces.Pop();
                            break;
                        case "insert":
                            // The block must be defined on an earlier line, or the lookup throws
                            // KeyNotFoundException. The three numbers give a pure displacement.
                            spaces.Peek().AppendEntity(new BlockReference(blocks[words[1]], Matrix3d.Displacement(numbers[0], numbers[1], numbers[2])));
                            break;
                        default:
                            throw new InvalidDataException("unknown drawing line: " + line);
                    }
                }
                trans.Commit();
            }
            return db;
        }

        /// <summary>
        /// The drawing in its own format, each entity behind its handle: model space, then the blocks it inserts
        /// </summary>
        public static string ListDrawing(Database db)
        {
            List<string> lines = new List<string> { "Drawing:" };
            // The list grows while it is walked, so blocks inserted inside blocks are listed too,
            // breadth first. The Contains check keeps each block to one section and stops a block
            // that inserts itself from looping.
            List<ObjectId> spaces = new List<ObjectId> { db.CurrentSpaceId };
            using (Transaction trans = db.TransactionManager.StartTransaction())
            {
                for (int i = 0; i < spaces.Count; i++)
                {
                    BlockTableRecord space = (BlockTableRecord)trans.GetObject(spaces[i], OpenMode.ForRead);
                    string indent = i > 0 ? "    " : string.Empty;
                    if (i > 0)
                    {
                        lines.Add("block " + space.Name);
                    }
                    // Enumerating a block record skips erased entities, so erased objects drop out
                    // of the listing.
                    foreach (ObjectId id in space)
                    {
                        DBObject entity = trans.GetObject(id, OpenMode.ForRead);
                        // Each line gives the hexadecimal handle and the entity's own text. A
                        // fresh database takes handles 1 to 5, so a drawing that starts with "box
                        // 0 0 0 2 2 2" lists that box as [6] box 0 0 0 2 2 2.
                        lines.Add(indent + "[" + id + "] " + entity);
                        BlockReference reference = entity as BlockReference;
                        if (reference != null && !spaces.Contains(reference.BlockTableRecord))
                        {
                            spaces.Add(reference.BlockTableRecord);
                        }
                    }
                    if (i > 0)
                    {
                        lines.Add("end");
                    }
                }
                trans.Commit();
            }
            return string.Join(Environment.NewLine, lines);
        }

        /// <summary>
        /// Returns true only so that the prompt can be written inside the while condition, right
        /// before each ReadLine.
        /// </summary>
        private static bool Prompt(string text)
        {
            Console.Write(text);
            return true;
        }

        /// <summary>
        /// Redirected input is not shown by the console, so the line is written out to make a
        /// transcript read like a typed session.
        /// </summary>
        private static void Echo(string line)
        {
            if (Console.IsInputRedirected)
            {
                Console.Write(line);
            }
        }
    }
}
