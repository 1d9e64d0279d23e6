using MelonLoader;
using UnityEngine;
using System.Collections.Generic;

namespace Camerium
{
    /// <summary>
    /// builds a combined mesh out of rings and segment grids, that way the whole helmet or belt is one object instead of a pile of child cubes
    /// </summary>
    public class MeshKit
    {
        /// <summary>
        /// The delegate gets the vertex position with the box centre already added, plus a unit
        /// direction, and returns that vertex's UV.
        /// </summary>
        public delegate Vector2 UVFn(Vector3 localPos, Vector3 normal); // net edge uvs depend on which edge a vertex sits on 

        readonly List<Vector3> _v = new List<Vector3>();
        readonly List<Vector2> _u = new List<Vector2>();
        readonly List<int> _t = new List<int>();

        int Add(Vector3 p, Vector2 uv) { _v.Add(p); _u.Add(uv); return _v.Count - 1; }

        /// <summary>one triangle, flipped if its winding disagrees with the direction it should face 
        /// which lets callers just say "this quad faces out" without caring about authoring order</summary>
        void Tri(int a, int b, int c, Vector3 outward)
        {
            Vector3 n = Vector3.Cross(_v[b] - _v[a], _v[c] - _v[a]);
            // Zero-area triangles are dropped. They come from rim rows that collapse together,
            // such as a radius equal to the half size, which gives two identical middle
            // coordinates.
            if (n.sqrMagnitude < 1e-16f) return;
            // Swapping b and c reverses the winding so the front face points along outward.
            if (Vector3.Dot(n, outward) < 0f) { _t.Add(a); _t.Add(c); _t.Add(b); }
            else { _t.Add(a); _t.Add(b); _t.Add(c); }
        }

        /// <summary>
        /// Split along the a-c diagonal. Both halves are checked against the same outward
        /// direction.
        /// </summary>
        void Quad(int a, int b, int c, int d, Vector3 outward) { Tri(a, b, c, outward); Tri(a, c, d, outward); }

        /// <summary>sample positions across one axis of a rounded box, the flat middle plus quarter-turns of a rim at each end</summary>
        static float[] Coords(float h, float r, int seg)
        {
            r = Mathf.Min(r, h);
            var l = new List<float>();
            // Runs from -h to -(h-r) along a quarter circle. For example, h=1, r=0.25, seg=2 gives
            // -1, -0.927, -0.75, then the second loop mirrors it as 0.75, 0.927, 1.
            for (int i = 0; i <= seg; i++) l.Add(-(h - r) - r * Mathf.Cos(i / (float)seg * Mathf.PI * 0.5f));
            for (int i = seg; i >= 0; i--) l.Add(h - r + r * Mathf.Cos(i / (float)seg * Mathf.PI * 0.5f));
            return l.ToArray();
        }

        /// <summary>rounded box by convex decomposition, flat middle plus quarter-turns of a rim at each end on every axis</summary>
        public void RoundedBox(Vector3 c, Vector3 size, float r, int seg, UVFn uv)
        {
            Vector3 hs = size * 0.5f;
            // The radius can't exceed the smallest half extent, or the inner box below would turn
            // inside out.
            r = Mathf.Min(r, Mathf.Min(hs.x, Mathf.Min(hs.y, hs.z)));
            for (int s = 0; s < 3; s++)
            {
                // The two axes that span the face, taken in cyclic order.
                int u = (s + 1) % 3, w = (s + 2) % 3;
                var xs = Coords(hs[u], r, seg);
                var zs = Coords(hs[w], r, seg);
                for (int sn = -1; sn <= 1; sn += 2)
                {
                    int[,] idx = new int[xs.Length, zs.Length];
                    for (int i = 0; i < xs.Length; i++) for (int k = 0; k < zs.Length; k++)
                    {
                        // A grid point on the flat face plane, before rounding.
                        Vector3 pp = Vector3.zero; pp[s] = sn * hs[s]; pp[u] = xs[i]; pp[w] = zs[k];
                        // The nearest point on the inner box, which is shrunk by r on every side.
                        Vector3 snap = new Vector3(
                            Mathf.Clamp(pp.x, -(hs.x - r), hs.x - r),
                            Mathf.Clamp(pp.y, -(hs.y - r), hs.y - r),
                            Mathf.Clamp(pp.z, -(hs.z - r), hs.z - r));
                        Vector3 dir = pp - snap;
                        Vector3 n;
                        if (dir.sqrMagnitude > 1e-12f) n = dir.normalized;
                        else { n = Vector3.zero; n[s] = sn; }
                        // Pushes the point to distance r from the inner box. At a face's rim the
                        // offset runs at 45°, so each face covers half of every edge's quarter
                        // turn and meets its neighbour there.
                        Vector3 p = snap + n * r;
                        idx[i, k] = Add(c + p, uv(c + p, n));
                    }
                    for (int i = 0; i < xs.Length - 1; i++) for (int k = 0; k < zs.Length - 1; k++)
                    {
                        int a = idx[i, k], b = idx[i + 1, k], cc = idx[i + 1, k + 1], d = idx[i, k + 1];
                        Vector3 avg = (_v[a] + _v[b] + _v[cc] + _v[d]) * 0.25f;
                        // Quad centre minus box centre points outward because the box is convex.
                        Quad(a, b, cc, d, avg - c);
                    }
                }
            }
        }

        /// <summary>sweep a circle along a 3d path, used for the helmet band, the path is the lower edge of the shell and
        /// the ring at each point goes around perpendicular to the direction it is heading, with a fixed cross-plane normal
        /// so the band stays vertical front and back instead of twisting where the path turns</summary>
        public void Tube(IList<Vector3> path, float rad, int sides, Vector3 planeN, UVFn uv)
        {
            int n = path.Count;
            int[,] idx = new int[n, sides + 1];
            for (int i = 0; i < n; i++)
            {
                // Central difference for the heading, one-sided at the two ends.
                Vector3 tan = path[Mathf.Min(i + 1, n - 1)] - path[Mathf.Max(i - 1, 0)];
                // The ring lies in the plane of planeN and this sideways vector. A heading
                // parallel to planeN leaves it with no width.
                tan = Vector3.Cross(tan.normalized, planeN);
                Vector3 binorm = tan.normalized;
                // sides+1 vertices, so the last one repeats the first position and the UV seam
                // gets its own column.
                for (int k = 0; k <= sides; k++)
                {
                    float a = k / (float)sides * Mathf.PI * 2f;
                    Vector3 dir = planeN * Mathf.Cos(a) + binorm * Mathf.Sin(a);
                    Vector3 p = path[i] + dir * rad;
                    idx[i, k] = Add(p, uv(p, dir));
                }
            }
            // A path with fewer than two points adds vertices but no faces.
            for (int i = 0; i < n - 1; i++)
            {
                Vector3 segC = (path[i] + path[i + 1]) * 0.5f;
                for (int k = 0; k < sides; k++)
                {
                    int a = idx[i, k], b = idx[i + 1, k], cc = idx[i + 1, k + 1], d = idx[i, k + 1];
                    Vector3 avg = (_v[a] + _v[b] + _v[cc] + _v[d]) * 0.25f;
                    Quad(a, b, cc, d, avg - segC);
                }
            }
        }

        /// <summary>revolve a 2d profile (radius, height) around an axis, used for the top of the helmet</summary>
        public void Lathe(Vector3 origin, Vector3 axis, IList<Vector2> profile, int sides, UVFn uv)
        {
            axis.Normalize();
            // The helper axis is swapped when the axis is close to up, so the cross product never
            // vanishes.
            Vector3 x = Vector3.Cross(axis, Mathf.Abs(axis.y) < 0.9f ? Vector3.up : Vector3.right).normalized;
            Vector3 z = Vector3.Cross(axis, x);
            int n = profile.Count;
            int[,] idx = new int[n, sides + 1];
            for (int i = 0; i < n; i++)
            {
                Vector2 prev = profile[Mathf.Max(i - 1, 0)], next = profile[Mathf.Min(i + 1, n - 1)];
                Vector2 tan = next - prev;
                // The tangent turned clockwise. The profile has to run with the outside on its
                // right. For example, (1,0) to (0,1) gives outN (0.707,0.707), pointing out and
                // up.
                Vector2 outN = new Vector2(tan.y, -tan.x).normalized;
                for (int k = 0; k <= sides; k++)
                {
                    float a = k / (float)sides * Mathf.PI * 2f;
                    Vector3 dir = x * Mathf.Cos(a) + z * Mathf.Sin(a);
                    Vector3 p = origin + axis * profile[i].y + dir * profile[i].x;
                    Vector3 nn = (dir * outN.x + axis * outN.y).normalized;
                    idx[i, k] = Add(p, uv(p, nn));
                }
            }
            for (int i = 0; i < n - 1; i++)
            {
                Vector2 segN = profile[i + 1] - profile[i];
                Vector2 outN = new Vector2(segN.y, -segN.x);
                for (int k = 0; k < sides; k++)
                {
                    // Outward is sampled at the quad's middle angle.
                    float a = (k + 0.5f) / sides * Mathf.PI * 2f;
                    Vector3 dir = x * Mathf.Cos(a) + z * Mathf.Sin(a);
                    Vector3 outward = dir * outN.x + axis * outN.y;
                    Quad(idx[i, k], idx[i + 1, k], idx[i + 1, k + 1], idx[i, k + 1], outward);
                }
            }
        }

        /// <summary>bake the collected vertices into a mesh that survives unused-asset unloads</summary>
        public Mesh Build(string name)
        {
            var m = new Mesh { name = name };
            // 16-bit indices stop at 65535, so bigger meshes switch to 32-bit.
            if (_v.Count > 65000) m.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            m.vertices = _v.ToArray();
            m.uv = _u.ToArray();
            m.triangles = _t.ToArray();
            // Normals come from the triangles. The normals passed to the UV callback are not
            // stored.
            m.RecalculateNormals();
            m.RecalculateBounds();
            // The mesh outlives unused-asset unloads, so whoever owns it has to destroy it. The
            // lists are never cleared, so a second Build also contains the earlier geometry.
            m.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return m;
        }

        /// <summary>put a mesh in the world with a material, shadowless since it is one low contrast piece of plastic</summary>
        public static GameObject Spawn(string name, Transform parent, Mesh mesh, Material mat)
        {
            var go = new GameObject(name);
            // false keeps the child at the parent's origin.
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            return go;
        }
    }
}
