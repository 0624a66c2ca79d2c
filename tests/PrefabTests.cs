/*
 * Checks the prefabs the module adds to the scene and how a bad sound file is handled. The first
 * test inspects the staff and the totem in ZNetScene on a host: the staff copies the attach point
 * of StaffFireball, has one renderer with a two-part mesh, and shares both materials with the
 * totem, while the donor item keeps its own values; on a dedicated server the staff's material has
 * no texture. The second test rewrites cast.wav to declare 8-bit samples and resets Look's static
 * clip cache by reflection, so that the file is read again.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Belvodex.Teleport;
using UnityEngine;
using Xunit;

public class PrefabTests
{
    [Fact]
    public void The_staff_and_totem_prefabs_are_built_when_the_prefab_list_wakes()
    {
        Play.Start();
        ZNetScene scene = ZNetScene.instance;
        foreach (string name in new[] { Staff.PrefabName, Totem.PrefabName })
        {
            // Both checks are needed, because lookup by name goes through m_namedPrefabs, keyed by
            // stable hash, and not through the list.
            Assert.Contains(scene.m_prefabs, p => p != null && p.name == name);
            Assert.Equal(name, scene.m_namedPrefabs[name.GetStableHashCode()].name);
        }

        GameObject staff = scene.GetPrefab(Staff.PrefabName), donor = scene.GetPrefab("StaffFireball");
        Transform attach = staff.transform.Find("attach"), hand = donor.transform.Find("attach");
        Assert.Equal((hand.localPosition, hand.localRotation.eulerAngles), (attach.localPosition, attach.localRotation.eulerAngles));
        // Passing true includes inactive children, so the staff truly has one renderer and no LOD
        // group.
        Assert.Single(staff.GetComponentsInChildren<Renderer>(true));
        Assert.Empty(staff.GetComponentsInChildren<LODGroup>(true));
        Mesh mesh = staff.GetComponentInChildren<MeshFilter>(true).sharedMesh;
        // The bounds, centred at 0.8 height with 1.6 height, put the mesh's base at the origin and
        // its tip at 1.6.
        Assert.Equal((new Vector3(0f, 0.8f, 0f), new Vector3(0.1f, 1.6f, 0.1f)), (mesh.bounds.center, mesh.bounds.size));
        Assert.Equal(2, mesh.subMeshCount);

        Material[] staffLook = staff.GetComponentInChildren<MeshRenderer>(true).sharedMaterials;
        Material[] totemLook = scene.GetPrefab(Totem.PrefabName).GetComponentInChildren<MeshRenderer>(true).sharedMaterials;
        Assert.Equal(2, staffLook.Length);
        // Assert.Same checks that the totem reuses the staff's very material instances, not copies
        // of them.
        Assert.Same(staffLook[0], totemLook[0]);
        Assert.Same(staffLook[1], totemLook[1]);
        Assert.False(staffLook[0].IsKeywordEnabled("_EMISSION"));
        Assert.True(staffLook[1].IsKeywordEnabled("_EMISSION"));
        // Only the second material emits light, with its red channel at 2.5.
        Assert.Equal(2.5f, staffLook[1].GetColor("_EmissionColor").r);
        Assert.Equal("wood_color", staffLook[0].mainTexture.name);

        // The donor is read after the staff has been built, to show that the eitr cost of 35 and
        // the fire damage of 80 are unchanged while the staff's eitr cost is 0.
        ItemDrop.ItemData.SharedData fireball = donor.GetComponent<ItemDrop>().m_itemData.m_shared;
        Assert.Equal(("$item_stafffireball", 35f, 80f), (fireball.m_name, fireball.m_attack.m_attackEitr, fireball.m_damages.m_fire));
        Assert.Equal(0f, staff.GetComponent<ItemDrop>().m_itemData.m_shared.m_attack.m_attackEitr);

        // In server mode the staff's material is built without a texture.
        Play.Start(World.Mode.Server);
        Material served = ZNetScene.instance.GetPrefab(Staff.PrefabName).GetComponentInChildren<MeshRenderer>(true).sharedMaterial;
        Assert.Null(served.mainTexture);
    }

    [Fact]
    public void A_sound_that_is_not_16_bit_PCM_is_refused_and_the_cast_plays_none()
    {
        string cast = Path.Combine(AppContext.BaseDirectory, "sounds", "cast.wav");
        byte[] good = File.ReadAllBytes(cast);
        byte[] eightBit = (byte[])good.Clone();
        // In the canonical WAV header, offset 34 holds the bits per sample, so the file now
        // declares 8-bit samples.
        eightBit[34] = 8;
        // clip and clipFailed are static, so a clip or failure cached by an earlier test would
        // hide the new file; both are reset before and after the test.
        FieldInfo[] cache = { typeof(Look).GetField("clip", BindingFlags.NonPublic | BindingFlags.Static), typeof(Look).GetField("clipFailed", BindingFlags.NonPublic | BindingFlags.Static) };
        try
        {
            File.WriteAllBytes(cast, eightBit);
            cache[0].SetValue(null, null);
            cache[1].SetValue(null, false);
            Player player = Play.Start();
            // Models.Sound throws on the bad file, but the cast catches this, logs it, and still
            // shows its effect, only without an AudioSource.
            Assert.Throws<InvalidDataException>(() => Models.Sound("cast"));
            string log = Play.Capture(() => { Play.CastToMeadows(player); Play.Step(1f); });
            Assert.Contains("the cast plays no sound, sounds/cast.wav is not 16-bit PCM", log);
            Assert.NotNull(Play.Root("TeleportCast"));
            Assert.Empty(Play.Root("TeleportCast").GetComponentsInChildren<AudioSource>());
        }
        finally
        {
            // Restoring the file in finally keeps a failing assert from leaving the 8-bit file for
            // later tests.
            File.WriteAllBytes(cast, good);
            cache[0].SetValue(null, null);
            cache[1].SetValue(null, false);
        }
    }
}
