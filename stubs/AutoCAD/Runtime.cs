// Stands in for the CAD program's API (Autodesk.AutoCAD.Runtime): only the members that AcInterfere
// and the example host call, doing their work plainly. It is not the CAD program.
namespace Autodesk.AutoCAD.Runtime
{
    using Autodesk.AutoCAD.DatabaseServices;
    using System;
    using System.Collections.Generic;
    using System.Runtime.InteropServices;

    [Flags]
    public enum CommandFlags
    {
        Modal = 0,
        NoPaperSpace = 0x1000
    }

    public enum ErrorStatus
    {
        NotApplicable,
        NotImplementedYet
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class CommandMethodAttribute : Attribute
    {
        public CommandMethodAttribute(string groupName, string globalName, string localizedNameId, CommandFlags flags, string helpTopic)
        {
            this.GroupName = groupName;
            this.GlobalName = globalName;
            this.LocalizedNameId = localizedNameId;
            this.Flags = flags;
            this.HelpTopic = helpTopic;
        }

        public string GroupName { get; private set; }

        public string GlobalName { get; private set; }

        public string LocalizedNameId { get; private set; }

        public CommandFlags Flags { get; private set; }

        public string HelpTopic { get; private set; }
    }

    public interface IExtensionApplication
    {
        void Initialize();

        void Terminate();
    }

    public class Exception : System.Exception
    {
        public Exception(ErrorStatus errorStatus)
            : base(errorStatus.ToString())
        {
            this.ErrorStatus = errorStatus;
        }

        public ErrorStatus ErrorStatus { get; private set; }
    }

    /// <summary>
    /// Run-time class of a managed type, holding the protocol extensions registered for it.
    /// </summary>
    public class RXClass
    {
        private static readonly Dictionary<Type, RXClass> classes = new Dictionary<Type, RXClass>();
        private readonly Dictionary<RXClass, IntPtr> extensions = new Dictionary<RXClass, IntPtr>();

        static RXClass()
        {
            // the solid modeler's interference extension serves solids only
            IntPtr solidInterference = GCHandle.ToIntPtr(GCHandle.Alloc(new InterferenceProtocolExtension()));
            Get(typeof(Solid3d)).extensions[Get(typeof(InterferenceProtocolExtension))] = solidInterference;
        }

        internal static RXClass Get(Type type)
        {
            RXClass rxClass;
            if (!classes.TryGetValue(type, out rxClass))
            {
                rxClass = new RXClass();
                classes[type] = rxClass;
            }
            return rxClass;
        }

        internal IntPtr QueryX(RXClass protocolClass)
        {
            IntPtr extension;
            return this.extensions.TryGetValue(protocolClass, out extension) ? extension : IntPtr.Zero;
        }
    }

    public class RXObject
    {
        public static RXClass GetClass(Type type)
        {
            return RXClass.Get(type);
        }

        /// <summary>
        /// This stub ignores autoDelete and reads the pointer as a GCHandle to a managed object
        /// that already exists. AutoCAD wraps the native object at that pointer instead, and
        /// deletes it along with the wrapper when autoDelete is true.
        /// </summary>
        public static RXObject Create(IntPtr unmanagedPointer, bool autoDelete)
        {
            return GCHandle.FromIntPtr(unmanagedPointer).Target as RXObject;
        }
    }
}
