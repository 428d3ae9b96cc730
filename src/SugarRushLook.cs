using System.Linq;
using UnityEngine;

namespace PeakRoguelike;

/// <summary>
/// Makes the Sugar-Rush item visually a lollipop: the Lollipop item's meshes, propped off the tip
/// of this item's largest mesh with a gently cycling tint. Built at Start, when the item's renderers exist.
/// </summary>
public class SugarRushLook : MonoBehaviour
{
    private void Start()
    {
        // On failure the item keeps its own look.
        try { AddLollipop(); }
        catch (System.Exception e) { Plugin.Log.LogWarning($"Sugar-rush lollipop failed: {e.Message}"); }
    }

    private void AddLollipop()
    {
        Item src = Items.Find("Lollipop");
        if (src == null) return;
        // The largest mesh gives the tip the lollipop is propped on.
        var mf = GetComponentsInChildren<MeshFilter>(true).Where(f => f.sharedMesh != null && !f.GetComponentInParent<Deco>()).OrderByDescending(f => f.sharedMesh.bounds.size.sqrMagnitude).FirstOrDefault();
        if (mf == null) return;
        Bounds b = mf.sharedMesh.bounds;
        // This is the top centre of the mesh bounds, in this item's local space.
        Vector3 tip = transform.InverseTransformPoint(mf.transform.TransformPoint(b.center + Vector3.up * b.extents.y));
        // This is the host mesh height in this item's units. The 1e-4 floor guards against a zero
        // scale.
        float height = mf.transform.TransformVector(Vector3.up * b.size.y).magnitude / Mathf.Max(1e-4f, transform.lossyScale.y);
        // The Deco marker makes ItemTint and the largest-mesh search skip these objects.
        var root = new GameObject("Sugar-Rush Lollipop", typeof(Deco));
        root.transform.SetParent(transform, false);
        root.transform.localPosition = tip;
        root.transform.localRotation = Quaternion.Euler(0f, 0f, 18f); // a slight lean so it reads as held candy, not a prop
        float size = 0f;
        foreach (MeshRenderer r in src.GetComponentsInChildren<MeshRenderer>(true))
        {
            MeshFilter f = r.GetComponent<MeshFilter>();
            if (f == null || f.sharedMesh == null) continue;
            var r2 = new GameObject(r.name, typeof(Deco));
            r2.transform.SetParent(root.transform, false);
            Vector3 wp = r.transform.position;
            // Parts are laid out relative to the source item's root, which keeps the lollipop's
            // own arrangement.
            r2.transform.localPosition = src.transform.InverseTransformPoint(wp);
            r2.transform.localRotation = Quaternion.Inverse(src.transform.rotation) * r.transform.rotation;
            // Scale relative to the source item's lossy scale.
            r2.transform.localScale = Div(r.transform.lossyScale, src.transform.lossyScale);
            r2.AddComponent<MeshFilter>().sharedMesh = f.sharedMesh;
            r2.AddComponent<MeshRenderer>().sharedMaterials = r.sharedMaterials;
            // This tracks the tallest part in source-root units.
            size = Mathf.Max(size, r.bounds.size.y / Mathf.Max(1e-4f, src.transform.lossyScale.y));
        }
        // Sized to about two thirds of the host mesh's height.
        float scale = size > 1e-4f ? Mathf.Clamp(height * 0.65f / size, 0.05f, 2f) : 0.5f;
        root.transform.localScale = Vector3.one * scale;
    }

    private static Vector3 Div(Vector3 a, Vector3 b) =>
        new(a.x / Mathf.Max(1e-4f, b.x), a.y / Mathf.Max(1e-4f, b.y), a.z / Mathf.Max(1e-4f, b.z));

    /// <summary>
    /// Unity runs Start before the first Update, so the lollipop and its Deco markers exist before
    /// the tint collects renderers.
    /// </summary>
    private readonly ItemTint tint = new();

    private void Update()
    {
        // A cycling hue, lightly washed toward white.
        Color hue = Color.HSVToRGB(Mathf.Repeat(Time.time * 0.25f, 1f), 0.75f, 1f);
        // The hue cycles every 4 s. At red, (1, 0.25, 0.25) lerps to (1, 0.3625, 0.3625), and
        // ×1.15 gives about (1.15, 0.42, 0.42).
        tint.Apply(gameObject, Color.Lerp(Color.white, hue, 0.85f) * 1.15f);
    }

    /// <summary>Marks the added lollipop renderers for the "don't tint" filter.</summary>
    public class Deco : MonoBehaviour;
}
