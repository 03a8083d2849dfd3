// Stand-in for AutoCAD 2023's managed API (Autodesk.AutoCAD.Geometry): AutoCAD, the host, can't run here.
using System.Linq;

namespace Autodesk.AutoCAD.Geometry
{
    public struct Point3d
    {
        public static readonly Point3d Origin = new Point3d(0, 0, 0);

        public Point3d(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public Point3d TransformBy(Matrix3d leftSide)
        {
            return new Point3d(leftSide[0, 0] * X + leftSide[0, 1] * Y + leftSide[0, 2] * Z + leftSide[0, 3],
                               leftSide[1, 0] * X + leftSide[1, 1] * Y + leftSide[1, 2] * Z + leftSide[1, 3],
                               leftSide[2, 0] * X + leftSide[2, 1] * Y + leftSide[2, 2] * Z + leftSide[2, 3]);
        }
    }

    public struct Vector3d
    {
        public static readonly Vector3d ZAxis = new Vector3d(0, 0, 1);

        public Vector3d(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public Vector3d CrossProduct(Vector3d vector)
        {
            return new Vector3d(Y * vector.Z - Z * vector.Y, Z * vector.X - X * vector.Z, X * vector.Y - Y * vector.X);
        }
    }

    public struct Scale3d
    {
        public Scale3d(double factor)
        {
            X = factor;
            Y = factor;
            Z = factor;
        }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }
    }

    /// <summary>4 x 4 transformation matrix, its 16 values given row by row.</summary>
    public struct Matrix3d
    {
        /// <summary>
        /// default(Matrix3d) holds no array here, so indexing or comparing it throws; AutoCAD's
        /// default matrix is all zeros.
        /// </summary>
        private readonly double[] values;

        public Matrix3d(double[] data)
        {
            values = (double[])data.Clone();
        }

        public static Matrix3d Identity => new Matrix3d(new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 });

        public double this[int row, int column] => values[row * 4 + column];

        public static Matrix3d operator *(Matrix3d left, Matrix3d right)
        {
            var data = new double[16];
            for (int row = 0; row < 4; row++)
                for (int column = 0; column < 4; column++)
                    for (int k = 0; k < 4; k++)
                        data[row * 4 + column] += left[row, k] * right[k, column];
            return new Matrix3d(data);
        }

        public override bool Equals(object obj) => obj is Matrix3d matrix && values.SequenceEqual(matrix.values);

        public override int GetHashCode() => values.Sum().GetHashCode();
    }
}
