using System;
using System.Collections.Generic;
using System.Linq;
using SlimDX;
using SlimDX.DXGI;
using SlimDX.Direct3D11;
using System.IO;
using Buffer = SlimDX.Direct3D11.Buffer;

namespace Lorvetro
{
    public class Mesh : IDisposable
    {
        class Bounds
        {
            public BoundingSphere sphere;
            public int firstFace;
            // One past the part's last face: an end index, as Append and the intersection loops use it.
            public int faceCount;

            public Bounds()
            {
                sphere.Center = Vector3.Zero;
                sphere.Radius= 0.0f;
                firstFace=0;
                faceCount=0;
            }

            public Bounds(BoundingSphere s, int _firstFace, int _faceCount)
            {
                sphere = s;
                firstFace = _firstFace;
                faceCount = _faceCount;
            }

            public void Transform(Matrix mat)
            {
                Vector3 v = sphere.Center;
                // Row-vector convention: the translation sits in M41..M43 and is added to the
                // centre only, never to the radius.
                sphere.Center = new Vector3(v.X * mat.M11 + v.Y * mat.M21 + v.Z * mat.M31 + mat.M41,
                                            v.X * mat.M12 + v.Y * mat.M22 + v.Z * mat.M32 + mat.M42,
                                            v.X * mat.M13 + v.Y * mat.M23 + v.Z * mat.M33 + mat.M43);

                // The radius is stretched by the length of each axis's row of the upper 3x3, and
                // the largest is kept. For example, diag(2,3,1) with r = 1 gives (2,3,1), so the
                // new radius is 3; a rotation keeps r.
                Vector3 scale = sphere.Radius * new Vector3(new Vector3(mat.M11, mat.M12, mat.M13).Length(),
                                                            new Vector3(mat.M21, mat.M22, mat.M23).Length(),
                                                            new Vector3(mat.M31, mat.M32, mat.M33).Length());
                sphere.Radius = scale.X;
                if (sphere.Radius < scale.Y) sphere.Radius = scale.Y;
                if (sphere.Radius < scale.Z) sphere.Radius = scale.Z;                             
            }
        }

        public class Triangle
        {
            Vector3 n;
            Vector3 t0;
            Vector3 t1;
            Vector3 t2;
            Vector3 v0;
            Vector3 v1;
            Vector3 v2;
            float pd;

            public Triangle(Vector3 p0, Vector3 p1, Vector3 p2)
            {
                Vector3 e0 = Vector3.Subtract(p1, p0);
                Vector3 e1 = Vector3.Subtract(p2, p0);

                n = Vector3.Normalize(Vector3.Cross(e0, e1));
                // pd is the plane offset, so dot(n, p) + pd is 0 for any point on the triangle's
                // plane.
                pd = -Vector3.Dot(n, p0);

                t0 = Vector3.Cross(n, Vector3.Subtract(p1, p0));
                t1 = Vector3.Cross(n, Vector3.Subtract(p2, p1));
                t2 = Vector3.Cross(n, Vector3.Subtract(p0, p2));

                this.v0 = p0;
                this.v1 = p1;
                this.v2 = p2;
            }

            public bool LineIntersect(Vector3 p0, Vector3 p1, out Vector3 isectPoint)
            {
                isectPoint = Vector3.Zero;

                float d0 = Vector3.Dot(p0, n) + pd;
                float d1 = Vector3.Dot(p1, n) + pd;

                // The segment crosses the plane only when its ends have signed distances of
                // opposite sign; an end lying exactly on the plane gives a product of zero and is
                // rejected.
                if (d0 * d1 >= 0.0f) return false;
                // Guards against a near-zero denominator when both ends are almost equally far
                // from the plane.
                if (Math.Abs(d1 - d0) < 0.0000001f) return false;

                float t = -d0 / (d1 - d0);
                Vector3 pt = Vector3.Lerp(p0, p1, t);

                if (Vector3.Dot(t0, Vector3.Subtract(pt, v0)) < 0.0f) return false;
                if (Vector3.Dot(t1, Vector3.Subtract(pt, v1)) < 0.0f) return false;
                if (Vector3.Dot(t2, Vector3.Subtract(pt, v2)) < 0.0f) return false;

                isectPoint = pt;
                return true;
            }

            public bool SphereIntersect(Vector3 center, float radius)
            {
                float radius2 = radius * radius;

                Vector3 A = Vector3.Subtract(v0, center);
                Vector3 B = Vector3.Subtract(v1, center);
                Vector3 C = Vector3.Subtract(v2, center);

                Vector3 n = Vector3.Cross(Vector3.Subtract(B, A), Vector3.Subtract(C, A));
                float dot = Vector3.Dot(A, n);
                float dist2 = Vector3.Dot(n, n);

                // Separating-plane test. The centre lies farther from the triangle's plane than
                // the radius when dot/|n| > r; both sides are squared so no square root is needed.
                bool beyondPlane = dot * dot > radius2 * dist2;

                if (beyondPlane) return false;

                float aa = Vector3.Dot(A, A);
                float ab = Vector3.Dot(A, B);
                float ac = Vector3.Dot(A, C);
                float bb = Vector3.Dot(B, B);
                float bc = Vector3.Dot(B, C);
                float cc = Vector3.Dot(C, C);

                // Vertex test: the sphere is clear of the triangle when a vertex lies outside the
                // sphere and both other vertices lie farther along that vertex's direction than
                // the vertex itself. The same check runs for A, B and C.
                bool pointsOut = ((aa > radius2) && (ab > aa) && (ac > aa));
                pointsOut |= ((bb > radius2) && (ab > bb) && (bc > bb));
                pointsOut |= ((cc > radius2) && (ac > cc) && (bc > cc));

                if (pointsOut) return false;

                Vector3 AB = Vector3.Subtract(B, A);
                Vector3 BC = Vector3.Subtract(C, B);
                Vector3 CA = Vector3.Subtract(A, C);

                // These give each edge's direction projected onto its start vertex, as used by the
                // edge tests below.
                float d1 = ab - aa;
                float d2 = bc - bb;
                float d3 = ac - cc;

                float e1 = Vector3.Dot(AB, AB);
                float e2 = Vector3.Dot(BC, BC);
                float e3 = Vector3.Dot(CA, CA);

                // Q is the centre's offset from the closest point on the infinite edge line,
                // scaled by the squared edge length e so no division is needed. The radius bound
                // is scaled by e*e to match.
                Vector3 Q1 = A * e1 - d1 * AB;
                Vector3 Q2 = B * e2 - d2 * BC;
                Vector3 Q3 = C * e3 - d3 * CA;

                Vector3 QC = C * e1 - Q1;
                Vector3 QA = A * e2 - Q2;
                Vector3 QB = B * e3 - Q3;

                // An edge separates only when the centre is farther than the radius from the edge
                // line and the opposite vertex lies on the same side as Q.
                bool tooFarFromEdge = Vector3.Dot(Q1, Q1) > radius2 * e1 * e1 && Vector3.Dot(Q1, QC) > 0.0f;
                tooFarFromEdge |= Vector3.Dot(Q2, Q2) > radius2 * e2 * e2 && Vector3.Dot(Q2, QA) > 0.0f;
                tooFarFromEdge |= Vector3.Dot(Q3, Q3) > radius2 * e3 * e3 && Vector3.Dot(Q3, QB) > 0.0f;

                if (tooFarFromEdge) return false;

                return true;
            }
        }
        int numPnts;
        int numFace;


        VertexBufferBinding[] nullBinding = new VertexBufferBinding[4];
        bool gpuBuffersInitialized = false;

        List<Vector3> cpu_pnts;
        List<Vector4> cpu_cols;
        List<Vector3> cpu_nrml;
        List<Vector2> cpu_uv;
        List<int> cpu_inds;

        List<Bounds> boundingSpheres;
        BoundingSphere localBounds;

        List<Triangle> triangleList;

        VertexBufferBinding[] bindings;
        InputElement[] elements;
        InputLayout layout;

        Buffer pnts;
        Buffer inds;
        Buffer uv;
        Buffer nrml;
        Buffer cols;

        public void CalculateLocalBounds()
        {
            Vector3[] mm = new Vector3[2];
            mm[0] = mm[1] = cpu_pnts[0];
            for(int i=1; i<cpu_pnts.Count; i++)
            {
                mm[0] = Vector3.Minimize(mm[0], cpu_pnts[i]);
                mm[1] = Vector3.Maximize(mm[1], cpu_pnts[i]);
            }

            Vector3 center = Vector3.Lerp(mm[0], mm[1], 0.5f);
            // The radius is the full min-to-max diagonal, and the centre is the box midpoint.
            float radius = Vector3.Distance(mm[0], mm[1]);

            localBounds = new BoundingSphere(center, radius);
        }

        private void Init()
        {
            gpuBuffersInitialized = false;

            cpu_pnts = new List<Vector3>();
            cpu_uv = new List<Vector2>();
            cpu_nrml = new List<Vector3>();
            cpu_cols = new List<Vector4>();
            cpu_inds = new List<int>();

            numPnts = 0;
            numFace = 0;
            pnts = null;
            inds = null;
            uv = null;
            nrml = null;
            cols = null;
            layout = null;
            bindings = null;
            boundingSpheres = null;

            localBounds.Center = Vector3.Zero;
            localBounds.Radius = 0.0f;
            triangleList = null;
        }

        public Mesh()
        {
            Init();
        }

        public Mesh(string baseName)
        {
            Init();
            Load(baseName);
        }

        /// <summary>
        /// Init discards any previous geometry first.
        /// </summary>
        public void Quad()
        {
            Init();

            numPnts = 4;
            numFace = 2;

            // Both triangles use the winding 1-0-2 and 1-2-3. Changing the order flips which side
            // is front-facing.
            cpu_inds.Add(1); cpu_inds.Add(0); cpu_inds.Add(2);
            cpu_inds.Add(1); cpu_inds.Add(2); cpu_inds.Add(3);

            cpu_pnts.Add(new Vector3(-1.0f, -1.0f, 0.0f));
            cpu_pnts.Add(new Vector3( 1.0f, -1.0f, 0.0f));
            cpu_pnts.Add(new Vector3(-1.0f,  1.0f, 0.0f));
            cpu_pnts.Add(new Vector3( 1.0f,  1.0f, 0.0f));

            for (int i = 0; i < 4; i++)
            {
                Vector2 v;
                v.X = (cpu_pnts[i].X + 1.0f) * 0.5f;
                // V is flipped, so y = +1 maps to v = 0. For example, (-1,1) gives uv (0,0) and
                // (1,-1) gives uv (1,1).
                v.Y = 1.0f - (cpu_pnts[i].Y + 1.0f) * 0.5f;
                cpu_uv.Add(v);
            }           
        }

        public void ExplosionParticle(Vector3 position, float size, float timeOfImpact, int animationIndex, Vector4 color)
        {
            // The quad's index base comes from the current point count, so cpu_pnts must hold a
            // multiple of 4 points. Unlike the other particle builders, this method does not call
            // Init and appends to existing data.
            int ii = cpu_pnts.Count / 4;
            numFace += 2;
            numPnts += 4;

            cpu_inds.Add(1+ii*4); cpu_inds.Add(0+ii*4); cpu_inds.Add(2+ii*4);
            cpu_inds.Add(1+ii*4); cpu_inds.Add(2+ii*4); cpu_inds.Add(3+ii*4);

            cpu_uv.Add(new Vector2(0, 0));
            cpu_uv.Add(new Vector2(1, 0));
            cpu_uv.Add(new Vector2(0, 1));
            cpu_uv.Add(new Vector2(1, 1));

            for (int j = 0; j < 4; j++)
            {
                // All four corners share the particle centre. The shader spreads them into a
                // billboard using the UVs as corner offsets.
                cpu_pnts.Add(position);                
                // The normal channel holds no normal here. It carries time of impact, animation
                // index and size for the particle shader, and all four corners get the same
                // values.
                cpu_nrml.Add(new Vector3(timeOfImpact, animationIndex, size));                
                cpu_cols.Add(color);
            }
        }

        public void CylinderParticles(int numParticles, float r0, float r1, float h)
        {
            Init();

            numPnts = numParticles * 4;
            numFace = 2 * numParticles;

            for (int i = 0; i < numParticles; i++)
            {
                cpu_inds.Add(1 + i * 4); cpu_inds.Add(0 + i * 4); cpu_inds.Add(2 + i * 4);
                cpu_inds.Add(1 + i * 4); cpu_inds.Add(2 + i * 4); cpu_inds.Add(3 + i * 4);
            }

            for (int i = 0; i < numParticles; i++)
            {
                cpu_pnts.Add(new Vector3(-1.0f, -1.0f, 0.0f));
                cpu_pnts.Add(new Vector3(1.0f, -1.0f, 0.0f));
                cpu_pnts.Add(new Vector3(-1.0f, 1.0f, 0.0f));
                cpu_pnts.Add(new Vector3(1.0f, 1.0f, 0.0f));
            }

            for (int i = 0; i < numPnts; i++)
            {
                cpu_uv.Add(new Vector2((cpu_pnts[i].X + 1.0f) * 0.5f, 1.0f - (cpu_pnts[i].Y + 1.0f) * 0.5f));
            }            

            Random rand=new Random();

            for (int i = 0; i < numParticles; i++)
            {
                Vector3 v;
                v.X = (float)rand.NextDouble() - 0.5f;
                v.Y = 0.0f;
                v.Z = (float)rand.NextDouble() - 0.5f;
                v = Vector3.Normalize(v);
                // The radial distance is uniform in [r0, r1), and the height below is uniform in
                // [-h/2, h/2).
                float r=(r1-r0)*(float)rand.NextDouble()+r0;
                v *= r;
                v.Y = ((float)rand.NextDouble() - 0.5f) * h;

                // The placeholder corners written above are overwritten here. Only the UVs
                // computed from them survive, so they must be computed before this loop.
                cpu_pnts[i*4+0] = v;
                cpu_pnts[i*4+1] = v;
                cpu_pnts[i * 4 + 2] = v;
                cpu_pnts[i * 4 + 3] = v;
            }
        }

        public void MeshParticles(Mesh m, int numParticles)
        {
            Init();

            numPnts = numParticles * 4;
            numFace = 2 * numParticles;

            for (int i = 0; i < numParticles; i++)
            {
                cpu_inds.Add(1 + i * 4); cpu_inds.Add(0 + i * 4); cpu_inds.Add(2 + i * 4);
                cpu_inds.Add(1 + i * 4); cpu_inds.Add(2 + i * 4); cpu_inds.Add(3 + i * 4);
            }

            float scale = 1.0f;
            for (int i = 0; i < numParticles; i++)
            {
                cpu_pnts.Add(new Vector3(-scale, -1.0f, 0.0f));
                cpu_pnts.Add(new Vector3( scale, -1.0f, 0.0f));
                cpu_pnts.Add(new Vector3(-scale,  1.0f, 0.0f));
                cpu_pnts.Add(new Vector3(scale,  1.0f, 0.0f));
            }

            for (int i = 0; i < numPnts; i++)
            {
                Vector2 v;
                v.X = (cpu_pnts[i].X + 1.0f) * 0.5f;
                v.Y = 1.0f - (cpu_pnts[i].Y + 1.0f) * 0.5f;
                cpu_uv.Add(v);
            }

            Random rand = new Random();

            for (int i = 0; i < numParticles; i++)
            {
                // Reads m's CPU lists, so m must not have been uploaded with InitGpuBuffers, which
                // nulls cpu_inds and cpu_pnts.
                int face = rand.Next(m.numFace);
                Vector3 p0 = m.cpu_pnts[m.cpu_inds[face * 3]];
                Vector3 p1 = m.cpu_pnts[m.cpu_inds[face * 3 + 1]];
                Vector3 p2 = m.cpu_pnts[m.cpu_inds[face * 3 + 2]];

                float u0 = (float)rand.NextDouble();
                // u1 is scaled by (1 - u0) so the three weights are non-negative and sum to 1,
                // keeping the point inside the triangle. For example, u0 = 0.5 and a random value
                // of 0.4 give u1 = 0.2 and u2 = 0.3.
                float u1 = (float)rand.NextDouble() * (1.0f - u0);
                float u2 = 1.0f - u0 - u1;

                Vector3 v = p0 * u0 + p1 * u1 + p2 * u2;

                cpu_pnts[i * 4 + 0] = v;
                cpu_pnts[i * 4 + 1] = v;
                cpu_pnts[i * 4 + 2] = v;
                cpu_pnts[i * 4 + 3] = v;                
            }
        }

        private void CreateParticles(int numParticles)
        {
            Init();
            numPnts = numParticles * 4;
            numFace = 2 * numParticles;

            for (int i = 0; i < numParticles; i++)
            {
                cpu_inds.Add(1 + i * 4); cpu_inds.Add(0 + i * 4); cpu_inds.Add(2 + i * 4);
                cpu_inds.Add(1 + i * 4); cpu_inds.Add(2 + i * 4); cpu_inds.Add(3 + i * 4);
            }

            float scale = 1.0f;
            for (int i = 0; i < numParticles; i++)
            {
                cpu_pnts.Add(new Vector3(-scale, -1.0f, 0.0f));
                cpu_pnts.Add(new Vector3(scale, -1.0f, 0.0f));
                cpu_pnts.Add(new Vector3(-scale, 1.0f, 0.0f));
                cpu_pnts.Add(new Vector3(scale, 1.0f, 0.0f));
            }

            for (int i = 0; i < numPnts; i++)
            {
                Vector2 v;
                v.X = (cpu_pnts[i].X + 1.0f) * 0.5f;
                v.Y = 1.0f - (cpu_pnts[i].Y + 1.0f) * 0.5f;
                cpu_uv.Add(v);
            }
        }

        public Vector3 RandomPoint(Random rand, Vector3 minv, Vector3 maxv)
        {
            Vector3 v;
            v.X = minv.X + (maxv.X - minv.X) * (float)rand.NextDouble();
            v.Y = minv.Y + (maxv.Y - minv.Y) * (float)rand.NextDouble();
            v.Z = minv.Z + (maxv.Z - minv.Z) * (float)rand.NextDouble();
            return v;
        }

        public void RandParticles(Vector3 minv, Vector3 maxv, int numParticles)
        {
            CreateParticles(numParticles);

            Random rand = new Random();
            for (int i = 0; i < numParticles; i++)
            {
                Vector3 v = RandomPoint(rand, minv, maxv);
                cpu_pnts[i * 4 + 0] = v;
                cpu_pnts[i * 4 + 1] = v;
                cpu_pnts[i * 4 + 2] = v;
                cpu_pnts[i * 4 + 3] = v;
            }
        }

        public void CalculateVertexNormals()
        {
            cpu_nrml = new List<Vector3>(numPnts);            
            for (int i = 0; i < numPnts; i++)
            {                
                cpu_nrml.Add(Vector3.Zero);
            }

            List<Vector3> pnts = new List<Vector3>(3);            
            for(int i=0; i<numFace; i++)
            {                
                List<int> inds = cpu_inds.GetRange(i * 3, 3);

                inds.ForEach(x => { pnts.Add(cpu_pnts[x]); });

                // The raw cross product is summed without normalising, so larger faces weigh more
                // in a shared vertex's normal.
                Vector3 normal = Vector3.Cross(pnts[1] - pnts[0], pnts[2] - pnts[0]);

                cpu_nrml[inds[0]] = Vector3.Add(cpu_nrml[inds[0]], normal);
                cpu_nrml[inds[1]] = Vector3.Add(cpu_nrml[inds[1]], normal);
                cpu_nrml[inds[2]] = Vector3.Add(cpu_nrml[inds[2]], normal);               

                pnts.Clear();
            }

            for(int i=0; i<numPnts; i++)
            {
                // A vertex used by no face stays zero before normalising.
                cpu_nrml[i] = Vector3.Normalize(cpu_nrml[i]);
            }
        }

        public void Replicate(Mesh m, float spaceX, float spaceY, float spaceZ, int numX, int numY, int numZ)
        {
            for(int x=0; x<numX; x++)
            {
                for(int y=0; y<numY; y++)
                {
                    for(int z=0; z<numZ; z++)
                    {
                        // Each Translate shifts all geometry appended so far, not just the next
                        // copy. The undo translations after each loop bring the running offset
                        // back, so the grid ends up relative to the first copy.
                        Append(m);
                        Translate(0, 0, spaceZ);
                    }

                    Translate(0, 0, -spaceZ*numZ);
                    Translate(0, spaceY, 0);
                }

                Translate(spaceX, 0, 0);
                Translate(0, -spaceY * numY, 0);
            }

            Translate(-spaceX * numX, 0, 0);
        }
        
        public void Explode()
        {                                   
            // Any existing normals are discarded, because CalculateVertexNormals rebuilds them at
            // the end. cpu_nrml and cpu_uv must be non-null here, because both are cleared
            // unconditionally.
            cpu_nrml.Clear(); cpu_nrml = null;

            List<int> inds = new List<int>(numFace*3);
            List<Vector3> pnts=new List<Vector3>(numFace*3);
            List<Vector2> uv = null;
            if(cpu_uv!=null)
            {
                uv = new List<Vector2>(numFace * 3);
            }
            List<Vector4> cols = null;
            if (cpu_cols != null)
            {
                cols = new List<Vector4>(numFace * 3);
            }
            

            // Every face corner gets its own vertex and the index list becomes 0,1,2,..., so the
            // normals rebuilt below are flat per face. For example, 2 faces become 6 vertices.
            for (int i = 0; i < numFace*3; i++)
            {
                inds.Add(i);
                pnts.Add(cpu_pnts[cpu_inds[i]]);
                if(cpu_uv!=null)
                    uv.Add(cpu_uv[cpu_inds[i]]);
                if (cpu_cols != null)
                    cols.Add(cpu_cols[cpu_inds[i]]);
            }

            cpu_pnts.Clear(); cpu_inds.Clear(); cpu_uv.Clear();

            cpu_pnts = pnts;
            cpu_uv = uv;
            cpu_cols = cols;
            cpu_inds = inds;

            numPnts = numFace * 3;

            CalculateVertexNormals();            
        }

        public void RandomPoint(Random rand, out Vector3 pointOnSurface, out Vector3 normal, out Vector3 tangent)
        {
            int face=rand.Next(numFace);
            Vector3 v0 = cpu_pnts[cpu_inds[face * 3]];
            Vector3 v1 = cpu_pnts[cpu_inds[face * 3 + 1]];
            Vector3 v2 = cpu_pnts[cpu_inds[face * 3 + 2]];

            Vector3 x = Vector3.Normalize(Vector3.Subtract(v1,v0));
            Vector3 y = Vector3.Normalize(Vector3.Subtract(v2, v0));

            // The normal follows the 0-1-2 winding, and the tangent is the unit edge from v0 to
            // v1.
            normal = Vector3.Cross(x,y);
            normal = Vector3.Normalize(normal);
            tangent = x;

            float u0=(float)rand.NextDouble();
            float u1=(float)rand.NextDouble();
            float u2=(float)rand.NextDouble();

            // The three random weights are divided by their sum so they add to 1. For example, 1,
            // 1 and 2 become 0.25, 0.25 and 0.5.
            float u = 1.0f/(u0 + u1 + u2);
            u0 *= u;
            u1 *= u;
            u2 *= u;
            pointOnSurface = v0*u0 + v1*u1 + v2*u2;
        }

        public Mesh SurfaceSpray(Mesh seedMesh, int num, float s, float sy, bool append=true)
        {
            Random rand = new Random();
            Mesh m = new Mesh();

            // With row vectors, the translation and scaling are applied before the surface frame,
            // and the frame's fourth row then moves the copy to the sampled point.
            Matrix scaleMat = Matrix.Translation(seedMesh.CenterPoint());
            scaleMat *= Matrix.Scaling(s, sy, s);

            Matrix shear=Matrix.Identity;

            for(int i=0; i<num; i++)
            {
                Vector3 pt, normal, tangent;
                RandomPoint(rand, out pt, out normal, out tangent);

                Vector3 y = Vector3.Cross(tangent, normal);
                
                Matrix mat = Matrix.Identity;
                // Only the Y and Z rows get a random lean of up to 0.5 along the tangent, and the
                // other shear terms are zero.
                float ss = (float)rand.NextDouble() * 0.5f;
                float ss1 = (float)rand.NextDouble() * 0.0f;
                float ss2 = (float)rand.NextDouble() * 0.0f;
                shear.set_Rows(0, new SlimDX.Vector4(1,ss1,ss2,0));
                shear.set_Rows(1, new SlimDX.Vector4(ss,1,ss2, 0));
                shear.set_Rows(2, new SlimDX.Vector4(ss,ss1, 1, 0));

                // The copy's frame rows are tangent, surface normal and their cross product, so
                // the seed's Y axis points along the surface normal.
                mat.set_Rows(0, new SlimDX.Vector4(tangent,0));
                mat.set_Rows(1, new SlimDX.Vector4(normal,0));
                mat.set_Rows(2, new SlimDX.Vector4(y,0));

                mat = mat * shear; 
                mat.set_Rows(3, new SlimDX.Vector4(pt,1));

                Mesh m2 = new Mesh();
                m2.Append(seedMesh);
                m2.Transform(scaleMat*mat);

                m.Append(m2);
            }

            // When append is true, the sprayed copies are added to this mesh, and they are
            // returned either way.
            if (append) this.Append(m);
            return m;
        }

        public void FlipFaces()
        {
            for (int i = 0; i < numFace; i++)
            {
                // Swapping the first two indices reverses each triangle's winding, which flips the
                // face normals and the culling side.
                int j = cpu_inds[i * 3 + 0];
                cpu_inds[i * 3 + 0] = cpu_inds[i * 3 + 1];
                cpu_inds[i * 3 + 1] = j;
            }
        }

        public void Append(Mesh m)
        {
            // The new totals are computed up front, but numFace and numPnts keep their old values
            // until the end. The index offset and the bounds' firstFace below depend on those old
            // values.
            int numP = m.numPnts + numPnts;
            int numF = m.numFace + numFace;

            if(boundingSpheres==null)
            {
                boundingSpheres = new List<Bounds>(512);
                // On the first append, the mesh's own sphere is recorded as covering faces
                // 0..numFace so its existing faces stay covered.
                if (localBounds.Radius > 0.0f)
                {
                    boundingSpheres.Add(new Bounds(localBounds, 0, numFace));
                }
            }

            if (m.localBounds.Radius <= 0.0f) m.CalculateLocalBounds();
            // A mesh whose bound is under 0.001 is skipped entirely, and none of its geometry is
            // added.
            if (m.localBounds.Radius < 0.001f) return;

            if(m.boundingSpheres!=null)
            {
                for(int i=0; i<m.boundingSpheres.Count; i++)
                {
                    Bounds b = new Bounds();
                    b.sphere = m.boundingSpheres[i].sphere;
                    b.firstFace = m.boundingSpheres[i].firstFace + numFace;
                    b.faceCount = m.boundingSpheres[i].faceCount + numFace;
                    boundingSpheres.Add(b);
                }
            }

            boundingSpheres.Add(new Bounds(m.localBounds, numFace, numF));
            // The overall bound grows to enclose both meshes.
            localBounds=BoundingSphere.Merge(localBounds, m.localBounds);

            cpu_pnts.AddRange(m.cpu_pnts);                      

            if (m.cpu_inds != null)
            {
                cpu_inds.AddRange(m.cpu_inds);                
                for (int i = numFace * 3; i < numF * 3; i++)
                {
                    // Appended indices are shifted by the old point count so they address m's
                    // points in their new position.
                    cpu_inds[i] += numPnts;
                }
            }

            if (m.cpu_uv != null)
            {
                cpu_uv.AddRange(m.cpu_uv);
            }

            if (m.cpu_nrml != null)
            {
                cpu_nrml.AddRange(m.cpu_nrml);
            }

            if (m.cpu_cols != null)
            {
                cpu_cols.AddRange(m.cpu_cols);
            }            

            numFace = numF;
            numPnts = numP;      
        }        

        public void CreateTriangleIntersectionStructure()
        {
            // One Triangle per index triple, in face order, so the face ranges stored in the
            // bounds index straight into this list.
            triangleList = new List<Triangle>(cpu_pnts.Count / 3);
            for (int i = 0; i < cpu_inds.Count / 3; i++)
            {
                Triangle t = new Triangle(cpu_pnts[cpu_inds[i * 3]], 
                                          cpu_pnts[cpu_inds[i * 3 + 1]], 
                                          cpu_pnts[cpu_inds[i * 3 + 2]]);
                triangleList.Add(t);
            }
        }

        public void DestroyTriangleIntersectionStructure()
        {
            triangleList = null;
        }

        public bool LineIntersects(Vector3 p0, Vector3 p1, out Vector3 isectPoint)
        {
            isectPoint = Vector3.Zero;
            Vector3 dir = (p1 - p0);
            float length = dir.Length();
            dir = Vector3.Normalize(dir);

            Ray r = new Ray(p0, dir);

            // Requires CreateTriangleIntersectionStructure first. Sphere hits farther along the
            // ray than the segment length are skipped.
            if (boundingSpheres != null)
            {
                for (int i = 0; i < boundingSpheres.Count; i++)
                {
                    float dist = 0.0f;
                    bool intersect = BoundingSphere.Intersects(boundingSpheres[i].sphere, r, out dist);
                    if (intersect && dist < length)
                    {
                        for (int j = boundingSpheres[i].firstFace; j < boundingSpheres[i].faceCount; j++)
                        {
                            if (triangleList[j].LineIntersect(p0, p1, out isectPoint))
                            {
                                dist = Vector3.Distance(p0, isectPoint);
                                if (dist < length)
                                {
                                    return true;
                                }
                            }
                        }
                    }

                 }
                return false;
            }

            for (int i = 0; i < triangleList.Count; i++)
            {
                if (triangleList[i].LineIntersect(p0, p1, out isectPoint))
                {
                    float dist = Vector3.Distance(p0, isectPoint);
                    if (dist < length)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        public bool SphereCollides(Vector3 p0, Vector3 p1, float collisionRadius)
        {            
            Vector3 dir = (p1 - p0);
            float length = dir.Length();
            // The allowed distance is extended by the collision diameter, so hits up to 2*radius
            // past p1 still count.
            length += collisionRadius * 2.0f;

            dir = Vector3.Normalize(dir);

            Ray r = new Ray(p0, dir);

            if (boundingSpheres != null)
            {
                for (int i = 0; i < boundingSpheres.Count; i++)
                {
                    float dist = 0.0f;
                    bool intersect = BoundingSphere.Intersects(boundingSpheres[i].sphere, r, out dist);
                    if (intersect && dist < length)
                    {
                        for (int j = boundingSpheres[i].firstFace; j < boundingSpheres[i].faceCount; j++)
                        {
                            Vector3 isectPoint = Vector3.Zero;
                            if (triangleList[j].LineIntersect(p0, p1, out isectPoint))
                            {
                                dist = Vector3.Distance(p0, isectPoint);
                                if (dist < length)
                                {
                                    return true;
                                }
                            }
                        }
                    }

                }
                return false;
            }
            Vector3 isectPoint2 = Vector3.Zero;
            for (int i = 0; i < triangleList.Count; i++)
            {
                if (triangleList[i].LineIntersect(p0, p1, out isectPoint2))
                {
                    float dist = Vector3.Distance(p0, isectPoint2);
                    if (dist < length)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        public float MinDistance(Vector3 p0)
        {
            float dist = 1000000000000.0f;

            for (int i = 0; i < numPnts; i++)
            {
                Vector3 p1 = cpu_pnts[i];
                float d = (p1 - p0).LengthSquared();
                if (d < dist)
                {
                    dist = d;
                }
            }

            // The value returned is the squared distance to the nearest vertex, not the distance
            // to the surface.
            return dist;
        }

        public void Dispose()
        {
            numPnts = 0;
            numFace = 0;

            // Empty bindings have a null Buffer and are skipped.
            if (nullBinding != null)
            {
                foreach (VertexBufferBinding binding in nullBinding)
                {
                    if (binding.Buffer != null)
                    {
                        binding.Buffer.Dispose();
                    }
                }
                nullBinding = null;
            }

            if(bindings!=null)
            {
                foreach(VertexBufferBinding binding in bindings)
                {
                    if(binding.Buffer!=null)
                    {
                        binding.Buffer.Dispose();
                    }                    
                }
                bindings = null;
            }

            if(pnts!=null) pnts.Dispose();
            if(inds!=null) inds.Dispose();
            if(uv!=null) uv.Dispose();
            if(nrml!=null) nrml.Dispose();
            if(cols!=null) cols.Dispose();
            if(layout!=null) layout.Dispose();

            pnts = null;
            inds = null;
            uv = null;
            cols = null;
            nrml = null;
            layout = null;

            cpu_pnts = null;
            cpu_uv = null;
            cpu_inds = null;
            cpu_nrml = null;
            cpu_cols = null;

            triangleList = null;
        }

        public void GetBounds(out Vector3 min, out Vector3 max)
        {
            // Once a bound exists, the box returned is the cube around the sphere, not the tight
            // point extents.
            if (localBounds.Radius > 0.0f)
            {
                min.X = localBounds.Center.X - localBounds.Radius;
                min.Y = localBounds.Center.Y - localBounds.Radius;
                min.Z = localBounds.Center.Z - localBounds.Radius;

                max.X = localBounds.Center.X + localBounds.Radius;
                max.Y = localBounds.Center.Y + localBounds.Radius;
                max.Z = localBounds.Center.Z + localBounds.Radius;
                return;
            }

            min = max = cpu_pnts[0];
            for (int i = 1; i < numPnts; i++)
            {
                min = Vector3.Minimize(min, cpu_pnts[i]);
                max = Vector3.Maximize(max, cpu_pnts[i]);
            }

            Vector3 center = min + (max - min) * 0.5f;
            float radius = Vector3.Distance(min, max);
            // The computed sphere is cached, so later calls take the cube path above.
            localBounds = new BoundingSphere(center, radius);
        }

        public void Translate(float x, float y, float z)
        {
            Vector3 v = new Vector3(x, y, z);

            if(boundingSpheres!=null)
            {
                for(int i=0; i<boundingSpheres.Count; i++)
                {
                    boundingSpheres[i].sphere.Center = Vector3.Add(boundingSpheres[i].sphere.Center, v);
                }
            }

            localBounds.Center = Vector3.Add(localBounds.Center, v);

            for (int i=0; i<numPnts; i++)                            
            {
                cpu_pnts[i] = cpu_pnts[i] + v;   
            }
        }

        public void Transform(Matrix mat)
        {
            if(boundingSpheres!=null)
            {
                for(int i=0; i<boundingSpheres.Count; i++)
                {
                    boundingSpheres[i].Transform(mat);
                }
            }

            Vector3 v = localBounds.Center;
            localBounds.Center = new Vector3(v.X * mat.M11 + v.Y * mat.M21 + v.Z * mat.M31 + mat.M41,
                                        v.X * mat.M12 + v.Y * mat.M22 + v.Z * mat.M32 + mat.M42,
                                        v.X * mat.M13 + v.Y * mat.M23 + v.Z * mat.M33 + mat.M43);
            Vector3 scale = localBounds.Radius * new Vector3(new Vector3(mat.M11, mat.M12, mat.M13).Length(),
                                                             new Vector3(mat.M21, mat.M22, mat.M23).Length(),
                                                             new Vector3(mat.M31, mat.M32, mat.M33).Length());
            localBounds.Radius = scale.X;
            if (localBounds.Radius < scale.Y) localBounds.Radius = scale.Y;
            if (localBounds.Radius < scale.Z) localBounds.Radius = scale.Z;

            for (int i = 0; i < numPnts; i++)
            {
                v = cpu_pnts[i];
                cpu_pnts[i] = new Vector3(v.X * mat.M11 + v.Y * mat.M21 + v.Z * mat.M31 + mat.M41,
                                            v.X * mat.M12 + v.Y * mat.M22 + v.Z * mat.M32 + mat.M42,
                                            v.X * mat.M13 + v.Y * mat.M23 + v.Z * mat.M33 + mat.M43);

                // Normals use only the upper 3x3 with no translation and are not renormalised, so
                // a scaling matrix changes their length. cpu_nrml must have at least numPnts
                // entries.
                v = cpu_nrml[i];
                cpu_nrml[i] = new Vector3(v.X * mat.M11 + v.Y * mat.M21 + v.Z * mat.M31,
                                            v.X * mat.M12 + v.Y * mat.M22 + v.Z * mat.M32,
                                            v.X * mat.M13 + v.Y * mat.M23 + v.Z * mat.M33);

            }
        }

        public void Scale(float scale)
        {
            if(boundingSpheres!=null)
            {
                for(int i=0; i<boundingSpheres.Count; i++)
                {
                    boundingSpheres[i].sphere.Center *= scale;
                    boundingSpheres[i].sphere.Radius *= scale;
                }
            }

            // The centres scale about the origin with the points.
            localBounds.Center *= scale;
            localBounds.Radius *= scale;

            for (int i = 0; i < numPnts; i++)
            {
                cpu_pnts[i] *= scale;
            }
        }

        public void Scale(float sx, float sy, float sz)
        {
            float s = sx;
            if(sy>s) s=sy;
            if(sz>s) s=sz;

            // The radii grow by the largest factor so they still cover the scaled points, and the
            // centres scale with the points.
            Vector3 c = localBounds.Center;
            localBounds.Center = new Vector3(c.X * sx, c.Y * sy, c.Z * sz);
            localBounds.Radius *= s;
            if(boundingSpheres!=null)
            {
                for(int i=0; i<boundingSpheres.Count; i++)
                {
                    c = boundingSpheres[i].sphere.Center;
                    boundingSpheres[i].sphere.Center = new Vector3(c.X * sx, c.Y * sy, c.Z * sz);
                    boundingSpheres[i].sphere.Radius *= s;
                }
            }
            
            for (int i = 0; i < numPnts; i++)
            {
                Vector3 v = cpu_pnts[i];
                v.X *= sx;
                v.Y *= sy;
                v.Z *= sz;
                cpu_pnts[i] = v;
            }
        }
        
        public void Color(float r, float g, float b, float a)
        {
            Vector4 col = new Vector4(r, g, b, a);            
            // Replaces any existing colours with one value per point.
            cpu_cols.Clear();
            for (int i = 0; i < numPnts; i++)
            {
                cpu_cols.Add(col);
            }
        }

        public void Rotate90Y()
        {
            for (int i = 0; i < numPnts; i++)
            {
                Vector3 v = cpu_pnts[i];
                // Swapping X and Z mirrors the mesh as well as turning it, so faces keep their
                // index order but reverse their apparent winding.
                float t = v.X;
                v.X = v.Z;
                v.Z = t;
                cpu_pnts[i] = v;
            }

            // The normals and the cached bound centres swap with the points.
            for (int i = 0; i < cpu_nrml.Count; i++)
            {
                cpu_nrml[i] = new Vector3(cpu_nrml[i].Z, cpu_nrml[i].Y, cpu_nrml[i].X);
            }
            localBounds.Center = new Vector3(localBounds.Center.Z, localBounds.Center.Y, localBounds.Center.X);
            if (boundingSpheres != null)
            {
                foreach (Bounds b in boundingSpheres)
                {
                    b.sphere.Center = new Vector3(b.sphere.Center.Z, b.sphere.Center.Y, b.sphere.Center.X);
                }
            }
        }

        public void Center()
        {
            Vector3 v = localBounds.Center;            
            // Moves the bound's centre to the origin; this uses the cached bound, not a new point
            // scan.
            Translate(-v.X, -v.Y, -v.Z);
        }

        public Vector3 CenterPoint()
        {
            return localBounds.Center;
        }
                
        public void AlignToYAxis()
        {
            Vector3 minv, maxv;
            // Zeroing the radius forces GetBounds to rescan the points. The mesh is then lifted so
            // its lowest Y is 0.
            localBounds.Radius = 0.0f;
            GetBounds(out minv, out maxv);
            Translate(0, -minv.Y, 0);
        }
        
        public void InitGpuBuffers(SlimDX.Direct3D11.Device device, EffectTechnique technique)
        {
            int numStreams = 0;

            if (cpu_inds != null && inds == null)
            {
                DataStream data = new DataStream(cpu_inds.ToArray(), true, false);
                inds = new Buffer(device, data, new BufferDescription(numFace * 3 * sizeof(int), ResourceUsage.Default,
                                            BindFlags.IndexBuffer, CpuAccessFlags.None, ResourceOptionFlags.None, sizeof(int)));
                data.Close();
                // Index data now lives only on the GPU.
                cpu_inds = null;
            }

            if(cpu_pnts.Count>0 && pnts==null)
            {
                DataStream stream = new DataStream(cpu_pnts.ToArray(), true, false);
                // 12 bytes per float3 position. For example, 4 points give a 48-byte buffer.
                pnts = new Buffer(device, stream, new BufferDescription(numPnts * 3 * 4, ResourceUsage.Default, BindFlags.VertexBuffer,
                                                CpuAccessFlags.None, ResourceOptionFlags.None, 3 * 4));
                stream.Close();
                cpu_pnts = null;
                numStreams++;
            }

            if(cpu_uv.Count>0 && uv==null)
            {
                DataStream stream = new DataStream(cpu_uv.ToArray(), true, false);
                uv = new Buffer(device, stream, new BufferDescription(numPnts * 2*4, ResourceUsage.Default, BindFlags.VertexBuffer,
                                                CpuAccessFlags.None, ResourceOptionFlags.None, 2 * 4));
                stream.Close();
                cpu_uv = null;
                numStreams++;
            }

            if(cpu_nrml.Count>0 && nrml==null)
            {
                DataStream stream = new DataStream(cpu_nrml.ToArray(), true, false);
                nrml = new Buffer(device, stream, new BufferDescription(numPnts * 3 * 4, ResourceUsage.Default, BindFlags.VertexBuffer,
                                                CpuAccessFlags.None, ResourceOptionFlags.None, 3 * 4));
                stream.Close();
                cpu_nrml = null;
                numStreams++;
            }

            if (cpu_cols.Count > 0 && cols == null)
            {
                DataStream stream = new DataStream(cpu_cols.ToArray(), true, false);
                cols = new Buffer(device, stream, new BufferDescription(numPnts * 4 * 4, ResourceUsage.Default, BindFlags.VertexBuffer,
                                                CpuAccessFlags.None, ResourceOptionFlags.None, 16));
                stream.Close();
                cpu_cols = null;
                numStreams++;
            }

            if(numStreams>0)
            {
                elements=new InputElement[numStreams];
                bindings = new VertexBufferBinding[numStreams];
                int j=0;

                if(pnts!=null) 
                {
                    // Each stream goes into its own input slot j, matching its binding index. The
                    // order is position, texcoord, normal, colour, for whichever streams exist.
                    elements[j]=new InputElement("POSITION", 0, Format.R32G32B32_Float, 0, j);
                    bindings[j]=new VertexBufferBinding(pnts, 3*4, 0);
                    j++;
                }

                if(uv!=null) 
                {
                    elements[j]=new InputElement("TEXCOORD", 0, Format.R32G32_Float, 0, j);
                    bindings[j]=new VertexBufferBinding(uv, 2*4, 0);                    
                    j++;
                }

                if(nrml!=null) 
                {
                    elements[j]=new InputElement("NORMAL", 0, Format.R32G32B32_Float, 0, j);
                    bindings[j]=new VertexBufferBinding(nrml, 3*4, 0);
                    j++;
                }

                if(cols!=null) 
                {
                    elements[j]=new InputElement("COLOR", 0, Format.R32G32B32A32_Float, 0, j);
                    bindings[j]=new VertexBufferBinding(cols, 4*4, 0);
                    j++;
                }

                // The layout is validated against pass 0's input signature, so that pass must
                // accept exactly these semantics.
                layout = new InputLayout(device, technique.GetPassByIndex(0).Description.Signature, elements);
            }

            gpuBuffersInitialized = true;                       
            // After upload, the per-part bounds are dropped and the CPU lists are nulled.
            // Intersection, Transform, Append and the particle builders need their data before
            // this call.
            boundingSpheres = null;
        }

        void Draw(ref SlimDX.Direct3D11.Device device, Effect effect, EffectTechnique technique, ConstantBuffer uniforms, Texture tex=null, Texture tex2=null, 
                                                                                                Texture tex3 = null, Texture tex4 = null, 
                                                                                                Texture tex5 = null, int numFaces = -1)
        {
            if(gpuBuffersInitialized==false)
            {
                InitGpuBuffers(device, technique);
            }

            if(tex!=null) effect.GetVariableByName("tex").AsResource().SetResource(tex.TexView);
            if(tex2!=null) effect.GetVariableByName("tex2").AsResource().SetResource(tex2.TexView);
            if (tex3 != null) effect.GetVariableByName("tex3").AsResource().SetResource(tex3.TexView);
            if (tex4 != null) effect.GetVariableByName("tex4").AsResource().SetResource(tex4.TexView);
            if (tex5 != null) effect.GetVariableByName("tex5").AsResource().SetResource(tex5.TexView);
            
            device.ImmediateContext.InputAssembler.InputLayout = layout;
            device.ImmediateContext.InputAssembler.PrimitiveTopology = SlimDX.Direct3D11.PrimitiveTopology.TriangleList;
            device.ImmediateContext.InputAssembler.SetIndexBuffer(inds, Format.R32_UInt, 0);
            device.ImmediateContext.InputAssembler.SetVertexBuffers(0, bindings);                                                

            Buffer uniformBuffer;
            long size = System.Runtime.InteropServices.Marshal.SizeOf(uniforms.GetType());
            using(DataStream uniformStream=new DataStream(size, true, true))
            {                
                uniformStream.Write(uniforms);
                uniformStream.Position = 0;

                int sizeInBytes = System.Runtime.InteropServices.Marshal.SizeOf(typeof(ConstantBuffer));
                BufferDescription constantBufferDesc = new BufferDescription(
                sizeInBytes,
                ResourceUsage.Default, BindFlags.ConstantBuffer, CpuAccessFlags.None, ResourceOptionFlags.None, 0);

                uniformBuffer = new Buffer(device, uniformStream, constantBufferDesc);
            }
            
            // Apply comes before SetConstantBuffer, so slot 0 holds this per-draw buffer rather
            // than one bound by the pass.
            technique.GetPassByIndex(0).Apply(device.ImmediateContext);

            device.ImmediateContext.VertexShader.SetConstantBuffer(uniformBuffer, 0);
            device.ImmediateContext.PixelShader.SetConstantBuffer(uniformBuffer, 0);                   
            // The buffer is created for every draw and released right after it is bound.
            uniformBuffer.Dispose();

            if (numFaces == -1)
            {
                device.ImmediateContext.DrawIndexed(numFace * 3, 0, 0);
            }
            else
            {
                // A requested face count is clamped to the mesh's face count.
                numFaces = numFaces > numFace ? numFace : numFaces;
                device.ImmediateContext.DrawIndexed(numFaces * 3, 0,0);
            }

            // Buffers are unbound after the draw. nullBinding holds four empty bindings, one for
            // each stream a mesh can have.
            device.ImmediateContext.InputAssembler.SetIndexBuffer(null, Format.Unknown, 0);
            device.ImmediateContext.InputAssembler.SetVertexBuffers(0, nullBinding);

            if(tex!=null) effect.GetVariableByName("tex").AsResource().SetResource(null);
            if(tex2!=null) effect.GetVariableByName("tex2").AsResource().SetResource(null);
            if (tex3 != null) effect.GetVariableByName("tex3").AsResource().SetResource(null);
            if (tex4 != null) effect.GetVariableByName("tex4").AsResource().SetResource(null);
            if (tex5 != null) effect.GetVariableByName("tex5").AsResource().SetResource(null);
        }
                
        public void DrawMesh(RenderContext ctx, Effect effect, EffectTechnique technique, Texture tex, Matrix modelView)
        {
            ConstantBuffer uniforms;
            ctx.defaultConstants(out uniforms, ref modelView);
            Draw(ref ctx.d3d, effect, technique, uniforms, tex);
        }

        public void DrawPostProcess(RenderContext ctx, Effect effect, EffectTechnique technique, 
                                Texture tex1, Texture tex2, Texture tex3, Texture tex4, Texture tex5)
        {
            ConstantBuffer uniforms;
            Matrix modelView= Matrix.Identity;
            ctx.defaultConstants(out uniforms, ref modelView);
            Draw(ref ctx.d3d, effect, technique, uniforms, tex1, tex2, tex3, tex4, tex5);
        }
                
        public void DrawParticles(RenderContext ctx, Effect effect, EffectTechnique technique, Texture tex, Matrix modelView, float time, float amp)
        {
            ConstantBuffer uniforms;
            ctx.defaultConstants(out uniforms, ref modelView);
            
            Matrix m = modelView;
            // The inverse model-view's rows 0 and 1 are the camera's right and up axes in model
            // space, which the shader uses to face the billboards toward the viewer.
            m.Invert();

            uniforms.billUp = m.get_Rows(1);
            uniforms.billRight = m.get_Rows(0);
            uniforms.timeAmpRtwRth = new Vector4(time, amp, ctx.rtw, ctx.rth);            
            Draw(ref ctx.d3d, effect, technique, uniforms, tex);
        }

        public void DrawParticleRange(RenderContext ctx, Effect effect, EffectTechnique technique, Texture tex, Matrix modelView, float time, float amp, int numParticles)
        {
            ConstantBuffer uniforms;
            ctx.defaultConstants(out uniforms, ref modelView);

            Matrix m = modelView;
            m.Invert();

            uniforms.billUp = m.get_Rows(1);
            uniforms.billRight = m.get_Rows(0);
            uniforms.timeAmpRtwRth = new Vector4(time, amp, ctx.rtw, ctx.rth);

            // Each particle is 2 faces, so the count is clamped to numFace/2 and doubled for Draw.
            if (numParticles > numFace / 2)
            {
                numParticles = numFace / 2;
            }
            Draw(ref ctx.d3d, effect, technique, uniforms, tex, null, null, null, null, numParticles*2);
        }

        public void Load(string baseName)
        {
            string pntsFileName = baseName + ".pnts";
            string faceFileName = baseName + ".face";
            string uvFileName = baseName + ".uv";
            string nrmlFileName = baseName + ".nrml";

            FileStream fs = new FileStream(pntsFileName, FileMode.Open, FileAccess.Read);
            BinaryReader br = new BinaryReader(fs);

            // Each file starts with a 32-bit count followed by raw floats: 3 per point, 3 ints per
            // face, 3 per normal and 2 per uv. The counts in the normal and uv headers are
            // skipped, and numPnts is used instead.
            numPnts = br.ReadInt32(); 
            for (int i = 0; i < numPnts; i++)
            {
                cpu_pnts.Add(new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle()));
            }

            br.Close(); br.Dispose(); fs.Dispose();

            if (System.IO.File.Exists(faceFileName))
            {
                fs = new FileStream(faceFileName, FileMode.Open, FileAccess.Read);
                br = new BinaryReader(fs);
                numFace = br.ReadInt32();
                for (int i = 0; i < numFace * 3; i++)
                {
                    cpu_inds.Add(br.ReadInt32());
                }
                br.Close(); br.Dispose();
            }
            fs.Dispose();

            if (System.IO.File.Exists(nrmlFileName))
            {
                fs = new FileStream(nrmlFileName, FileMode.Open, FileAccess.Read);
                br = new BinaryReader(fs);
                br.ReadUInt32();

                for (int i = 0; i < numPnts; i++)
                {
                    cpu_nrml.Add(new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle()));
                }
                br.Close(); br.Dispose();
            }
            fs.Dispose();

            if (System.IO.File.Exists(uvFileName))
            {
                fs = new FileStream(uvFileName, FileMode.Open, FileAccess.Read);
                br = new BinaryReader(fs);
                br.ReadUInt32();

                for (int i = 0; i < numPnts; i++)
                {
                    cpu_uv.Add(new Vector2(br.ReadSingle(), br.ReadSingle()));
                }
                br.Close(); br.Dispose();
            }

            // Every loaded vertex gets white, so the colour stream always matches numPnts.
            Color(1, 1, 1, 1);
                                   
            fs.Dispose();

            // Needs at least one point.
            CalculateLocalBounds();
        }
    }
}
