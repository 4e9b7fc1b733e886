/*
 * Checks segment hits on single triangles and on meshes built by appending translated quads, also
 * after scaling, a quarter turn or a matrix transform. Each mesh builds its intersection structure
 * after its last append or transform. LineIntersects then gives where a segment meets it, and
 * SphereCollides tells whether a sphere moved along the segment touches it.
 */
using System;
using SlimDX;
using Lorvetro;
using Xunit;

namespace Lorvetro.Tests
{
    public class GeometryTests
    {
        [Fact]
        public void ASegmentThroughATriangleIsFoundWhereItCrossesAndOneBesideItIsNot()
        {
            Mesh.Triangle tri = new Mesh.Triangle(new Vector3(-1, -1, 5), new Vector3(-1, 1, 5), new Vector3(1, -1, 5));
            Vector3 hit;

            // The hypotenuse from (-1,1) to (1,-1) is the line x + y = 0, so (-0.5,-0.5) with sum
            // -1 lies inside and (0.8,0.8) with sum 1.6 outside.
            Assert.True(tri.LineIntersect(new Vector3(-0.5f, -0.5f, 0), new Vector3(-0.5f, -0.5f, 8), out hit));
            Assert.Equal(5.0f, hit.Z, 4);
            Assert.Equal(-0.5f, hit.X, 4);

            Assert.False(tri.LineIntersect(new Vector3(0.8f, 0.8f, 0), new Vector3(0.8f, 0.8f, 8), out hit));
            // This segment ends at z = 4, short of the plane at z = 5.
            Assert.False(tri.LineIntersect(new Vector3(-0.5f, -0.5f, 0), new Vector3(-0.5f, -0.5f, 4), out hit));

            // The same triangle behind the origin faces away from it.
            Mesh.Triangle away = new Mesh.Triangle(new Vector3(-1, -1, -5), new Vector3(-1, 1, -5), new Vector3(1, -1, -5));
            Assert.True(away.LineIntersect(new Vector3(-0.5f, -0.5f, 0), new Vector3(-0.5f, -0.5f, -8), out hit));
            Assert.Equal(-5.0f, hit.Z, 4);
            Assert.False(away.LineIntersect(new Vector3(0.8f, 0.8f, 0), new Vector3(0.8f, 0.8f, -8), out hit));
        }

        static Mesh QuadAt(float x, float z)
        {
            Mesh q = new Mesh();
            q.Quad();
            q.Translate(x, 0, z);
            return q;
        }

        /// <summary>A quad, then a group of two more appended after it: the last one at x = 20.</summary>
        static Mesh Station()
        {
            Mesh group = new Mesh();
            group.Append(QuadAt(10, 5));
            group.Append(QuadAt(20, 5));

            Mesh station = new Mesh();
            station.Append(QuadAt(0, 5));
            // The group, itself built by appends, is nested in the station, so the hit at x = 20
            // shows the nested part is reached.
            station.Append(group);
            station.CreateTriangleIntersectionStructure();
            return station;
        }

        [Fact]
        public void APartAppendedAfterTheFirstIsHitAndNothingElse()
        {
            Mesh station = Station();
            float x = 20.0f;
            Vector3 hit;

            Assert.True(station.LineIntersects(new Vector3(x, 0, 0), new Vector3(x, 0, 10), out hit));
            Assert.Equal(x, hit.X, 4);
            Assert.Equal(5.0f, hit.Z, 4);
            // At x = 25 neither the segment nor the sphere of radius 1.1 touches.
            Assert.True(station.SphereCollides(new Vector3(x, 0, 0), new Vector3(x, 0, 10), 1.1f));

            Assert.False(station.LineIntersects(new Vector3(x + 5, 0, 0), new Vector3(x + 5, 0, 10), out hit));
            Assert.False(station.SphereCollides(new Vector3(x + 5, 0, 0), new Vector3(x + 5, 0, 10), 1.1f));
        }

        static Vector3 Turn(Vector3 v, Matrix m)
        {
            Vector4 t = Vector3.Transform(v, m);
            // Vector3.Transform returns a Vector4, and its w is dropped.
            return new Vector3(t.X, t.Y, t.Z);
        }

        [Fact]
        public void PartsAreStillHitAfterTheMeshIsScaledTurnedOrTransformed()
        {
            Vector3 hit;
            Mesh scaled = new Mesh();
            scaled.Append(QuadAt(10, 5));
            scaled.Scale(2.0f);
            scaled.Rotate90Y();
            scaled.CreateTriangleIntersectionStructure();
            // The quad now stands at x = 10, over z 18 to 22.
            Assert.True(scaled.LineIntersects(new Vector3(0, 0, 20), new Vector3(20, 0, 20), out hit));
            Assert.Equal(10.0f, hit.X, 4);

            // This rotation turns the diagonal (1,1,1) onto -z.
            Matrix turn = Matrix.RotationZ(-(float)Math.PI / 4) * Matrix.RotationY((float)Math.Atan2(Math.Sqrt(2.0 / 3.0), -Math.Sqrt(1.0 / 3.0)));
            Mesh turned = new Mesh();
            turned.Append(QuadAt(10, 5));
            turned.CalculateVertexNormals();
            turned.Transform(turn);
            turned.CreateTriangleIntersectionStructure();
            // The segment ends and the expected hit are turned by the same matrix as the mesh, so
            // the hit must be the turned image of (10.5, 0.5, 5), to three decimals.
            Assert.True(turned.LineIntersects(Turn(new Vector3(10.5f, 0.5f, 0), turn), Turn(new Vector3(10.5f, 0.5f, 10), turn), out hit));
            Assert.Equal(0.0f, Vector3.Distance(Turn(new Vector3(10.5f, 0.5f, 5), turn), hit), 3);
        }
    }
}
