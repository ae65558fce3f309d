namespace Autodesk.AutoCAD.Interfere
{
    using System.Diagnostics;

    internal static class DebugUtil
    {
        [Conditional("DEBUG")]
        internal static void Assert(bool condition)
        {
            Debug.Assert(condition);
        }

        [Conditional("DEBUG")]
        internal static void Assert(bool condition, string message)
        {
            Debug.Assert(condition, message);
        }

        /// <summary>
        /// Asserts the condition in debug builds, and returns it in all builds
        /// </summary>
        internal static bool Verify(bool condition)
        {
            Assert(condition);
            return condition;
        }
    }
}
