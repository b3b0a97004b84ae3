/*
 * Creates materials as copies of the BasePBR resource with colour, metallic, glossiness and an
 * optional repeating texture, parses HTML colour strings, and builds centred TextMesh labels under
 * a parent.
 */
using UnityEngine;

namespace FentaTra
{
/// Materials built from the shared PBR base, with optional repeating texture.

public static class Art
{
    public static Material Material(string name, Color c, float metallic = 0f, float smooth = .25f, string texture = null)
    {
        // Copying the loaded base material lets each call set its own colour and floats without
        // editing the shared asset.
        var m = new Material(Resources.Load<Material>("BasePBR")) { name = name, color = c };
        m.SetFloat("_Metallic", metallic); m.SetFloat("_Glossiness", smooth);
        if (texture != null) { m.mainTexture = Resources.Load<Texture2D>(texture); m.mainTexture.wrapMode = TextureWrapMode.Repeat; m.mainTexture.anisoLevel = 8; }
        return m;
    }

    public static Color Hex(string s) { ColorUtility.TryParseHtmlString(s, out var c); return c; }

    public static GameObject Label(string name, string text, Vector3 pos, Quaternion rot, float size, Color color, Transform parent)
    {
        var go = new GameObject(name); go.transform.SetParent(parent, false); go.transform.position = pos; go.transform.rotation = rot;
        var t = go.AddComponent<TextMesh>(); t.text = text;
        var font = Resources.Load<Font>("UIChinese");
        if (font != null)
        {
            t.font = font;
            // TextMesh draws from the font's glyph atlas, so the renderer must use that font's
            // material; without the resource the default font stays.
            go.GetComponent<MeshRenderer>().sharedMaterial = font.material;
        }
        t.fontSize = 64; t.characterSize = size; t.anchor = TextAnchor.MiddleCenter; t.alignment = TextAlignment.Center; t.color = color;
        return go;
    }
}
}
