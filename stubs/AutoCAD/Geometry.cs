// Stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.Geometry): points, vectors and 4x4 transforms, points as columns.
namespace Autodesk.AutoCAD.Geometry
{
    public readonly record struct Point3d(double X, double Y, double Z)
    {
        public override string ToString() => $"({X},{Y},{Z})";
    }

    public readonly record struct Vector3d(double X, double Y, double Z);

    public struct Matrix3d
    {
        private readonly double[] elements;

        public Matrix3d(double[] data)
        {
            elements = (double[])data.Clone();
        }

        public static Matrix3d Identity => Displacement(new Vector3d(0, 0, 0));

        public double this[int row, int column] => elements[row * 4 + column];

        public static Matrix3d Displacement(Vector3d vector) =>
            new Matrix3d(new[] { 1, 0, 0, vector.X, 0, 1, 0, vector.Y, 0, 0, 1, vector.Z, 0, 0, 0, 1.0 });

        // this × rightSide
        public Matrix3d PostMultiplyBy(Matrix3d rightSide)
        {
            var product = new double[16];
            for (var row = 0; row < 4; row++)
                for (var column = 0; column < 4; column++)
                    for (var k = 0; k < 4; k++)
                        product[row * 4 + column] += this[row, k] * rightSide[k, column];
            return new Matrix3d(product);
        }
    }
}
