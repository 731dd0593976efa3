/*
 * Builds the visible body of a car under a given root object. Style 0 uses CarModelBuilder. Other
 * styles load a vehicle prefab from Resources, and CarModelBuilder is used instead when no prefab
 * can be made. Existing children of the root are destroyed first, so each build replaces the
 * previous one. Loaded prefabs are scaled and stripped of colliders, and their non-URP materials
 * are swapped for URP Lit copies held in a static cache. The root's BoxCollider, if it has one, is
 * then resized to the prefab's renderer bounds.
 */
using System.Collections.Generic;
using UnityEngine;

public static class CarVisualFactory
{
    /// <summary>
    /// Uniform local scale applied to every loaded vehicle prefab; it also feeds into the collider
    /// size measured in TryBuildPrefab.
    /// </summary>
    private const float PREFAB_SCALE = 3f;

    // One URP copy per prefab material, shared by every build of the style (not a new one per build).
    private static readonly Dictionary<Material, Material> _urpCopies = new Dictionary<Material, Material>();

    private static Shader _urpLit;
    /// <summary>
    /// Looks up URP Lit once and caches it, falling back to Simple Lit; if neither shader is found
    /// the field stays null and the lookup is repeated on the next access.
    /// </summary>
    private static Shader UrpLit
    {
        get
        {
            if (_urpLit == null)
                _urpLit = Shader.Find("Universal Render Pipeline/Lit");
            if (_urpLit == null)
                _urpLit = Shader.Find("Universal Render Pipeline/Simple Lit");
            return _urpLit;
        }
    }

    public static void BuildSelected(GameObject carRoot, Color primaryColor)
    {
        // Clamps the stored selection into the CarStyleNames range, e.g. a stored 7 with five
        // names becomes 4, so a stale setting still picks a real entry.
        int style = Mathf.Clamp(GameSettings.CarStyle, 0, GameSettings.CarStyleNames.Length - 1);
        BuildStyle(carRoot, primaryColor, style);
    }

    public static void BuildStyle(GameObject carRoot, Color primaryColor, int style)
    {
        ClearVisualChildren(carRoot);

        // Style 0 always uses the procedural builder and never touches the prefab list.
        if (style == 0)
        {
            CarModelBuilder.Build(carRoot, primaryColor);
            return;
        }

        // A false result covers an out-of-range index, an empty prefab name or a missing resource;
        // the procedural car is built in its place.
        if (!TryBuildPrefab(carRoot, primaryColor, style))
        {
            CarModelBuilder.Build(carRoot, primaryColor);
        }
    }

    public static void RebuildSelected(GameObject carRoot, Color primaryColor)
    {
        BuildSelected(carRoot, primaryColor);
    }

    public static GameObject InstantiateVehicle(int style, Transform parent)
    {
        // Any index outside VehiclePrefabNames yields null rather than throwing, which
        // TryBuildPrefab reports as a failed build.
        if (style < 0 || style >= GameSettings.VehiclePrefabNames.Length)
            return null;

        string name = GameSettings.VehiclePrefabNames[style];
        if (string.IsNullOrEmpty(name)) return null;

        // The asset must sit under a Resources folder at Vehicles/<name>.
        GameObject prefab = Resources.Load<GameObject>("Vehicles/" + name);
        if (prefab == null) return null;

        GameObject instance = Object.Instantiate(prefab, parent);
        instance.name = name;
        instance.transform.localPosition = Vector3.zero;
        instance.transform.localRotation = Quaternion.identity;
        instance.transform.localScale = Vector3.one * PREFAB_SCALE;

        // Colliders inside the prefab are removed so the visual model adds no colliders of its own
        // to the car.
        Collider[] colliders = instance.GetComponentsInChildren<Collider>();
        foreach (Collider c in colliders)
            Object.Destroy(c);

        UpgradeMaterialsToURP(instance);

        return instance;
    }

    private static bool TryBuildPrefab(GameObject carRoot, Color primaryColor, int style)
    {
        // The root's own mesh is hidden so it does not show through the prefab model.
        MeshRenderer oldRenderer = carRoot.GetComponent<MeshRenderer>();
        if (oldRenderer != null) oldRenderer.enabled = false;

        GameObject instance = InstantiateVehicle(style, carRoot.transform);
        if (instance == null) return false;

        BoxCollider bc = carRoot.GetComponent<BoxCollider>();
        if (bc != null)
        {
            // Renderer bounds are world axis-aligned: measure them with the root unrotated, in its own axes.
            Quaternion rootRotation = carRoot.transform.rotation;
            carRoot.transform.rotation = Quaternion.identity;
            Bounds bounds = new Bounds(Vector3.zero, Vector3.zero);
            bool first = true;
            foreach (Renderer r in instance.GetComponentsInChildren<Renderer>())
            {
                // The first renderer seeds the bounds instead of the zero-sized box, so the origin
                // isn't wrongly pulled into the measurement.
                if (first) { bounds = r.bounds; first = false; }
                else bounds.Encapsulate(r.bounds);
            }
            // With no renderers in the prefab the collider is left unchanged.
            if (!first)
            {
                Vector3 localCenter = carRoot.transform.InverseTransformPoint(bounds.center);
                bc.center = localCenter;
                Vector3 rootScale = carRoot.transform.lossyScale;
                // Bounds are in world units, so dividing by the root's scale gives local size: a
                // 6-unit-wide model on a root scaled 2 yields a collider width of 3.
                bc.size = new Vector3(bounds.size.x / rootScale.x, bounds.size.y / rootScale.y, bounds.size.z / rootScale.z);
            }
            // Puts the original rotation back so the car's heading is unaffected by the
            // measurement.
            carRoot.transform.rotation = rootRotation;
        }

        return true;
    }

    private static void UpgradeMaterialsToURP(GameObject root)
    {
        // Without any URP shader the materials are left exactly as loaded.
        if (UrpLit == null)
        {
            Debug.LogWarning("[CarVisualFactory] URP Lit shader not found, materials may appear pink");
            return;
        }

        MeshRenderer[] renderers = root.GetComponentsInChildren<MeshRenderer>();
        foreach (MeshRenderer r in renderers)
        {
            Material[] mats = r.sharedMaterials;
            bool changed = false;
            for (int i = 0; i < mats.Length; i++)
            {
                Material old = mats[i];
                if (old == null) continue;
                string shaderName = old.shader.name;
                // Materials already on a URP or Sprites shader are kept as they are.
                if (shaderName.StartsWith("Universal Render Pipeline") || shaderName.StartsWith("Sprites/"))
                    continue;

                // A cached copy is reused so every instance of the same prefab shares one
                // material; a copy that has been destroyed reads as null and is rebuilt below,
                // replacing the cache entry.
                if (_urpCopies.TryGetValue(old, out Material copy) && copy != null) { mats[i] = copy; changed = true; continue; }
                Material newMat = new Material(UrpLit);
                _urpCopies[old] = newMat;
                newMat.name = old.name + "_URP";

                // Built-in property names are mapped to their URP counterparts: _MainTex to
                // _BaseMap, _Color to _BaseColor, _Glossiness to _Smoothness; absent properties
                // keep the URP default, and the base colour defaults to white.
                if (old.HasProperty("_MainTex") && old.mainTexture != null)
                {
                    newMat.SetTexture("_BaseMap", old.mainTexture);
                    newMat.mainTexture = old.mainTexture;
                }

                Color baseCol = Color.white;
                if (old.HasProperty("_Color"))
                    baseCol = old.GetColor("_Color");
                newMat.SetColor("_BaseColor", baseCol);
                newMat.color = baseCol;

                if (old.HasProperty("_Metallic"))
                    newMat.SetFloat("_Metallic", old.GetFloat("_Metallic"));
                if (old.HasProperty("_Glossiness"))
                    newMat.SetFloat("_Smoothness", old.GetFloat("_Glossiness"));
                if (old.HasProperty("_MetallicGlossMap") && old.GetTexture("_MetallicGlossMap") != null)
                    newMat.SetTexture("_MetallicGlossMap", old.GetTexture("_MetallicGlossMap"));
                if (old.HasProperty("_OcclusionMap") && old.GetTexture("_OcclusionMap") != null)
                    newMat.SetTexture("_OcclusionMap", old.GetTexture("_OcclusionMap"));

                // Emission is carried over only when the keyword is enabled on the source
                // material.
                if (old.IsKeywordEnabled("_EMISSION"))
                {
                    newMat.EnableKeyword("_EMISSION");
                    if (old.HasProperty("_EmissionColor"))
                        newMat.SetColor("_EmissionColor", old.GetColor("_EmissionColor"));
                    if (old.HasProperty("_EmissionMap") && old.GetTexture("_EmissionMap") != null)
                        newMat.SetTexture("_EmissionMap", old.GetTexture("_EmissionMap"));
                }

                newMat.enableInstancing = true;
                mats[i] = newMat;
                changed = true;
            }
            // The array from sharedMaterials is a copy, so it must be assigned back for the swaps
            // to take effect.
            if (changed) r.sharedMaterials = mats;
        }
    }

    public static void ClearVisualChildren(GameObject carRoot)
    {
        // Walks children from the last index down, so a child removed at once by DestroyImmediate
        // doesn't shift the indices still to be visited; in play mode Destroy defers removal to
        // the end of the frame.
        for (int i = carRoot.transform.childCount - 1; i >= 0; i--)
        {
            GameObject child = carRoot.transform.GetChild(i).gameObject;
            if (Application.isPlaying)
                Object.Destroy(child);
            else
                Object.DestroyImmediate(child);
        }
    }
}
