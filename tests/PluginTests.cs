/*
 * Checks the plugin's loading, the delayed reapplying of changed settings, the reload of an edited
 * settings file, the diagnostic dump and unloading. Frame advances the watcher's clock, so each
 * wait here is simulated time, and the caught log text shows what the plugin did.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using Example;
using HarmonyLib;
using ServerSync;
using ViableTrinkets;
using Xunit;

namespace Tests
{
  public class PluginTests : PluginTest
  {
    [Fact]
    public void J1_LoadingWritesEverySettingAndInstallsPatchesAndWatcher()
    {
      string[] lines = File.ReadAllLines(ConfigPath);
      string[] sections = lines.Where(line => line.StartsWith("[")).ToArray();
      // Sixteen sections, from 00 General to 15 Neckstabber, hold 30 settings, and each is also a
      // public static entry with exactly one ConfigurationManagerAttributes tag.
      Assert.Equal(16, sections.Length);
      Assert.Equal("[00 - General]", sections[0]);
      Assert.Equal("[15 - Neckstabber]", sections[15]);
      Assert.Equal(30, lines.Count(line => line.Contains(" = ") && !line.StartsWith("#")));

      ConfigEntryBase[] entries = typeof(ViableTrinketsPlugin).GetFields(BindingFlags.Public | BindingFlags.Static)
        .Select(field => field.GetValue(null)).OfType<ConfigEntryBase>().ToArray();
      Assert.Equal(30, entries.Length);
      Assert.All(entries, entry => Assert.Single(entry.Description.Tags.OfType<ConfigurationManagerAttributes>()));

      Assert.Contains(ViableTrinketsPlugin.ModGUID, Harmony.GetPatchInfo(AccessTools.Method(typeof(Character), "OnDeath")).Owners);
      Assert.NotNull(Plugin.GetComponent<ConfigReloadWatcher>());
      Assert.Contains("[ViableTrinkets] Loaded v1.1.0", Log.ToString());
    }

    [Fact]
    public void J7_ChangedSettingsAreReappliedOnceASecondLater()
    {
      // The first second is let pass and the log cleared so that only what follows is counted;
      // changing AdrenalineOnKill alone triggers no reapply.
      Frame(1f);
      Log.GetStringBuilder().Clear();
      ViableTrinketsPlugin.AdrenalineOnKill.Value = 5;
      Frame(1.1f);
      Assert.DoesNotContain("Config applied", Log.ToString());

      ViableTrinketsPlugin.GlobalAdrenalineCost.Value = 70f;
      Frame(0.5f);
      Assert.Equal(50f, Shared("TrinketBronzeHealth").m_maxAdrenaline);
      // This second change, 0.5 seconds after the first, does not restart the wait: 0.6 seconds
      // later, 1.1 after the first change, both are applied, the carried item included, and only
      // one Config applied line appears.
      ViableTrinketsPlugin.HeartHealthRegen.Value = 50f;
      Frame(0.6f);
      Assert.Equal(70f, Shared("TrinketBronzeHealth").m_maxAdrenaline);
      Assert.Equal(1.5f, Effect("TrinketBronzeHealth").m_healthRegenMultiplier);
      ItemDrop.ItemData carried = Player.GetInventory().GetAllItems().Single();
      Assert.Equal(70f, carried.m_shared.m_maxAdrenaline);
      Assert.Same(Shared("TrinketBronzeHealth").m_fullAdrenalineSE, carried.m_shared.m_fullAdrenalineSE);
      Frame(5f);
      Assert.Single(Regex.Matches(Log.ToString(), "Config applied to trinkets."));
    }

    [Fact]
    public void J8_AnEditOnDiskIsReloadedAtTheMinutesPoll()
    {
      EditConfig("Global Adrenaline Cost = 50", "Global Adrenaline Cost = 80");
      // The edit is stamped a minute ahead; at 59 seconds it is not yet read and at 61 it is, so
      // the file is polled about once a minute.
      Frame(59f);
      Assert.Equal(50f, ViableTrinketsPlugin.GlobalAdrenalineCost.Value);
      Frame(2f);
      Assert.Equal(80f, ViableTrinketsPlugin.GlobalAdrenalineCost.Value);
      Assert.Equal(80f, Shared("TrinketBronzeHealth").m_maxAdrenaline);
      Assert.Contains("Config file changed on disk — reloaded and applied.", Log.ToString());
    }

    [Fact]
    public void J9_DiagnosticsDumpEachTrinketsEffectFieldByField()
    {
      Assert.DoesNotContain("=====", Log.ToString());
      ViableTrinketsPlugin.EnableDiagnostics.Value = true;
      Db.CopyOtherDB(Db);
      Assert.Contains("===== TrinketBronzeHealth SE (StatusEffect) =====", Log.ToString());
      Assert.Contains("FIELD  m_healthRegenMultiplier (Single) = 2", Log.ToString());
    }

    [Fact]
    public void J12_UnloadingLeavesALaterItemDatabaseVanilla()
    {
      // Once the plugin is destroyed, a database built afterwards keeps a trinket's cost of 100
      // and a plain SE_Stats effect.
      UnityEngine.Object.Destroy(Plugin.gameObject);
      ObjectDB later = World.BuildObjectDB();
      ItemDrop.ItemData.SharedData shared = later.GetItemPrefab("TrinketChitinSwim").GetComponent<ItemDrop>().m_itemData.m_shared;
      UnityEngine.Object.Destroy(later.gameObject);
      Assert.Equal(100f, shared.m_maxAdrenaline);
      Assert.IsType<SE_Stats>(shared.m_fullAdrenalineSE);
    }
  }
}
