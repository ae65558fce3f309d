/*
 * Registers the INTERFERE and -INTERFERE AutoCAD commands, both barred from paper space, and each
 * runs a new InterfereApplication's InterfereCommand inside a using block with a command-line
 * flag.
 */
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;

using Autodesk.AutoCAD.Interfere;

namespace Autodesk.AutoCAD.Interfere
{
	public class Commands
	{
		/// <summary>
		/// The private constructor stops instances from being created, since both command handlers
		/// are static.
		/// </summary>
		private Commands ()
		{}

		[CommandMethod("InterfereCommand", "INTERFERE", "INTERFERE",
			CommandFlags.NoPaperSpace, "INTERFERE")]
        public static void DoIt ()
		{
			using (InterfereApplication oInterfere = new InterfereApplication())
			{
				// possible modal mode:
				bool commandLineOnly = Application.DocumentManager.MdiActiveDocument.Editor.UseCommandLineInterface;
				// Forwards the active editor's command-line setting rather than a fixed value.
				oInterfere.InterfereCommand(commandLineOnly);
			}
		}
		[CommandMethod("InterfereCommand", "-INTERFERE", "-INTERFERE",
			CommandFlags.NoPaperSpace, "-INTERFERE")]
		public static void DashDoIt ()
		{
			// Unlike DoIt, this always passes true, whatever the editor's setting.
			using (InterfereApplication oInterfere = new InterfereApplication())
			{
				// command line mode:
				oInterfere.InterfereCommand(true);
			}
		}
	}
}
