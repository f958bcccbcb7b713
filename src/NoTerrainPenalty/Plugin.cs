/*
 * Makes the melee multi-hit damage penalty count only creatures. A Harmony transpiler rewrites
 * Attack.DoMeleeAttack once at load so that its two hit list Count reads call CountForPenalty,
 * which asks Plugin.Applies on every swing whether the current attack qualifies. Plugin.Awake sets
 * Log first, because the transpiler logs through it. It then binds the admin-only settings, parses
 * the two exclusion lists into case-insensitive sets that are rebuilt on every setting change, and
 * only then applies the patch.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;

namespace NoTerrainPenalty
{
    // Vanilla melee attacks lower the damage of each hit by m_lowerDamagePerHit based on the
    // number of entries in the hit list, and terrain or building entries count there too.
    // This transpiler replaces the two hit list Count reads of that penalty (the exponent and
    // the minimum-one-hit guarantee) with a count of the entries that hold a creature.
    [HarmonyPatch(typeof(Attack), nameof(Attack.DoMeleeAttack))]
    public static class MeleePatch
    {
        /// <summary>
        /// Works on the instruction list in two scans: the first finds the hit object local and the
        /// penalty start, and the second finds the two Count calls after it. If any match is
        /// missing, the list comes back unchanged and the game keeps its own behaviour.
        /// </summary>
        [HarmonyTranspiler]
        public static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> codes = instructions.ToList();
            FieldInfo goFi = AccessTools.Field(typeof(Attack.HitPoint), nameof(Attack.HitPoint.go));
            FieldInfo lowerFi = AccessTools.Field(typeof(Attack), nameof(Attack.m_lowerDamagePerHit));
            MethodInfo countGetter = AccessTools.PropertyGetter(typeof(List<Attack.HitPoint>), nameof(List<Attack.HitPoint>.Count));
            MethodInfo helper = AccessTools.Method(typeof(MeleePatch), nameof(CountForPenalty));

            CodeInstruction goStore = null;
            int penaltyAt = -1;
            // Stops one short of the end because each step also looks at the following
            // instruction, and stops early once the m_lowerDamagePerHit load is found.
            for (int i = 0; i < codes.Count - 1 && penaltyAt < 0; i++)
            {
                // A later ldfld go plus stloc pair overwrites an earlier one, so goStore ends up
                // as the last store of a HitPoint.go before the penalty.
                if (codes[i].LoadsField(goFi) && codes[i + 1].IsStloc())
                {
                    goStore = codes[i + 1];
                }
                if (codes[i].LoadsField(lowerFi))
                {
                    penaltyAt = i;
                }
            }

            // two hit list Count reads follow the penalty start: the exponent first, then the minimum-one-hit guarantee
            List<int> counts = new List<int>();
            // The penaltyAt >= 0 test skips this scan when the penalty was not found, which leaves
            // counts empty so the check below fails.
            for (int i = penaltyAt + 1; penaltyAt >= 0 && i < codes.Count && counts.Count < 2; i++)
            {
                if (codes[i].Calls(countGetter))
                {
                    counts.Add(i);
                }
            }

            // Both Count calls must lie within 12 instructions of the penalty load. For example, a
            // penalty at 100 with Count calls at 104 and 113 gives 13 > 12, so nothing is patched.
            if (goStore == null || counts.Count != 2 || counts[1] - penaltyAt > 12)
            {
                Plugin.Log.LogError("could not find the multi-hit penalty in Attack.DoMeleeAttack (game update?), mod inactive");
                return codes;
            }

            // replace right to left so the earlier index stays valid.
            // the helper takes the hit list the List.Count call used to get plus the hit object
            // and the attack (stack: hits, hitObject, this) then hands back a plain int, so the chain consumes unchanged
            foreach (int idx in new int[] { counts[1], counts[0] })
            {
                // Moving the labels onto the inserted load means any branch that targeted the old
                // Count call now also pushes the two extra arguments first.
                CodeInstruction loadHitObject = LoadLocal(goStore).MoveLabelsFrom(codes[idx]);
                // The call takes the slot of the Count call, and the insert below puts ldloc
                // hitObject and ldarg.0 in front of it. The sequence becomes load, load, call,
                // matching the helper's parameter order.
                codes[idx] = new CodeInstruction(OpCodes.Call, helper);
                codes.InsertRange(idx, new[] { loadHitObject, new CodeInstruction(OpCodes.Ldarg_0) });
            }

            Plugin.Log.LogInfo("patched the multi-hit penalty in Attack.DoMeleeAttack");
            return codes;
        }

        // hits that still count for the damage penalty: all of them when it does not apply,
        // creature entries only otherwise
        public static int CountForPenalty(List<Attack.HitPoint> hits, GameObject hitObject, Attack attack)
        {
            // If the struck object is not a creature, the vanilla count is returned. For example,
            // a swing that hits ground, a wall and a troll counts 3 for the ground and wall hits,
            // and counts 1 for the troll when Applies is true.
            if (!IsCreature(hitObject) || !Plugin.Applies(attack))
            {
                return hits.Count;
            }
            return hits.Count(h => IsCreature(h.go));
        }

        private static bool IsCreature(GameObject go)
        {
            // Unity's overloaded != treats destroyed objects as null. GetComponent looks only on
            // this GameObject, so a Character on a parent or child does not count.
            return go != null && go.GetComponent<Character>() != null;
        }

        /// <summary>
        /// Turns the found store into the matching load. The short forms map one to one, and any
        /// other store reuses its operand with a plain Ldloc.
        /// </summary>
        private static CodeInstruction LoadLocal(CodeInstruction store)
        {
            if (store.opcode == OpCodes.Stloc_0) return new CodeInstruction(OpCodes.Ldloc_0);
            if (store.opcode == OpCodes.Stloc_1) return new CodeInstruction(OpCodes.Ldloc_1);
            if (store.opcode == OpCodes.Stloc_2) return new CodeInstruction(OpCodes.Ldloc_2);
            if (store.opcode == OpCodes.Stloc_3) return new CodeInstruction(OpCodes.Ldloc_3);
            return new CodeInstruction(OpCodes.Ldloc, store.operand);
        }
    }

    /// <summary>
    /// Jotunn's compatibility check requires every peer to run the mod with the same minor version.
    /// </summary>
    [BepInPlugin(ModGuid, ModName, ModVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public class Plugin : BaseUnityPlugin
    {
        public const string ModGuid = "eldero.NoTerrainPenalty";
        public const string ModName = "NoTerrainPenalty";
        public const string ModVersion = "1.0.1";

        internal static BepInEx.Logging.ManualLogSource Log;

        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<bool> _primary;
        private static ConfigEntry<bool> _secondary;
        private static ConfigEntry<string> _excludedSkills;
        private static ConfigEntry<string> _excludedItems;
        /// <summary>
        /// ParseFilters replaces these sets whole rather than editing them. They start empty so
        /// lookups never see null.
        /// </summary>
        private static HashSet<string> _skipSkills = new HashSet<string>();
        private static HashSet<string> _skipItems = new HashSet<string>();

        // the item types treated as melee weapons
        private static readonly HashSet<ItemDrop.ItemData.ItemType> WeaponTypes = new HashSet<ItemDrop.ItemData.ItemType>
        {
            ItemDrop.ItemData.ItemType.OneHandedWeapon,
            ItemDrop.ItemData.ItemType.TwoHandedWeapon,
            ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft
        };

        /// <summary>
        /// Field accessors let Applies read the attacker, the weapon and the secondary flag
        /// straight from the instances.
        /// </summary>
        private static readonly AccessTools.FieldRef<Attack, Humanoid> AttackCharacter =
            AccessTools.FieldRefAccess<Attack, Humanoid>("m_character");
        private static readonly AccessTools.FieldRef<Attack, ItemDrop.ItemData> AttackWeapon =
            AccessTools.FieldRefAccess<Attack, ItemDrop.ItemData>("m_weapon");
        private static readonly AccessTools.FieldRef<Humanoid, bool> CurrentAttackIsSecondary =
            AccessTools.FieldRefAccess<Humanoid, bool>("m_currentAttackIsSecondary");

        private void Awake()
        {
            Log = Logger;

            // One attributes object is shared by every entry, so all of them are marked
            // admin-only.
            ConfigurationManagerAttributes adminOnly = new ConfigurationManagerAttributes { IsAdminOnly = true };
            _enabled = Config.Bind("General", "Enabled", true,
                new ConfigDescription("Only creatures (players, mobs, bosses) count toward the melee multi-hit damage penalty. Ground, walls, rocks, trees and building pieces no longer lower damage to creatures.",
                    null, adminOnly));
            _primary = Config.Bind("General", "PrimaryAttack", true,
                new ConfigDescription("Apply to primary attacks.", null, adminOnly));
            _secondary = Config.Bind("General", "SecondaryAttack", true,
                new ConfigDescription("Apply to secondary attacks.", null, adminOnly));
            _excludedSkills = Config.Bind("Filters", "ExcludedSkills", "",
                new ConfigDescription("Comma separated weapon skill types to leave vanilla (Swords, Knives, Clubs, Polearms, Spears, Axes, Pickaxes).",
                    null, adminOnly));
            _excludedItems = Config.Bind("Filters", "ExcludedItems", "",
                new ConfigDescription("Comma separated item prefab names to leave vanilla (example: THSwordKrom, SwordIron).",
                    null, adminOnly));

            ParseFilters();
            // SettingChanged fires for any entry, so both lists are re-parsed even when only a
            // boolean changed.
            Config.SettingChanged += delegate { ParseFilters(); };

            // Patches only the MeleePatch class, after Log and the config entries exist.
            new Harmony(ModGuid).CreateClassProcessor(typeof(MeleePatch)).Patch();
            Logger.LogInfo($"{ModName} {ModVersion} loaded");
        }

        private static void ParseFilters()
        {
            _skipSkills = ParseList(_excludedSkills.Value);
            _skipItems = ParseList(_excludedItems.Value);
        }

        private static HashSet<string> ParseList(string value)
        {
            // Null is treated as empty. For example, " Swords, ,knives " yields {Swords, knives},
            // and "SWORDS" then matches because the comparer ignores case.
            return new HashSet<string>((value ?? "").Split(',').Select(s => s.Trim()).Where(s => s.Length > 0), StringComparer.OrdinalIgnoreCase);
        }

        // whether the creature-only count applies: enabled, a player swinging a melee weapon,
        // the attack kind turned on, and neither its skill nor its item excluded
        internal static bool Applies(Attack attack)
        {
            // Config values are read on every call, so a change takes effect on the next swing
            // without re-patching.
            if (!_enabled.Value)
            {
                return false;
            }
            Humanoid user = AttackCharacter(attack);
            // A null character also fails this type test, so non-player or missing attackers keep
            // vanilla behaviour.
            if (!(user is Player))
            {
                return false;
            }
            ItemDrop.ItemData weapon = AttackWeapon(attack);
            if (weapon?.m_shared == null || !WeaponTypes.Contains(weapon.m_shared.m_itemType))
            {
                return false;
            }
            // The secondary flag is read from the attacking character, not from the attack object.
            bool secondary = CurrentAttackIsSecondary(user);
            if (secondary ? !_secondary.Value : !_primary.Value)
            {
                return false;
            }
            // Compared by enum name, so the entries must match names such as Swords or Axes.
            if (_skipSkills.Contains(weapon.m_shared.m_skillType.ToString()))
            {
                return false;
            }
            // The prefab lookup is skipped when no items are excluded. A weapon without a drop
            // prefab is never treated as excluded.
            if (_skipItems.Count > 0)
            {
                GameObject prefab = weapon.m_dropPrefab;
                if (prefab != null && _skipItems.Contains(prefab.name))
                {
                    return false;
                }
            }
            return true;
        }
    }
}
