/*
 * Reads a binary resource of named part meshes into a static cache on the first Create call and
 * builds each car from that cache. A mesh named "Part::Role" goes under a child node for its part,
 * with a material chosen by role; wheel meshes are stored relative to their hub, whose centre
 * becomes the wheel node's position. Labels, wheel cores and optional realism detail are added
 * last. SetCockpitLayer expects a root built by Create and finds its groups, including the "Driver
 * number" label, by name.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;

namespace FentaTra
{
/// Loads the packed formula car part meshes and instantiates a car with materials.

[System.Serializable] public class FormulaData { public FormulaPart[] parts; }
[System.Serializable] public class FormulaPart { public string name; public float[] vertices; public float[] normals; public float[] uv; public int[] triangles; }

public static class FormulaModel
{
    /// <summary>
    /// Wheel index order: even indices are on the -x side and indices 0 and 1 are at the front, so
    /// WheelCenter(3) gives (.95, .368, -1.42).
    /// </summary>
    public static readonly string[] WheelNames = { "WheelFL", "WheelFR", "WheelRL", "WheelRR" };
    /// <summary>
    /// Filled once and shared by every car, since each MeshFilter receives the cached mesh as its
    /// sharedMesh.
    /// </summary>
    static Dictionary<string, Mesh> meshes = new Dictionary<string, Mesh>();

    /// Hub centre of wheel i; wheel meshes are stored relative to it.
    public static Vector3 WheelCenter(int i) =>
        new Vector3(i % 2 == 0 ? -.95f : .95f, .368f, i < 2 ? 1.48f : -1.42f);

    /// Moves the cockpit parts onto the player's own layer and installs the halo.
    public static void SetCockpitLayer(Transform root, int player)
    {
        foreach (var group in new[] { "HaloPillar", "Driver number", "Driver helmet", "Mirrors" })
        {
            var part = root.Find(group);
            if (part == null) continue;
            // Includes inactive children; player 1 puts every transform in the group on layer 9.
            foreach (var transform in part.GetComponentsInChildren<Transform>(true)) transform.gameObject.layer = 8 + player;
        }
        CockpitHalo.Install(root, player);
    }

    public static GameObject Create(string team, Color color, Color accent, Transform parent)
    {
        if (meshes.Count == 0)
        {
            // Layout: a mesh count, then per mesh a byte length and UTF-8 name, vertex and index
            // counts, eight floats per vertex (position, normal, UV) and the indices. The
            // RealismLook.Enabled choice of resource is made only on this first load.
            using (var br = new BinaryReader(new MemoryStream(Resources.Load<TextAsset>(RealismLook.Enabled ? "formula_mesh_preview" : "formula_mesh").bytes)))
            {
                int n = br.ReadInt32();
                for (int i = 0; i < n; i++)
                {
                    string name = Encoding.UTF8.GetString(br.ReadBytes(br.ReadInt32()));
                    int nv = br.ReadInt32(), nt = br.ReadInt32();
                    var V = new Vector3[nv]; var N = new Vector3[nv]; var U = new Vector2[nv]; var T = new int[nt];
                    for (int k = 0; k < nv; k++)
                    {
                        V[k] = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
                        N[k] = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
                        U[k] = new Vector2(br.ReadSingle(), br.ReadSingle());
                    }
                    // Subtracting the hub centre here and setting it as the wheel node's
                    // localPosition below leaves the wheel where it was while its node origin sits
                    // on the hub.
                    for (int w = 0; w < 4; w++)
                        if (name.StartsWith(WheelNames[w] + "::"))
                            for (int k = 0; k < nv; k++) V[k] -= WheelCenter(w);
                    for (int k = 0; k < nt; k++) T[k] = br.ReadInt32();
                    var m = new Mesh { name = name, indexFormat = IndexFormat.UInt32 };
                    m.vertices = V; m.normals = N; m.uv = U; m.triangles = T; m.RecalculateBounds();
                    meshes.Add(name, m);
                }
            }
        }

        var root = new GameObject(team + " • Formula car");
        root.transform.SetParent(parent, false);

        foreach (var kv in meshes)
        {
            var mesh = kv.Value;
            // "WheelFL::Rubber" gives part WheelFL and role Rubber; a name without "::" goes under
            // Body and uses the whole name as its role.
            string[] nameParts = kv.Key.Split(new[] { "::" }, System.StringSplitOptions.None);
            string part = nameParts.Length > 1 ? nameParts[0] : "Body";
            string materialRole = nameParts[nameParts.Length - 1];
            var partNode = root.transform.Find(part);
            if (partNode == null)
            {
                partNode = new GameObject(part).transform;
                partNode.SetParent(root.transform, false);
                int w = System.Array.IndexOf(WheelNames, part);
                if (w >= 0) partNode.localPosition = WheelCenter(w);
            }

            // Defaults for roles the switch does not list: white, metallic .15, smoothness .4, no
            // texture.
            Color tint = Color.white;
            float metallic = .15f, smooth = .4f;
            string texture = null;
            switch (materialRole)
            {
                case "Papaya": tint = color; metallic = .4f; smooth = .67f; break;
                case "Carbon": tint = new Color(.65f, .65f, .65f); metallic = .35f; smooth = .45f; texture = "carbon"; break;
                case "Rubber": tint = Art.Hex("#151719"); smooth = .12f; break;
                case "Rim": tint = Art.Hex("#50565A"); metallic = .85f; smooth = .6f; break;
                case "Chrome": tint = Art.Hex("#B4BEC4"); metallic = .9f; smooth = .8f; break;
                case "Yellow": tint = Art.Hex("#E5C346"); break;
                case "Accent": tint = accent; metallic = .3f; break;
                case "Visor": tint = Art.Hex("#225466"); metallic = .9f; smooth = .95f; break;
            }
            var go = new GameObject(materialRole);
            go.transform.SetParent(partNode, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = Art.Material(materialRole, tint, metallic, smooth, texture);
        }

        // Label positions in world space, so localPosition is set again to keep the offset
        // relative to the car root wherever the parent sits.
        Art.Label("Rear wing team", team, new Vector3(0, 1.25f, -2.61f), Quaternion.identity, 0.016f, Color.white, root.transform).transform.localPosition = new Vector3(0, 1.25f, -2.61f);
        // The number follows the team's position in RaceSetup.Teams; any team outside the first
        // three gets "63".
        Art.Label("Driver number", team == RaceSetup.Teams[0] ? "4" : team == RaceSetup.Teams[1] ? "16" : team == RaceSetup.Teams[2] ? "1" : "63", new Vector3(0, .78f, 1.18f), Quaternion.Euler(90, 180, 0), 0.032f, Color.white, root.transform).transform.localPosition = new Vector3(0, .78f, 1.18f);
        SolidWheelCore.Install(root.transform);
        if (RealismLook.Enabled) RealismCarDetail.Build(root, color, accent);
        return root;
    }
}
}
