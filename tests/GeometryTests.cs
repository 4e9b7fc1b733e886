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

            Assert.True(tri.LineIntersect(new Vector3(-0.5f, -0.5f, 0), new Vector3(-0.5f, -0.5f, 8), out hit));
            Assert.Equal(5.0f, hit.Z, 4);
            Assert.Equal(-0.5f, hit.X, 4);

            Assert.False(tri.LineIntersect(new Vector3(0.8f, 0.8f, 0), new Vector3(0.8f, 0.8f, 8), out hit));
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
            Assert.True(station.SphereCollides(new Vector3(x, 0, 0), new Vector3(x, 0, 10), 1.1f));

            Assert.False(station.LineIntersects(new Vector3(x + 5, 0, 0), new Vector3(x + 5, 0, 10), out hit));
            Assert.False(station.SphereCollides(new Vector3(x + 5, 0, 0), new Vector3(x + 5, 0, 10), 1.1f));
        }
    }
}
