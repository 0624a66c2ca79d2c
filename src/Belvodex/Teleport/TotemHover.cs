/*
 * Hover text that tells the local owner the totem is their way back, names another builder when
 * the ZDO holds a name, and otherwise shows the bare totem name.
 */
using UnityEngine;

namespace Belvodex.Teleport;

/// <summary>The hover label, which names whose way back the totem is.</summary>
public class TotemHover : MonoBehaviour, Hoverable {
    public string GetHoverText() {
        ZNetView view = GetComponent<ZNetView>();
        // Ownership is checked first, so an owner never sees their own name in the text.
        if (Totem.IsMine(view)) return $"{Totem.Name}\nYour way back, cast the Staff of Passage to return";

        string owner = Totem.OwnerName(view);
        if (!string.IsNullOrEmpty(owner)) return $"{Totem.Name}\nThe way back of {owner}";

        return Totem.Name;
    }

    public string GetHoverName() => Totem.Name;

    public float GetHoverOffset() => 0f;
}
