/*
 * Adds a dark, closed cylinder mesh inside each of the car's four wheels, parented to the wheel
 * transform found by its FormulaModel.WheelNames entry. Missing wheels are skipped. Each drum is
 * built from two 64-segment cap fans and 64 side quads, then given a renderer and a
 * WheelCoreResources component that destroys the mesh and material when the drum goes away.
 */
using System.Collections.Generic;
using UnityEngine;

namespace FentaTra
{
    // Opaque closed drum filling the tyre bore of each wheel.
    public static class SolidWheelCore
    {
        public static void Install(Transform car)
        {
            for (int i = 0; i < 4; i++)
            {
                Transform wheel = car.Find(FormulaModel.WheelNames[i]);
                if (wheel == null) continue;
                // The drum's axis is local x. The first two wheel indices get half-width 0.31 ×
                // 0.42 ≈ 0.130, and the other two get 0.40 × 0.42 = 0.168.
                float half = (i < 2 ? 0.31f : 0.40f) * 0.42f;
                float radius = 0.255f;
                List<Vector3> vertices = new List<Vector3>();
                List<Vector3> normals = new List<Vector3>();
                List<int> triangles = new List<int>();
                for (int side = -1; side <= 1; side += 2)
                {
                    int centre = vertices.Count;
                    vertices.Add(new Vector3(side * half, 0f, 0f));
                    normals.Add(Vector3.right * side);
                    // Each cap has a centre vertex and 65 rim vertices, where the last repeats the
                    // first angle to close the fan. Triangles start once two rim points exist.
                    for (int s = 0; s <= 64; s++)
                    {
                        float angle = s * 2f * Mathf.PI / 64f;
                        vertices.Add(new Vector3(side * half, Mathf.Sin(angle) * radius, Mathf.Cos(angle) * radius));
                        normals.Add(Vector3.right * side);
                        if (s <= 0) continue;
                        // The two caps use opposite winding to match their opposite normals along
                        // x.
                        if (side > 0) triangles.AddRange(new[] { centre, centre + s + 1, centre + s });
                        else triangles.AddRange(new[] { centre, centre + s, centre + s + 1 });
                    }
                }
                // The side wall gets its own vertices so its normals point radially while the cap
                // vertices at the same spots keep axial normals, giving a hard edge.
                for (int s = 0; s < 64; s++)
                {
                    float a0 = s * 2f * Mathf.PI / 64f, a1 = (s + 1) * 2f * Mathf.PI / 64f;
                    int q = vertices.Count;
                    Vector3 n0 = new Vector3(0f, Mathf.Sin(a0), Mathf.Cos(a0));
                    Vector3 n1 = new Vector3(0f, Mathf.Sin(a1), Mathf.Cos(a1));
                    vertices.AddRange(new[] {
                        n0 * radius + Vector3.left * half, n1 * radius + Vector3.left * half,
                        n1 * radius + Vector3.right * half, n0 * radius + Vector3.right * half
                    });
                    normals.AddRange(new[] { n0, n1, n1, n0 });
                    triangles.AddRange(new[] { q, q + 2, q + 1, q, q + 3, q + 2 });
                }
                Mesh mesh = new Mesh();
                mesh.name = "Closed opaque wheel core";
                mesh.SetVertices(vertices); mesh.SetNormals(normals); mesh.SetTriangles(triangles, 0); mesh.RecalculateBounds();
                GameObject core = new GameObject("Opaque wheel inner drum");
                core.transform.SetParent(wheel, false);
                core.AddComponent<MeshFilter>().sharedMesh = mesh;
                core.AddComponent<MeshRenderer>().sharedMaterial = Art.Material(
                    "Solid graphite wheel core", new Color(.045f, .050f, .055f), .30f, .19f);
                // The mesh is created for this wheel alone, so this component frees it, and the
                // assigned material, when the drum is destroyed.
                core.AddComponent<WheelCoreResources>();
            }
        }
    }

    public sealed class WheelCoreResources : MonoBehaviour
    {
        void OnDestroy()
        {
            Mesh mesh = GetComponent<MeshFilter>().sharedMesh;
            Material material = GetComponent<MeshRenderer>().sharedMaterial;
            // Destroy is deferred and works in play mode, while DestroyImmediate covers edit-mode
            // teardown.
            if (Application.isPlaying) { Destroy(mesh); Destroy(material); }
            else { DestroyImmediate(mesh); DestroyImmediate(material); }
        }
    }
}
