/*
 * Rewrites the full-adrenaline status effects of a fixed set of trinket item prefabs, using values
 * from the plugin's config. ApplyAll walks an ObjectDB, sets each trinket's adrenaline cost, and
 * either swaps in a newly built custom effect or resets and refills the prefab's own SE_Stats. The
 * three builders copy the original's presentation fields and clear every stat before setting their
 * own. HasIronBrooch is read by the skill-factor patches. UpdateAdrenalineOnInventories pushes the
 * current cost and effect reference onto item instances that players already hold.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace ViableTrinkets
{
    internal static class TrinketData
    {
        /// <summary>
        /// Prefab names that the code touches; names are compared exactly, so casing must match the
        /// game objects.
        /// </summary>
        internal static readonly HashSet<string> TrinketPrefabs = new()
        {
            "TrinketBronzeHealth",
            "TrinketBronzeStamina",
            "TrinketIronHealth",
            "TrinketIronStamina",
            "TrinketChitinSwim",
            "TrinketSilverDamage",
            "TrinketSilverResist",
            "TrinketBlackDamageHealth",
            "TrinketBlackStamina",
            "TrinketCarapaceEitr",
            "TrinketScaleStaminaDamage",
            "TrinketFlametalEitr",
            "TrinketFlametalStaminaHealth",
            "TrinketBloodGoldStamina",
            "TrinketBloodGoldHealth"
        };

        /// <summary>
        /// Safe to call more than once: effects changed in place are cleared first, and the custom
        /// effects are rebuilt from whatever effect the item holds at the time.
        /// </summary>
        internal static void ApplyAll(ObjectDB db)
        {
            if (db == null || db.m_items == null) return;
            for (int i = 0; i < db.m_items.Count; i++)
            {
                GameObject go = db.m_items[i];
                if (go == null || !TrinketPrefabs.Contains(go.name)) continue;
                ItemDrop drop = go.GetComponent<ItemDrop>();
                if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null) continue;

                ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
                // Set before the null-effect check, so a listed trinket without a full-adrenaline
                // effect still gets the configured cost.
                shared.m_maxAdrenaline = ViableTrinketsPlugin.GlobalAdrenalineCost.Value;

                StatusEffect original = shared.m_fullAdrenalineSE;
                if (original == null) continue;
                // The dump runs before any change, so the log shows the effect as it was on entry
                // to this pass.
                if (ViableTrinketsPlugin.EnableDiagnostics != null && ViableTrinketsPlugin.EnableDiagnostics.Value)
                    DumpObject($"{go.name} SE", original, "StatusEffect");

                if (go.name == "TrinketChitinSwim")
                {
                    // Replaces the effect with a new object rather than editing the original,
                    // because the needed behaviour lives in the subclass.
                    shared.m_fullAdrenalineSE = BuildFinsSE(original);
                }
                else if (go.name == "TrinketBloodGoldHealth")
                {
                    shared.m_fullAdrenalineSE = BuildNeckstabberSE(original);
                }
                else if (go.name == "TrinketIronHealth")
                {
                    shared.m_fullAdrenalineSE = BuildIronBroochSE(original);
                }
                else
                {
                    // Effects that are not SE_Stats are left as they are.
                    if (original is not SE_Stats stats) continue;
                    // This trinket is skipped because ApplyEffect gives it a fixed 1-second
                    // lifetime.
                    if (go.name != "TrinketFlametalStaminaHealth") stats.m_ttl = ViableTrinketsPlugin.GlobalDuration.Value;
                    ApplyEffect(go.name, stats);
                }
            }
        }

        /// <summary>
        /// Brings items already in players' inventories in line with the current config cost and
        /// with the effect reference on the ObjectDB prefab.
        /// </summary>
        internal static void UpdateAdrenalineOnInventories()
        {
            float cost = ViableTrinketsPlugin.GlobalAdrenalineCost.Value;
            List<Player> players = Player.GetAllPlayers();
            if (players == null) return;

            for (int p = 0; p < players.Count; p++)
            {
                Player player = players[p];
                if (player == null) continue;
                Inventory inv = player.GetInventory();
                if (inv == null) continue;
                List<ItemDrop.ItemData> items = inv.GetAllItems();
                if (items == null) continue;

                for (int j = 0; j < items.Count; j++)
                {
                    ItemDrop.ItemData instance = items[j];
                    if (instance == null || instance.m_shared == null) continue;

                    string prefabName = null;
                    if (instance.m_dropPrefab != null) prefabName = instance.m_dropPrefab.name;
                    // Items are matched by the name of their drop prefab; items without one are
                    // skipped.
                    if (prefabName == null || !TrinketPrefabs.Contains(prefabName)) continue;

                    instance.m_shared.m_maxAdrenaline = cost;
                    var db = ObjectDB.instance;
                    if (db != null)
                    {
                        var prefab = db.GetItemPrefab(prefabName);
                        if (prefab != null)
                        {
                            var drop = prefab.GetComponent<ItemDrop>();
                            if (drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null)
                            {
                                // Copies the reference so the instance uses whatever effect
                                // ApplyAll left on the prefab.
                                instance.m_shared.m_fullAdrenalineSE = drop.m_itemData.m_shared.m_fullAdrenalineSE;
                            }
                        }
                    }
                }
            }
        }

        // ==================================================================
        // SE builders
        // ==================================================================

        private static void ClearAllEffects(SE_Stats se)
        {
            // Resets every stat to a neutral value: multipliers go to 1, additive values to 0,
            // skills to None and the damage modifier to 1, so only what a builder or ApplyEffect
            // sets afterwards takes effect.
            se.m_healthRegenMultiplier = 1f;
            se.m_staminaRegenMultiplier = 1f;
            se.m_eitrRegenMultiplier = 1f;
            se.m_healthUpFront = 0f;
            se.m_staminaUpFront = 0f;
            se.m_eitrUpFront = 0f;
            se.m_healthOverTime = 0f;
            se.m_healthOverTimeDuration = 0f;
            se.m_staminaOverTime = 0f;
            se.m_staminaOverTimeDuration = 0f;
            se.m_eitrOverTime = 0f;
            se.m_eitrOverTimeDuration = 0f;
            se.m_healthPerTick = 0f;
            se.m_tickInterval = 0f;
            se.m_staminaDrainPerSec = 0f;
            se.m_speedModifier = 0f;
            se.m_swimSpeedModifier = 0f;
            se.m_jumpModifier = Vector3.zero;
            se.m_fallDamageModifier = 0f;
            se.m_maxMaxFallSpeed = 0f;
            se.m_windMovementModifier = 0f;
            se.m_windRunStaminaModifier = 0f;
            se.m_armorMultiplier = 0f;
            se.m_addArmor = 0f;
            se.m_runStaminaUseModifier = 0f;
            se.m_jumpStaminaUseModifier = 0f;
            se.m_attackStaminaUseModifier = 0f;
            se.m_blockStaminaUseModifier = 0f;
            se.m_blockStaminaUseFlatValue = 0f;
            se.m_dodgeStaminaUseModifier = 0f;
            se.m_swimStaminaUseModifier = 0f;
            se.m_sneakStaminaUseModifier = 0f;
            se.m_runStaminaDrainModifier = 0f;
            se.m_homeItemStaminaUseModifier = 0f;
            se.m_adrenalineUpFront = 0f;
            se.m_adrenalineModifier = 0f;
            se.m_staggerModifier = 0f;
            se.m_timedBlockBonus = 0f;
            se.m_skillLevel = Skills.SkillType.None;
            se.m_skillLevelModifier = 0f;
            se.m_skillLevel2 = Skills.SkillType.None;
            se.m_skillLevelModifier2 = 0f;
            se.m_raiseSkill = Skills.SkillType.None;
            se.m_raiseSkillModifier = 0f;
            se.m_modifyAttackSkill = Skills.SkillType.None;
            se.m_damageModifier = 1f;
            se.m_noiseModifier = 0f;
            se.m_stealthModifier = 0f;
            se.m_addMaxCarryWeight = 0f;
            // The list is created when null and then emptied, so callers can always Add to m_mods.
            if (se.m_mods == null) se.m_mods = new List<HitData.DamageModPair>();
            se.m_mods.Clear();
            ClearDamageTypes(ref se.m_percentigeDamageModifiers);
            // Runs after CopyBaseSE in the builders, so the copied tooltip is wiped and each
            // builder must set its own; effects changed through ApplyEffect end with an empty
            // m_tooltip.
            se.m_tooltip = "";
        }

        /// <summary>
        /// Order matters: the presentation fields are copied first, then the stats are cleared,
        /// then the config values are set.
        /// </summary>
        private static SE_FinsOfDestiny BuildFinsSE(StatusEffect original)
        {
            var se = ScriptableObject.CreateInstance<SE_FinsOfDestiny>();
            CopyBaseSE(original, se);
            ClearAllEffects(se);
            se.name = "SE_FinsOfDestiny";
            se.m_ttl = ViableTrinketsPlugin.GlobalDuration.Value;
            // Config percents become fractions: FinsRegenPct 100 gives RegenBonus 1.0, which means
            // double regen while wet.
            se.RegenBonus = ViableTrinketsPlugin.FinsRegenPct.Value / 100f;
            se.SpeedBonus = ViableTrinketsPlugin.FinsSpeedPct.Value / 100f;
            // Left neutral here because SE_FinsOfDestiny sets these fields at runtime from the Wet
            // state.
            se.m_healthRegenMultiplier = 1f;
            se.m_staminaRegenMultiplier = 1f;
            se.m_speedModifier = 0f;
            se.m_tooltip =
                "While 'Wet':\n" +
                $"Health & Stamina regen: +{ViableTrinketsPlugin.FinsRegenPct.Value:0}%\n" +
                $"Movement speed: +{ViableTrinketsPlugin.FinsSpeedPct.Value:0}%";
            return se;
        }

        private static SE_Neckstabber BuildNeckstabberSE(StatusEffect original)
        {
            var se = ScriptableObject.CreateInstance<SE_Neckstabber>();
            CopyBaseSE(original, se);
            ClearAllEffects(se);
            se.name = "SE_Neckstabber";
            se.m_ttl = ViableTrinketsPlugin.GlobalDuration.Value;
            // Added in full to each attack's poison damage by SE_Neckstabber.ModifyAttack.
            se.FlatPoison = ViableTrinketsPlugin.NeckstabberPoison.Value;
            se.m_tooltip = $"Poison: +{ViableTrinketsPlugin.NeckstabberPoison.Value:0}";
            return se;
        }

        private static SE_IronBrooch BuildIronBroochSE(StatusEffect original)
        {
            var se = ScriptableObject.CreateInstance<SE_IronBrooch>();
            CopyBaseSE(original, se);
            ClearAllEffects(se);
            se.name = "SE_IronBrooch";
            se.m_ttl = ViableTrinketsPlugin.GlobalDuration.Value;

            // Example: IronArmorPct 50 gives 0.5 and IronMovePenalty -10 gives -0.1.
            se.m_armorMultiplier = ViableTrinketsPlugin.IronArmorPct.Value / 100f;
            se.m_speedModifier = ViableTrinketsPlugin.IronMovePenalty.Value / 100f;

            // The display fields keep the raw percents, because the tooltip formats them as whole
            // numbers.
            se.DisplayArmorPct = ViableTrinketsPlugin.IronArmorPct.Value;
            se.DisplayMovePct = ViableTrinketsPlugin.IronMovePenalty.Value;
            // Falls back to 50 when the block config entry does not exist, the same default
            // ApplyBlockingBonus uses.
            se.DisplayBlockPct = ViableTrinketsPlugin.IronBlockArmorPct != null ? ViableTrinketsPlugin.IronBlockArmorPct.Value : 50f;

            // Called after the display fields are set, so the stored tooltip shows the configured
            // numbers.
            se.m_tooltip = se.GetTooltipString();
            return se;
        }

        /// <summary>
        /// True if the character has the iron brooch effect active:
        /// tracked by SE_IronBrooch, or found among its status effects.
        /// </summary>
        internal static bool HasIronBrooch(Character c)
        {
            // Checks the static set kept by SE_IronBrooch first; the reflected list scan runs only
            // when the character is not in it.
            if (c == null) return false;
            if (SE_IronBrooch.IsActiveOn(c)) return true;
            var seman = c.GetSEMan();
            if (seman == null) return false;
            try
            {
                // Looked up again on each call here, and any reflection error gives false.
                var field = typeof(SEMan).GetField("m_statusEffects", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (field != null)
                {
                    System.Collections.IList effects = field.GetValue(seman) as System.Collections.IList;
                    if (effects != null)
                    {
                        for (int i = 0; i < effects.Count; i++)
                        {
                            if (IsIronBroochEffect(effects[i] as StatusEffect)) return true;
                        }
                    }
                }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// An effect counts as an iron brooch if it has that type, if its name contains
        /// SE_IronBrooch, or if its tooltip contains either spelling of Block armour, in any case.
        /// </summary>
        private static bool IsIronBroochEffect(StatusEffect e)
        {
            if (e == null) return false;
            if (e is SE_IronBrooch) return true;
            var name = e.name ?? "";
            if (name.IndexOf("SE_IronBrooch", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            var tooltip = e.m_tooltip ?? "";
            if (tooltip.IndexOf("Block armour", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (tooltip.IndexOf("Block armor", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        /// <summary>
        /// Copies only identity and presentation, such as name, icon, tooltip, animation, start and
        /// stop effects and messages, so the new effect looks like the original but keeps none of
        /// its stats.
        /// </summary>
        private static void CopyBaseSE(StatusEffect src, StatusEffect dst)
        {
            dst.m_name = src.m_name;
            dst.m_icon = src.m_icon;
            dst.m_tooltip = src.m_tooltip;
            dst.m_activationAnimation = src.m_activationAnimation;
            dst.m_startEffects = src.m_startEffects;
            dst.m_stopEffects = src.m_stopEffects;
            dst.m_startMessageType = src.m_startMessageType;
            dst.m_stopMessageType = src.m_stopMessageType;
        }

        /// <summary>
        /// Clears the effect, then sets only the stats for the given prefab; a name with no case is
        /// left with every stat cleared.
        /// </summary>
        private static void ApplyEffect(string prefab, SE_Stats se)
        {
            ClearAllEffects(se);

            switch (prefab)
            {
                case "TrinketBronzeHealth":
                    // Example: HeartHealthRegen 50 gives a multiplier of 1.5.
                    se.m_healthRegenMultiplier = 1f + ViableTrinketsPlugin.HeartHealthRegen.Value / 100f;
                    break;
                case "TrinketBronzeStamina":
                    se.m_staminaRegenMultiplier = 1f + ViableTrinketsPlugin.BronzeStaminaRegen.Value / 100f;
                    break;
                case "TrinketIronStamina":
                    se.m_speedModifier = ViableTrinketsPlugin.NimbleMoveSpeed.Value / 100f;
                    // NimbleJumpY is used as it stands as the vertical part of the jump modifier,
                    // not divided by 100.
                    se.m_jumpModifier = new Vector3(0f, ViableTrinketsPlugin.NimbleJumpY.Value, 0f);
                    se.m_staminaUpFront = ViableTrinketsPlugin.NimbleStaminaRestore.Value;
                    break;
                case "TrinketSilverDamage":
                    SetDamagePct(ref se.m_percentigeDamageModifiers, "m_pierce",
                        ViableTrinketsPlugin.WolfPiercePct.Value / 100f);
                    break;
                case "TrinketSilverResist":
                    // One configured level is applied alike to blunt, slash and pierce damage.
                    var resistMod = ParseResist(ViableTrinketsPlugin.CrystalResistLevel.Value);
                    se.m_mods.Add(new HitData.DamageModPair() { m_type = HitData.DamageType.Blunt, m_modifier = resistMod });
                    se.m_mods.Add(new HitData.DamageModPair() { m_type = HitData.DamageType.Slash, m_modifier = resistMod });
                    se.m_mods.Add(new HitData.DamageModPair() { m_type = HitData.DamageType.Pierce, m_modifier = resistMod });
                    se.m_speedModifier = ViableTrinketsPlugin.CrystalMovePenalty.Value / 100f;
                    break;
                case "TrinketBlackDamageHealth":
                    SetDamagePct(ref se.m_percentigeDamageModifiers, "m_blunt", ViableTrinketsPlugin.BraceletsBluntPct.Value / 100f);
                    break;
                case "TrinketScaleStaminaDamage":
                    SetDamagePct(ref se.m_percentigeDamageModifiers, "m_slash", ViableTrinketsPlugin.ResoundingSlashPct.Value / 100f);
                    break;
                case "TrinketBlackStamina":
                    // The block stamina value is a fraction, while the parry bonus and the dodge
                    // skill levels are taken as they stand from config.
                    se.m_blockStaminaUseModifier = ViableTrinketsPlugin.EvasionBlockStaminaPct.Value / 100f;
                    se.m_timedBlockBonus = ViableTrinketsPlugin.EvasionParryBonus.Value;
                    se.m_skillLevel = Skills.SkillType.Dodge;
                    se.m_skillLevelModifier = ViableTrinketsPlugin.EvasionDodgeSkill.Value;
                    break;
                case "TrinketCarapaceEitr":
                    se.m_eitrRegenMultiplier = 1f + ViableTrinketsPlugin.PulsatingEitrRegen.Value / 100f;
                    break;
                case "TrinketFlametalEitr":
                    // The same fraction goes to all five elemental and spirit damage types; for
                    // example, 20 gives 0.2 on each.
                    float magicMul = ViableTrinketsPlugin.JormundlingMagicPct.Value / 100f;
                    SetDamagePct(ref se.m_percentigeDamageModifiers, "m_fire", magicMul);
                    SetDamagePct(ref se.m_percentigeDamageModifiers, "m_frost", magicMul);
                    SetDamagePct(ref se.m_percentigeDamageModifiers, "m_lightning", magicMul);
                    SetDamagePct(ref se.m_percentigeDamageModifiers, "m_poison", magicMul);
                    SetDamagePct(ref se.m_percentigeDamageModifiers, "m_spirit", magicMul);
                    break;
                case "TrinketFlametalStaminaHealth":
                    // A 1-second lifetime together with up-front health and stamina makes this
                    // trinket an instant restore.
                    se.m_ttl = 1f;
                    se.m_healthUpFront = ViableTrinketsPlugin.BrimstoneHealth.Value;
                    se.m_staminaUpFront = ViableTrinketsPlugin.BrimstoneStamina.Value;
                    se.m_eitrUpFront = 0f;
                    break;
                case "TrinketBloodGoldStamina":
                    // Frost, lightning and fire all get the same parsed resistance level.
                    var bgResist = ParseResist(ViableTrinketsPlugin.WitchElementalResist.Value);
                    se.m_mods.Add(new HitData.DamageModPair() { m_type = HitData.DamageType.Frost, m_modifier = bgResist });
                    se.m_mods.Add(new HitData.DamageModPair() { m_type = HitData.DamageType.Lightning, m_modifier = bgResist });
                    se.m_mods.Add(new HitData.DamageModPair() { m_type = HitData.DamageType.Fire, m_modifier = bgResist });
                    se.m_eitrUpFront = ViableTrinketsPlugin.WitchEitrRestore.Value;
                    break;
            }
        }

        /// <summary>
        /// Zeros the ten damage types, including chop and pickaxe, which SetDamagePct cannot set.
        /// </summary>
        private static void ClearDamageTypes(ref HitData.DamageTypes dt)
        {
            dt.m_blunt = 0f; dt.m_slash = 0f; dt.m_pierce = 0f;
            dt.m_chop = 0f; dt.m_pickaxe = 0f;
            dt.m_fire = 0f; dt.m_frost = 0f; dt.m_lightning = 0f;
            dt.m_poison = 0f; dt.m_spirit = 0f;
        }

        /// <summary>
        /// Maps a field name to a struct member; a name it does not know leaves the struct
        /// unchanged.
        /// </summary>
        private static void SetDamagePct(ref HitData.DamageTypes dt, string field, float value)
        {
            switch (field)
            {
                case "m_blunt": dt.m_blunt = value; break;
                case "m_slash": dt.m_slash = value; break;
                case "m_pierce": dt.m_pierce = value; break;
                case "m_fire": dt.m_fire = value; break;
                case "m_frost": dt.m_frost = value; break;
                case "m_lightning": dt.m_lightning = value; break;
                case "m_poison": dt.m_poison = value; break;
                case "m_spirit": dt.m_spirit = value; break;
            }
        }

        /// <summary>
        /// Any string other than the two named levels, including Resistant itself, gives Resistant.
        /// </summary>
        private static HitData.DamageModifier ParseResist(string s)
        {
            switch (s)
            {
                case "SlightlyResistant": return HitData.DamageModifier.SlightlyResistant;
                case "VeryResistant": return HitData.DamageModifier.VeryResistant;
                default: return HitData.DamageModifier.Resistant;
            }
        }

        /// <summary>
        /// Same pattern for weaknesses: any string other than SlightlyWeak or VeryWeak gives Weak.
        /// </summary>
        private static HitData.DamageModifier ParseWeak(string s)
        {
            switch (s)
            {
                case "SlightlyWeak": return HitData.DamageModifier.SlightlyWeak;
                case "VeryWeak": return HitData.DamageModifier.VeryWeak;
                default: return HitData.DamageModifier.Weak;
            }
        }

        private static void DumpObject(string label, object obj, string title)
        {
            if (obj == null) return;
            var sb = new StringBuilder();
            sb.AppendLine($"===== {label} ({title}) =====");
            Type t = obj.GetType();
            sb.AppendLine($"Type: {t.FullName}");
            // Walks from the runtime type up to object, reading only the fields each level
            // declares, so every field is printed once under the type that declares it.
            for (; t != null && t != typeof(object); t = t.BaseType)
            {
                foreach (var fld in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    try
                    {
                        var v = fld.GetValue(obj);
                        sb.AppendLine($"  FIELD  {fld.Name} ({fld.FieldType.Name}) = {Format(v)}");
                    }
                    catch { }
                }
            }
            ViableTrinketsPlugin.Log(sb.ToString());
        }

        private static string Format(object v)
        {
            if (v == null) return "null";
            if (v is float f) return f.ToString("0.###");
            // A destroyed Unity object fails Unity's overloaded null check and is printed through
            // ToString instead of its name.
            if (v is UnityEngine.Object uo && uo != null) return uo ? uo.name : "null";
            return v.ToString();
        }
    }
}
