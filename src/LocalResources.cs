/*
 * Looks up strings by name in the assembly's embedded LocalResources resources for the current UI
 * culture; ResourceManager gives null for a name it lacks.
 */
namespace Autodesk.AutoCAD.Interfere
{
    using System.Resources;

    /// <summary>
    /// The strings of LocalResources.resx
    /// </summary>
    internal static class LocalResources
    {
        private static readonly ResourceManager resources = new ResourceManager("Autodesk.AutoCAD.Interfere.LocalResources", typeof(LocalResources).Assembly);

        internal static string GetString(string name)
        {
            return resources.GetString(name);
        }
    }
}
