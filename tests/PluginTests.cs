/*
 * Loads the plug-in once through the stub loader, then swings weapons at mixes of creatures and
 * scenery and compares each creature's damage with the game's per-hit penalty. The tests check
 * that Awake binds five settings and registers a transpiler on DoMeleeAttack, that only creature
 * hits count toward the penalty, and that turning off a setting or filtering a skill or item
 * brings the game's penalty back. All tests share one loaded plug-in and its config, so each
 * setting change is scoped by Set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using NoTerrainPenalty;
using UnityEngine;
using Xunit;
using ItemType = ItemDrop.ItemData.ItemType;

// One class, so the tests run one at a time against the plug-in that the loader's step loads once.
public class PluginTests
{
    /// <summary>
    /// Expected damage from a 100-damage weapon: TwoHit is 100 × 0.75 for two counted hits and
    /// ThreeHit is 100 × 0.75² for three, since DoMeleeAttack raises 0.75 to the count minus one.
    /// </summary>
    private const float Full = 100f;
    private const float TwoHit = 75f;
    private const float ThreeHit = 56.25f;

    /// <summary>
    /// AddComponent runs Awake, which stands in for the loader's step; as a static field it happens
    /// once for the class.
    /// </summary>
    private static readonly Plugin Loaded = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
    private static readonly MethodInfo DoMeleeAttack = AccessTools.Method(typeof(Attack), nameof(Attack.DoMeleeAttack));

    [Fact]
    public void AwakeBindsTheSettingsAndPatchesTheMeleeAttack()
    {
        // binding again hands back Awake's entries, whatever default is asked for here
        Assert.True(Loaded.Config.Bind("General", "Enabled", false, null).Value);
        Assert.True(Loaded.Config.Bind("General", "PrimaryAttack", false, null).Value);
        Assert.True(Loaded.Config.Bind("General", "SecondaryAttack", false, null).Value);
        Assert.Equal("", Loaded.Config.Bind("Filters", "ExcludedSkills", "x", null).Value);
        Assert.Equal("", Loaded.Config.Bind("Filters", "ExcludedItems", "x", null).Value);
        // Attributes the DoMeleeAttack transpiler to the plug-in by its Harmony owner id.
        Assert.Contains(Harmony.GetPatchInfo(DoMeleeAttack).Transpilers, p => p.owner == Plugin.ModGuid);
    }

    [Fact]
    public void OnlyCreaturesCountTowardThePenalty()
    {
        // Three objects are struck, so the game alone would give 56.25; counting only the one
        // creature leaves full damage, and two creatures give 75 each.
        Assert.Equal(new[] { Full }, Swing(New<Player>(), Sword(), creatures: 1, scenery: 2));
        Assert.Equal(new[] { TwoHit, TwoHit }, Swing(New<Player>(), Sword(), creatures: 2, scenery: 1));
    }

    [Fact]
    public void EachExclusionKeepsTheGamePenalty()
    {
        using (Set("General", "Enabled", false))
        {
            Assert.Equal(new[] { ThreeHit }, Swing(New<Player>(), Sword(), 1, 2));
        }
        // A Humanoid that is not a Player, then a weapon whose item type is Material.
        Assert.Equal(new[] { ThreeHit }, Swing(New<Humanoid>(), Sword(), 1, 2));
        Assert.Equal(new[] { ThreeHit }, Swing(New<Player>(), Sword(ItemType.Material), 1, 2));
        using (Set("General", "PrimaryAttack", false))
        {
            Assert.Equal(new[] { ThreeHit }, Swing(New<Player>(), Sword(), 1, 2));
        }
        using (Set("General", "SecondaryAttack", false))
        {
            Player player = New<Player>();
            player.m_currentAttackIsSecondary = true;
            Assert.Equal(new[] { ThreeHit }, Swing(player, Sword(), 1, 2));
        }
        // Spaces, lower case and an empty entry still exclude Swords here.
        using (Set("Filters", "ExcludedSkills", " swords ,, Axes"))
        {
            Assert.Equal(new[] { ThreeHit }, Swing(New<Player>(), Sword(), 1, 2));
        }
        using (Set("Filters", "ExcludedItems", "SwordIron"))
        {
            Assert.Equal(new[] { ThreeHit }, Swing(New<Player>(), Sword(), 1, 2));
        }
    }

    [Fact]
    public void ExcludedSkillsTakeEffectOnTheNextSwing()
    {
        Player player = New<Player>();
        ItemDrop.ItemData sword = Sword();
        using (Set("Filters", "ExcludedSkills", "Swords"))
        {
            Assert.Equal(new[] { ThreeHit }, Swing(player, sword, 1, 2));
        }
        // The same player and sword take full damage once the filter is restored, so the change is
        // not held over between swings.
        Assert.Equal(new[] { Full }, Swing(player, sword, 1, 2));
    }

    [Fact]
    public void TranspilerLeavesABodyWithoutThePenaltyUnpatched()
    {
        FieldInfo lower = AccessTools.Field(typeof(Attack), nameof(Attack.m_lowerDamagePerHit));
        // Drops every load of m_lowerDamagePerHit, leaving a body that the transpiler must return
        // equal to its input.
        List<CodeInstruction> body = PatchProcessor.GetOriginalInstructions(DoMeleeAttack).Where(c => !c.LoadsField(lower)).ToList();
        Assert.Equal(body, MeleePatch.Transpiler(body));
    }

    [Fact]
    public void AnObjectThatIsNoCreatureKeepsTheFullCount()
    {
        GameObject rock = new GameObject("Rock");
        List<Attack.HitPoint> hits = new[] { New<Character>().gameObject, rock }.Select(go => new Attack.HitPoint { go = go }).ToList();
        Attack attack = new Attack { m_character = New<Player>(), m_weapon = Sword() };
        // The rock has no Character, so the count stays at both hits, 2, not the one creature.
        Assert.Equal(2, MeleePatch.CountForPenalty(hits, rock, attack));
    }

    private static T New<T>() where T : Component, new() => new GameObject(typeof(T).Name).AddComponent<T>();

    private static ItemDrop.ItemData Sword(ItemType type = ItemType.OneHandedWeapon) => new ItemDrop.ItemData
    {
        m_shared = new ItemDrop.ItemData.SharedData { m_itemType = type, m_skillType = Skills.SkillType.Swords, m_damage = Full },
        m_dropPrefab = new GameObject("SwordIron")
    };

    // the damage that each struck creature took from one swing
    private static float[] Swing(Humanoid user, ItemDrop.ItemData weapon, int creatures, int scenery)
    {
        Attack attack = new Attack { m_character = user, m_weapon = weapon };
        Character[] struck = Enumerable.Range(0, creatures).Select(i => New<Character>()).ToArray();
        attack.m_hitObjects.AddRange(struck.Select(c => c.gameObject));
        attack.m_hitObjects.AddRange(Enumerable.Range(0, scenery).Select(i => new GameObject("Rock")));
        attack.DoMeleeAttack();
        // Each Character starts at 100 health, so 100 minus what is left is the damage taken.
        return struck.Select(c => 100f - c.m_health).ToArray();
    }

    // sets a setting until the returned handle is disposed, so no test leans on another's order
    private static IDisposable Set<T>(string section, string key, T value)
    {
        // Awake bound this key already, so Bind returns that entry and ignores value as a default;
        // old keeps the current value for the undo.
        ConfigEntry<T> entry = Loaded.Config.Bind(section, key, value, null);
        T old = entry.Value;
        entry.Value = value;
        return new Restore(() => entry.Value = old);
    }

    private sealed class Restore : IDisposable
    {
        private readonly Action _undo;

        public Restore(Action undo)
        {
            _undo = undo;
        }

        public void Dispose() => _undo();
    }
}
