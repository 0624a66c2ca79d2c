/*
 * On each peer's copy of the totem, this fills a name plate with the builder's name read from the
 * ZDO, and shows nothing when the game offers no grave text.
 */
using TMPro;
using UnityEngine;

namespace Belvodex.Teleport;

/// <summary>The totem's name, set on every peer's clone from the ZDO's own keys.</summary>
public class TotemName : MonoBehaviour {
    private void Start() {
        TMP_Text plate = Totem.NamePlate(gameObject);
        if (plate != null) plate.text = Totem.OwnerName(GetComponent<ZNetView>());
    }
}
