/*
 * Checks the trinket changes the plugin makes in the game: values written into the item database,
 * the three custom status effects, and the adrenaline given on a kill. Each test reads prefabs
 * through the Shared and Effect helpers, and after changing a setting it calls Db.CopyOtherDB(Db)
 * so the prefabs carry the new value before asserting.
 */
using System.Linq;
using UnityEngine;
using ViableTrinkets;
using Xunit;
using static HitData;

namespace Tests
{
  public class GameTests : PluginTest
  {
    [Fact]
    public void J2_TheItemDatabaseReworksEveryTrinketAndNothingElse()
    {
      foreach (string prefab in TrinketData.TrinketPrefabs)
      {
        Assert.Equal(50f, Shared(prefab).m_maxAdrenaline);
        // Every trinket costs 50 and its effect lasts 30 seconds, except
        // TrinketFlametalStaminaHealth, whose one-second effect gives its 60 health and 60 stamina
        // up front.
        Assert.Equal(prefab == "TrinketFlametalStaminaHealth" ? 1f : 30f, Shared(prefab).m_fullAdrenalineSE.m_ttl);
      }
      SE_Stats brimstone = Effect("TrinketFlametalStaminaHealth");
      Assert.Equal((60f, 60f), (brimstone.m_healthUpFront, brimstone.m_staminaUpFront));
      Assert.Equal(2f, Effect("TrinketBronzeHealth").m_healthRegenMultiplier);

      SE_Stats crystal = Effect("TrinketSilverResist");
      // The crystal's modifiers are compared in list order, Blunt then Slash then Pierce; the
      // witch's below are sorted first, so their order is not checked.
      Assert.Equal(new[] { DamageType.Blunt, DamageType.Slash, DamageType.Pierce }, crystal.m_mods.Select(mod => mod.m_type));
      Assert.All(crystal.m_mods, mod => Assert.Equal(DamageModifier.Resistant, mod.m_modifier));
      Assert.Equal(-0.25f, crystal.m_speedModifier);

      SE_Stats witch = Effect("TrinketBloodGoldStamina");
      Assert.Equal(new[] { DamageType.Fire, DamageType.Frost, DamageType.Lightning }, witch.m_mods.Select(mod => mod.m_type).OrderBy(type => type));
      Assert.All(witch.m_mods, mod => Assert.Equal(DamageModifier.SlightlyResistant, mod.m_modifier));
      Assert.Equal(40f, witch.m_eitrUpFront);

      DamageTypes magic = Effect("TrinketFlametalEitr").m_percentigeDamageModifiers;
      Assert.All(new[] { magic.m_fire, magic.m_frost, magic.m_lightning, magic.m_poison, magic.m_spirit }, pct => Assert.Equal(0.25f, pct));

      Assert.IsType<SE_FinsOfDestiny>(Effect("TrinketChitinSwim"));
      Assert.IsType<SE_Neckstabber>(Effect("TrinketBloodGoldHealth"));
      Assert.IsType<SE_IronBrooch>(Effect("TrinketIronHealth"));
      // SwordIron is not a trinket, so its cost of 100 and its 5 armour show that other items are
      // left untouched.
      Assert.Equal((100f, 5f), (Shared("SwordIron").m_maxAdrenaline, Effect("SwordIron").m_addArmor));

      ViableTrinketsPlugin.GlobalAdrenalineCost.Value = 65f;
      Db.CopyOtherDB(Db);
      Assert.Equal(65f, Shared("TrinketBronzeHealth").m_maxAdrenaline);
    }

    [Fact]
    public void J2_AResistanceLevelOutsideTheListFallsBack()
    {
      // VeryResistant is an accepted level and is used as given; Immune is outside the list, so
      // the witch falls back to SlightlyResistant, the value J2 sees at fresh settings.
      ViableTrinketsPlugin.CrystalResistLevel.Value = "VeryResistant";
      ViableTrinketsPlugin.WitchElementalResist.Value = "Immune";
      Db.CopyOtherDB(Db);
      Assert.All(Effect("TrinketSilverResist").m_mods, mod => Assert.Equal(DamageModifier.VeryResistant, mod.m_modifier));
      Assert.All(Effect("TrinketBloodGoldStamina").m_mods, mod => Assert.Equal(DamageModifier.SlightlyResistant, mod.m_modifier));
    }

    [Fact]
    public void J3_FinsOfDestinyWorkOnlyWhileWet()
    {
      SE_FinsOfDestiny fins = (SE_FinsOfDestiny)Effect("TrinketChitinSwim");
      SE_Stats wet = ScriptableObject.CreateInstance<SE_Stats>();
      wet.name = "Wet";
      // A bare SE_Stats named Wet is enough to count as wet; with it present the fins double both
      // regenerations and add 0.2 speed.
      Player.GetSEMan().AddStatusEffect(wet);
      Player.GetSEMan().AddStatusEffect(fins);
      Assert.Equal((2f, 2f, 0.2f), (fins.m_healthRegenMultiplier, fins.m_staminaRegenMultiplier, fins.m_speedModifier));

      Player.GetSEMan().RemoveStatusEffect("Wet".GetStableHashCode());
      // The fins drop back to 1, 1 and 0 only after an update, so removing Wet alone would not
      // satisfy the assertion below.
      Player.GetSEMan().Update(0.1f);
      Assert.Equal((1f, 1f, 0f), (fins.m_healthRegenMultiplier, fins.m_staminaRegenMultiplier, fins.m_speedModifier));
    }

    [Fact]
    public void J4_NeckstabberAddsPoisonToAHit()
    {
      StatusEffect neckstabber = Effect("TrinketBloodGoldHealth");
      Player.GetSEMan().AddStatusEffect(neckstabber);
      // The hit starts with no damage, so the 120 poison is a fixed amount and not a share of the
      // hit.
      HitData hit = new HitData();
      neckstabber.ModifyAttack(Skills.SkillType.Swords, ref hit);
      Assert.Equal(120f, hit.m_damage.m_poison);
    }

    [Fact]
    public void J5_IronBroochRaisesArmourAndBlockingOnlyWhileActive()
    {
      SE_IronBrooch brooch = (SE_IronBrooch)Effect("TrinketIronHealth");
      Assert.Equal((0.5f, -0.1f), (brooch.m_armorMultiplier, brooch.m_speedModifier));
      Assert.StartsWith("Block armour: +50%", brooch.m_tooltip);

      Player.GetSEMan().AddStatusEffect(brooch);
      // The blocking factor reads 1.2 with the brooch and 0.2 once it is removed, so the brooch
      // adds 1.0; swords stays at 0, so only blocking is raised.
      Assert.Equal(1.2f, Player.GetSkillFactor(Skills.SkillType.Blocking), 0.0001f);
      Assert.Equal(0f, Player.GetSkillFactor(Skills.SkillType.Swords));
      Player.GetSEMan().RemoveStatusEffect(brooch.name.GetStableHashCode());
      Assert.Equal(0.2f, Player.GetSkillFactor(Skills.SkillType.Blocking), 0.0001f);

      Character troll = new GameObject("Troll").AddComponent<Character>();
      troll.GetSEMan().AddStatusEffect(brooch);
      Assert.Equal(1f, troll.GetSkillFactor(Skills.SkillType.Blocking));
      Object.Destroy(troll.gameObject);
    }

    [Fact]
    public void J6_APlayersKillGivesAdrenalineAndNoOtherDoes()
    {
      Character boar = new GameObject("Boar").AddComponent<Character>();
      boar.m_lastHit = new HitData();
      boar.m_lastHit.SetAttacker(Player);
      boar.OnDeath();
      // A kill whose last hit came from the player adds 3 adrenaline at fresh settings.
      Assert.Equal(3f, Player.m_adrenaline);

      // A self-kill, a death with no last hit, and a player kill with AdrenalineOnKill at 0 must
      // each leave the 3 unchanged; the null last hit must not throw.
      boar.m_lastHit.SetAttacker(boar);
      boar.OnDeath();
      boar.m_lastHit = null;
      boar.OnDeath();
      ViableTrinketsPlugin.AdrenalineOnKill.Value = 0;
      boar.m_lastHit = new HitData();
      boar.m_lastHit.SetAttacker(Player);
      boar.OnDeath();
      Assert.Equal(3f, Player.m_adrenaline);
      Object.Destroy(boar.gameObject);
    }
  }
}
