/*
 * Collects quads into vertex, UV and index lists, with four vertices and two triangles each. It
 * bakes them into one static mesh object, or into several split by ground grid cell when the batch
 * is large. Box, Beam and Sphere are built from Quad and first report their bounds to the optional
 * Solid callback. Baked normals are recalculated, then replaced per vertex from smoothNormals.
 * BakeSpatial relies on every four consecutive vertices forming one quad.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace FentaTra
{
/// One static piece of track or scenery = one GameObject + Mesh.

public sealed class MeshBatch
{
    readonly List<Vector3> v = new();
    readonly List<Vector2> uv = new();
    readonly List<int> t = new();
    readonly Dictionary<int, Vector3> smoothNormals = new();
    public int VertexCount => v.Count;

    /// <summary>
    /// Overrides the normals of the last four vertices, so call it right after the Quad, passing
    /// normals in that Quad's corner order.
    /// </summary>
    public void SmoothLatest(Vector3 a, Vector3 b, Vector3 c, Vector3 d)
    {
        int o = v.Count - 4;
        smoothNormals[o] = a; smoothNormals[o + 1] = b;
        smoothNormals[o + 2] = c; smoothNormals[o + 3] = d;
    }

    public void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector2 ua, Vector2 ub, Vector2 uc, Vector2 ud)
    {
        int o = v.Count;
        v.AddRange(new[] { a, b, c, d });
        uv.AddRange(new[] { ua, ub, uc, ud });
        t.AddRange(new[] { o, o + 1, o + 2, o, o + 2, o + 3 });
    }
    public void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d) => Quad(a, b, c, d, Vector2.zero, Vector2.right, Vector2.one, Vector2.up);

    public void Box(Vector3 p, Vector3 size) => Box(p, size, Quaternion.identity);

    /// <summary>Centre p, full size, world rotation rot.</summary>
    public void Box(Vector3 p, Vector3 size, Quaternion rot)
    {
        Solid?.Invoke(p, size, rot);
        var c = new Vector3[8];
        for (int i = 0; i < 8; i++)
            c[i] = p + rot * new Vector3(((i & 1) == 0 ? -.5f : .5f) * size.x, ((i & 2) == 0 ? -.5f : .5f) * size.y, ((i & 4) == 0 ? -.5f : .5f) * size.z);
        Quad(c[0], c[2], c[3], c[1]); Quad(c[4], c[5], c[7], c[6]);
        Quad(c[0], c[4], c[6], c[2]); Quad(c[1], c[3], c[7], c[5]);
        Quad(c[2], c[6], c[7], c[3]); Quad(c[0], c[1], c[5], c[4]);
    }

    /// <summary>Rectangular tube between two points.</summary>
    public void Beam(Vector3 a, Vector3 b, float width, float depth)
    {
        // LookRotation turns local z along b - a, so the box depth, given as the distance, spans a
        // to b.
        var rot = Quaternion.LookRotation(b - a);
        Box((a + b) / 2, new Vector3(width, depth, Vector3.Distance(a, b)), rot);
    }

    public System.Action<Vector3, Vector3, Quaternion> Solid;

    public void Sphere(Vector3 p, Vector3 scale, int slices = 10, int rings = 6)
    {
        // scale is a per-axis radius, so the reported full size is twice it.
        Solid?.Invoke(p, scale * 2f, Quaternion.identity);
        for (int j = 0; j < rings; j++) for (int i = 0; i < slices; i++)
        {
            Vector3 A = SpherePoint(i, j, slices, rings), B = SpherePoint(i + 1, j, slices, rings);
            Vector3 C = SpherePoint(i + 1, j + 1, slices, rings), D = SpherePoint(i, j + 1, slices, rings);
            int baseIndex = v.Count;
            Quad(p + Vector3.Scale(A, scale), p + Vector3.Scale(B, scale), p + Vector3.Scale(C, scale), p + Vector3.Scale(D, scale));
            int sn = 0;
            foreach (var dir in new[] { A, B, C, D })
            {
                // Ellipsoid normal: divide the unit direction by scale and renormalise; with scale
                // (2,1,1), (.6,.8,0) becomes (.3,.8,0) normalised.
                smoothNormals[baseIndex + sn++] = new Vector3(dir.x / scale.x, dir.y / scale.y, dir.z / scale.z).normalized;
            }
        }
    }

    static Vector3 SpherePoint(int i, int j, int slices, int rings)
    {
        // a runs round the y axis and b runs from the +y pole at j = 0 to the -y pole at j =
        // rings, so quads in the end rings have two coincident corners.
        float a = i * Mathf.PI * 2 / slices, b = j * Mathf.PI / rings;
        return new Vector3(Mathf.Sin(b) * Mathf.Cos(a), Mathf.Cos(b), Mathf.Sin(b) * Mathf.Sin(a));
    }

    public void BakeSpatial(string name, Material mat, Transform parent, float cell = 192f)
    {
        if (v.Count < 12000) { Bake(name, mat, parent); return; }
        var sectors = new Dictionary<Vector2Int, MeshBatch>();
        for (int face = 0; face < v.Count; face += 4)
        {
            var centre = (v[face] + v[face + 1] + v[face + 2] + v[face + 3]) * .25f;
            // With cell 192, a quad centred at x 400, z -10 lands in sector (2, -1).
            var key = new Vector2Int(Mathf.FloorToInt(centre.x / cell), Mathf.FloorToInt(centre.z / cell));
            if (!sectors.TryGetValue(key, out var batch)) { batch = new MeshBatch(); sectors.Add(key, batch); }
            int baseIndex = batch.v.Count;
            batch.Quad(v[face], v[face + 1], v[face + 2], v[face + 3], uv[face], uv[face + 1], uv[face + 2], uv[face + 3]);
            for (int i = 0; i < 4; i++)
                if (smoothNormals.TryGetValue(face + i, out var sn)) batch.smoothNormals[baseIndex + i] = sn;
        }
        foreach (var item in sectors) item.Value.Bake(name + $" sector {item.Key.x},{item.Key.y}", mat, parent);
    }

    public GameObject Bake(string name, Material mat, Transform parent, bool smooth = false)
    {
        var go = new GameObject(name); go.transform.SetParent(parent, false);
        var m = new Mesh { name = name, indexFormat = IndexFormat.UInt32 };
        m.SetVertices(v); m.SetUVs(0, uv); m.SetTriangles(t, 0);
        m.RecalculateNormals();
        if (smoothNormals.Count > 0) { var n = m.normals; foreach (var item in smoothNormals) n[item.Key] = item.Value; m.normals = n; }
        // Tangents are recalculated after the normal overrides because they are derived from the
        // final normals and UVs.
        m.RecalculateTangents(); m.RecalculateBounds();
        go.AddComponent<MeshFilter>().sharedMesh = m;
        go.AddComponent<MeshRenderer>().sharedMaterial = mat;
        go.isStatic = true;
        return go;
    }
}
}
