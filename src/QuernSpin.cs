/*
 * Spins the QuernTop part of a crafting station. Attach finds QuernTop by depth-first search under
 * a prefab and adds this component once. At runtime the component finds its parent
 * CraftingStation, and each frame it advances an angle while the station's in-use object is
 * active, rotating the top about Axis from its rest pose. After grinding stops the angle keeps
 * growing until it passes 360 and resets to 0, so the top comes to rest where it started.
 */
using UnityEngine;

namespace ValheimCuisine;

/// Rotates the "QuernTop" part of a crafting station while the station's in-use object
/// is active, and lets it finish its current turn once the station stops.
internal sealed class QuernSpin : MonoBehaviour
{
    private const string TopName = "QuernTop";
    public float SecondsPerTurn = 4f;
    public Vector3 Axis = Vector3.up;
    private CraftingStation _station;
    private Quaternion _restRotation;
    private float _angle;

    internal static void
    Attach(GameObject prefab)
    {
        Transform top = FindDeep(prefab.transform, TopName);
        if (top == null)
        {
            ValheimCuisinePlugin.ValheimCuisineLogger.LogWarning($"[QuernSpin] No child named 'QuernTop' under '{prefab.name}'; it will not spin.");
            return;
        }
        if (top.GetComponent<QuernSpin>() == null)
            top.gameObject.AddComponent<QuernSpin>();
    }

    /// <summary>
    /// Searches depth-first in child order and returns the first match, and the root itself is
    /// never compared.
    /// </summary>
    private static Transform
    FindDeep(Transform root, string name)
    {
        foreach (Transform child in root)
        {
            if (child.name == name)
                return child;
            Transform found = FindDeep(child, name);
            if (found != null)
                return found;
        }
        return null;
    }

    private void
    Awake()
    {
        _station = GetComponentInParent<CraftingStation>();
        _restRotation = transform.localRotation;
    }

    private void
    Update()
    {
        if (_station == null) return;
        GameObject inUse = _station.m_inUseObject;
        bool grinding = inUse != null && inUse.activeSelf;
        // Nothing to do when the station is idle and the top is already at rest.
        if (!grinding && _angle <= 0f) return;
        // With SecondsPerTurn 4 this gives 90 degrees per second, or 1.5 per frame at 60 fps, and
        // Max keeps a zero or negative setting from dividing by zero.
        _angle += 360f / Mathf.Max(SecondsPerTurn, 0.01f) * Time.deltaTime;
        if (_angle >= 360f)
            _angle = grinding ? _angle % 360f : 0f;
        transform.localRotation = _restRotation * Quaternion.AngleAxis(-_angle, Axis);
    }
}
