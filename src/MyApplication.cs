/*
 * Implements AutoCAD's extension-application load and shutdown hooks, both of which do nothing.
 */
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Interfere;

namespace Autodesk.AutoCAD.Interfere
{
	public class MyApplication : IExtensionApplication 
	{
		/// <summary>
		/// AutoCAD calls this on shutdown.
		/// </summary>
		public void Terminate()
		{
		}

		/// <summary>
		/// AutoCAD calls this once when the assembly loads.
		/// </summary>
		public void Initialize()
		{
		}
	}
}
