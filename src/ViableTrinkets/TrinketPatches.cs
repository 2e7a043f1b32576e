/*
 * Harmony postfixes that hook the mod into the game. After ObjectDB is set up or copied, the
 * trinket effects are rewritten. When a non-player dies, the last attacker can gain adrenaline.
 * Every Blocking skill-factor lookup passes through ApplyBlockingBonus, which adds a bonus while
 * the iron brooch effect is on the character.
 */
using System.Reflection;
using HarmonyLib;

namespace ViableTrinkets
{
    [HarmonyPatch]
    internal static class TrinketPatches
    {
        [HarmonyPostfix]
        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        private static void ObjectDB_Awake(ObjectDB __instance)
        {
            // An ObjectDB with no items is skipped here; CopyOtherDB later runs the same pass on
            // the filled database.
            if (__instance == null || __instance.m_items == null || __instance.m_items.Count == 0) return;
            TrinketData.ApplyAll(__instance);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
        private static void ObjectDB_CopyOtherDB(ObjectDB __instance)
        {
            if (__instance == null) return;
            TrinketData.ApplyAll(__instance);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Character), "OnDeath")]
        private static void Character_OnDeath(Character __instance)
        {
            // Only non-player deaths count, and a config entry that is missing, zero or negative
            // turns the reward off.
            if (__instance == null || __instance.IsPlayer()) return;
            int restore = ViableTrinketsPlugin.AdrenalineOnKill != null
                ? ViableTrinketsPlugin.AdrenalineOnKill.Value : 0;
            if (restore <= 0) return;
            HitData lastHit = GetLastHit(__instance);
            if (lastHit == null) return;
            // The reward goes only when the last hit came from a Player; any exception from
            // AddAdrenaline is swallowed, so the death itself is unaffected.
            Player player = lastHit.GetAttacker() as Player;
            if (player == null) return;
            try
            {
                player.AddAdrenaline(restore);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Static cache of the reflected m_lastHit field, filled on first use.
        /// </summary>
        private static FieldInfo lastHitField;

        private static HitData GetLastHit(Character character)
        {
            try
            {
                if (lastHitField == null)
                {
                    lastHitField = typeof(Character).GetField("m_lastHit",
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                }
                if (lastHitField == null) return null;
                // Returns null when the field is missing, holds no HitData, or the read throws.
                return lastHitField.GetValue(character) as HitData;
            }
            catch
            {
                return null;
            }
        }

        // ------------------------------------------------------------------
        // Iron brooch: bonus to the Blocking skill factor while active.
        // ------------------------------------------------------------------

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Character), "GetSkillFactor")]
        private static void Character_GetSkillFactor(Character __instance, Skills.SkillType skill, ref float __result)
        {
            ApplyBlockingBonus(__instance, skill, ref __result);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Skills), "GetSkillFactor")]
        private static void Skills_GetSkillFactor(Skills __instance, Skills.SkillType skillType, ref float __result)
        {
            if (__instance == null) return;
            Character owner = null;
            try
            {
                // Finds the owner through a Character component on the same object, and otherwise
                // through the m_player field; if both fail, owner stays null and no bonus is
                // added.
                owner = __instance.GetComponent<Character>();
                if (owner == null)
                {
                    var f = typeof(Skills).GetField("m_player", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (f != null) owner = f.GetValue(__instance) as Character;
                }
            }
            catch { }
            ApplyBlockingBonus(owner, skillType, ref __result);
        }

        private static void ApplyBlockingBonus(Character character, Skills.SkillType skill, ref float result)
        {
            if (skill != Skills.SkillType.Blocking) return;
            if (character == null) return;
            if (!TrinketData.HasIronBrooch(character)) return;
            float blockPct = ViableTrinketsPlugin.IronBlockArmorPct != null
                ? ViableTrinketsPlugin.IronBlockArmorPct.Value : 50f;
            if (blockPct == 0f) return;
            // Additive bonus: blockPct 50 adds 1.0 to the factor and 25 adds 0.5; a value of 0
            // adds nothing, and a negative value lowers the factor.
            result = result + blockPct / 50f;
        }
    }
}
