using Autodesk.AutoCAD.Geometry;


namespace Matrix_Functions
{

    public class Matrix_Handler
    {
        /// <summary>
        /// Matrix whose columns are the three axes, translated to origin
        /// </summary>
        public static Matrix3d BuildMatrix(Vector3d x, Vector3d y, Vector3d z, Point3d origin)
        {
            return new Matrix3d(new double[]
            {
                x.X, y.X, z.X, origin.X,
                x.Y, y.Y, z.Y, origin.Y,
                x.Z, y.Z, z.Z, origin.Z,
                0, 0, 0, 1
            });
        }
    }
}
