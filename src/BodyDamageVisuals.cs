/*
 * Shows chassis damage by rewriting per-car copies of the body meshes. The constructor clones each
 * direct child mesh under "Body", except the halo and cockpit parts, and builds nine hidden
 * scratch boxes. ShowCrush and Show both rebuild every vertex from the untouched originals, so
 * each call replaces the previous deformation rather than adding to it; Show also places
 * scratches. Reset swaps the source meshes back, and Dispose destroys the clones, the scratch
 * meshes, the marks object and the material.
 */
using System.Collections.Generic;
using UnityEngine;

namespace FentaTra
{
    /// <summary>Deforms the body from the actual peak chassis crush vector.</summary>
    public sealed class BodyDamageVisuals
    {
        sealed class Part
        {
            public MeshFilter filter; public Mesh source, copy;
            public Vector3[] original, vertices;
        }
        /// <summary>
        /// Each part keeps its shared source for Reset, a writable copy, the source vertices and a
        /// buffer reused on every rebuild.
        /// </summary>
        readonly List<Part> parts = new List<Part>();
        readonly GameObject marks;
        readonly Transform[] scratches = new Transform[9];
        readonly Material scuff;
        bool active;
        DamageGrade shown;
        Vector3 shownContact;

        public int DeformedParts { get { return active ? parts.Count : 0; } }

        public BodyDamageVisuals(Transform car)
        {
            Transform body = car.Find("Body");
            if (body != null) foreach (MeshFilter filter in body.GetComponentsInChildren<MeshFilter>())
            {
                if (filter.transform.parent != body || filter.name == "Continuous halo" ||
                    filter.name.Contains("cockpit") || filter.name.Contains("Cockpit")) continue;
                Mesh source = filter.sharedMesh;
                Mesh copy = UnityEngine.Object.Instantiate(source);
                copy.name = source.name + " damaged";
                // Marked dynamic because its vertices are rewritten while running.
                copy.MarkDynamic();
                parts.Add(new Part { filter = filter, source = source, copy = copy, original = source.vertices, vertices = new Vector3[source.vertexCount] });
            }
            marks = new GameObject("Body scratches and exposed carbon");
            marks.transform.SetParent(car, false);
            scuff = Art.Material("Scratched carbon", new Color(.055f, .06f, .065f), .15f, .12f);
            for (int i = 0; i < 9; i++)
            {
                MeshBatch batch = new MeshBatch(); batch.Box(Vector3.zero, Vector3.one, Quaternion.identity);
                GameObject mark = batch.Bake("Impact scratch " + i, scuff, marks.transform);
                mark.isStatic = false;
                scratches[i] = mark.transform;
            }
            marks.SetActive(false);
        }

        public void ShowCrush(CrushState crush)
        {
            // Crush below 2 mm leaves the current look unchanged.
            if (crush.Maximum < .002f) return;
            // Clearing the shown grade makes the next Show rebuild over the crush shape.
            active = true; shown = DamageGrade.None;
            foreach (Part part in parts)
            {
                for (int i = 0; i < part.vertices.Length; i++)
                {
                    Vector3 v = part.original[i];
                    // Weights ramp from 0 to 1: front over z 0.35 to 2.65, rear over z -0.8 to
                    // -2.7, sides over |x| 0.25 to 1.05. A vertex at z 1.5 has front weight 0.5,
                    // so a front crush of 0.2 moves it back 0.1.
                    float front = Mathf.Clamp01((v.z - .35f) / 2.3f), rear = Mathf.Clamp01((-v.z - .8f) / 1.9f);
                    float left = Mathf.Clamp01((-v.x - .25f) / .8f), right = Mathf.Clamp01((v.x - .25f) / .8f);
                    float fore = crush.Front * front - crush.Rear * rear, lateral = crush.Right * right - crush.Left * left;
                    v.z -= fore; v.x -= lateral;
                    // Adds a ripple whose amplitude grows with the crush but is capped at 0.075.
                    v.y += Mathf.Min(.075f, Mathf.Abs(fore) * .13f + Mathf.Abs(lateral) * .15f) * Mathf.Sin(v.z * 8f + v.x * 9f);
                    part.vertices[i] = v;
                }
                part.copy.vertices = part.vertices; part.copy.RecalculateNormals(); part.copy.RecalculateBounds();
                part.filter.sharedMesh = part.copy;
            }
            marks.SetActive(false);
        }

        public void Show(DamageGrade grade, Vector3 contact)
        {
            if (grade == DamageGrade.None) { Reset(); return; }
            // Only the signs of the contact matter, picking one of four corners.
            float side = contact.x < 0f ? -1f : 1f, end = contact.z < 0f ? -1f : 1f;
            Vector3 contactSides = new Vector3(side, 0f, end);
            // The same grade on the same corner skips the mesh rebuild.
            if (active && shown == grade && contactSides == shownContact) return;
            active = true; shown = grade; shownContact = contactSides;
            float depth = grade == DamageGrade.Light ? .07f : .23f;
            foreach (Part part in parts)
            {
                for (int i = 0; i < part.vertices.Length; i++)
                {
                    Vector3 v = part.original[i];
                    float endWeight = Mathf.Clamp01((v.z * end - .4f) / 1.8f), lateral = Mathf.Clamp01(v.x * side + .3f);
                    // The dent favours the struck end beyond 0.4 m and the struck side, and fades
                    // to nothing as height rises from 0.5 to 1.5.
                    float strength = Mathf.Max(endWeight * .7f, lateral * .45f) * Mathf.Clamp01(1.5f - v.y);
                    v.x -= side * depth * strength;
                    v.z -= end * depth * endWeight;
                    v.y += depth * strength * Mathf.Sin(v.z * 13f + v.x * 17f);
                    part.vertices[i] = v;
                }
                part.copy.vertices = part.vertices; part.copy.RecalculateNormals(); part.copy.RecalculateBounds();
                part.filter.sharedMesh = part.copy;
            }
            marks.SetActive(true);
            // Light damage shows four marks and heavier grades all nine. Even-indexed marks sit
            // near the centreline, stepping forward from z 1; odd ones sit on the struck side,
            // stepping back.
            int count = grade == DamageGrade.Light ? 4 : 9;
            for (int i = 0; i < scratches.Length; i++)
            {
                Transform mark = scratches[i]; mark.gameObject.SetActive(i < count);
                mark.localPosition = i % 2 == 0 ? new Vector3((i % 3 - 1) * .06f, .83f - i * .006f, 1f + i * .045f) :
                    new Vector3(side * (.46f + (i % 3) * .04f), .73f, -.15f - i * .04f);
                mark.localScale = new Vector3(grade == DamageGrade.Light ? .025f : .045f, .014f, grade == DamageGrade.Light ? .28f : .5f);
                mark.localRotation = Quaternion.Euler(0f, side * (25 + i * 5), 0f);
            }
        }

        public void Reset()
        {
            // Nothing to undo when no deformation is shown.
            if (!active) return;
            foreach (Part part in parts) if (part.filter != null) part.filter.sharedMesh = part.source;
            active = false; shown = DamageGrade.None;
            if (marks != null) marks.SetActive(false);
        }

        static void Remove(UnityEngine.Object value)
        {
            if (value == null) return;
            // Destroy is deferred and only for play mode; outside it, DestroyImmediate is
            // required.
            if (Application.isPlaying) UnityEngine.Object.Destroy(value); else UnityEngine.Object.DestroyImmediate(value);
        }

        public void Dispose()
        {
            Reset();
            foreach (Part part in parts) Remove(part.copy);
            foreach (Transform mark in scratches) if (mark != null) Remove(mark.GetComponent<MeshFilter>().sharedMesh);
            Remove(marks); Remove(scuff);
        }
    }
}
