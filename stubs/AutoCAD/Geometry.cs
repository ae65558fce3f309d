// Stands in for the CAD program's API (Autodesk.AutoCAD.Geometry and Colors): only the members that
// AcInterfere and the example host call. A matrix here is a displacement.
namespace Autodesk.AutoCAD.Geometry
{
    public struct Matrix3d
    {
        private readonly double x;
        private readonly double y;
        private readonly double z;

        private Matrix3d(double x, double y, double z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Matrix3d Identity
        {
            get { return new Matrix3d(0, 0, 0); }
        }

        public static Matrix3d Displacement(double x, double y, double z)
        {
            return new Matrix3d(x, y, z);
        }

        public static Matrix3d operator *(Matrix3d a, Matrix3d b)
        {
            return new Matrix3d(a.x + b.x, a.y + b.y, a.z + b.z);
        }

        internal double[] Apply(double[] point)
        {
            return new double[] { point[0] + this.x, point[1] + this.y, point[2] + this.z };
        }
    }
}

namespace Autodesk.AutoCAD.Colors
{
    public class Color
    {
        private Color(short colorIndex)
        {
            this.ColorIndex = colorIndex;
        }

        public short ColorIndex { get; private set; }

        public static Color FromColorIndex(short colorIndex)
        {
            return new Color(colorIndex);
        }
    }
}
