/*
 * Registers the plugin, binds every trinket setting through ServerSync so the host's values can
 * reach clients, and installs the trinket patches and a reload watcher. Awake binds all entries
 * first. It then subscribes most of them, so a change only raises a reapply request. The watcher
 * component turns those requests into one call to ReapplyEffects, which pushes the current values
 * onto the trinket items and inventories. Instance is set before anything else because the static
 * logging helpers read it. The static ConfigEntry fields stay null until Awake has bound them.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using ServerSync;
using System;
using TMPro;
using UnityEngine;

namespace ViableTrinkets
{
  /// <summary>
  /// The two BepInProcess attributes let the plugin load in both the game client and the dedicated
  /// server executable.
  /// </summary>
  [BepInPlugin(ModGUID, ModName, ModVersion)]
  [BepInProcess("valheim.exe")]
  [BepInProcess("valheim_server.exe")]
  public class ViableTrinketsPlugin : BaseUnityPlugin
  {
    public const string ModGUID = "evrevo.ViableTrinkets";
    public const string ModName = "Viable Trinkets";
    public const string ModVersion = "1.1.0";

    /// <summary>
    /// Assigned at the start of Awake; Log and LogError do nothing while it is null.
    /// </summary>
    internal static ViableTrinketsPlugin Instance;
    /// <summary>
    /// One Harmony instance keyed by ModGUID, so UnpatchSelf in OnDestroy removes exactly the
    /// patches that PatchAll added here.
    /// </summary>
    private readonly Harmony _harmony = new Harmony(ModGUID);
    /// <summary>
    /// Created first in Awake because every BindSynced call registers its entry with it; it is also
    /// handed to the watcher, which checks IsSourceOfTruth before reloading from disk.
    /// </summary>
    private ConfigSync _configSync;
    private ConfigReloadWatcher _watcher;

    //  00 - General
    public static ConfigEntry<bool> LockConfig;
    /// <summary>
    /// Bound with synchronizedSetting set to false, so each machine keeps its own value.
    /// </summary>
    public static ConfigEntry<bool> EnableDiagnostics;
    public static ConfigEntry<float> GlobalDuration;
    public static ConfigEntry<float> GlobalAdrenalineCost;
    public static ConfigEntry<int> AdrenalineOnKill;

    //  07 - Crystal Heart
    public static ConfigEntry<string> CrystalResistLevel;
    public static ConfigEntry<float> CrystalMovePenalty;

    //  14 - Witch Crown
    public static ConfigEntry<string> WitchElementalResist;
    public static ConfigEntry<float> WitchEitrRestore;

    //  01 - Heart of the Forest
    public static ConfigEntry<float> HeartHealthRegen;

    //  02 - Bronze Pendant
    public static ConfigEntry<float> BronzeStaminaRegen;

    //  03 - Iron Brooch
    public static ConfigEntry<float> IronArmorPct;
    public static ConfigEntry<float> IronMovePenalty;
    public static ConfigEntry<float> IronBlockArmorPct;

    //  04 - Nimble Anklet
    public static ConfigEntry<float> NimbleMoveSpeed;
    public static ConfigEntry<float> NimbleJumpY;
    public static ConfigEntry<float> NimbleStaminaRestore;

    //  05 - Fins of Destiny
    public static ConfigEntry<float> FinsRegenPct;
    public static ConfigEntry<float> FinsSpeedPct;

    //  06 - Wolf Sight
    public static ConfigEntry<float> WolfPiercePct;

    //  08 - Bracelets of the Brave
    public static ConfigEntry<float> BraceletsBluntPct;
    //  09 - Resounding Shackle
    public static ConfigEntry<float> ResoundingSlashPct;

    //  10 - Evasion Mantle
    public static ConfigEntry<float> EvasionBlockStaminaPct;
    public static ConfigEntry<float> EvasionParryBonus;
    public static ConfigEntry<float> EvasionDodgeSkill;

    //  11 - Pulsating Earrings
    public static ConfigEntry<float> PulsatingEitrRegen;

    //  12 - Jörmundling
    public static ConfigEntry<float> JormundlingMagicPct;

    //  13 - Brimstone
    public static ConfigEntry<float> BrimstoneHealth;
    public static ConfigEntry<float> BrimstoneStamina;

    //  15 - Neckstabber
    public static ConfigEntry<float> NeckstabberPoison;

    private void Awake()
    {
      Instance = this;

      // Any exception aborts every remaining step, so later entries, the patches and the watcher
      // are all skipped and only the error is logged.
      try
      {
        // Must exist before any BindSynced call, since each call registers its entry with this
        // instance.
        _configSync = new ConfigSync(ModGUID) { DisplayName = ModName, CurrentVersion = ModVersion, MinimumRequiredVersion = ModVersion, ModRequired = false };
        LockConfig = BindSynced(_configSync, "00 - General", "Lock Configuration", true, "If enabled, only the host/server config is applied. Clients receive these values and cannot override them.");
        // Registered as the locking entry, while itself being a synced entry bound just above.
        _configSync.AddLockingConfigEntry(LockConfig);
        EnableDiagnostics = BindSynced(_configSync, "00 - General", "Enable Diagnostics", false, "When enabled, dumps StatusEffect field values to the BepInEx log for debugging. Leave off for normal play.", false);
        GlobalDuration = BindSynced(_configSync, "00 - General", "Global Duration (s)", 30f, "How long timed trinket adrenaline effects last, in seconds. Brimstone ignores this (instant).");
        GlobalAdrenalineCost = BindSynced(_configSync, "00 - General", "Global Adrenaline Cost", 50f, "Adrenaline required to activate any trinket.\nSame cost for all trinkets.");
        // Limited to the whole numbers 0 to 5; this entry is not among those subscribed below, so
        // changing it alone schedules no reapply.
        AdrenalineOnKill = BindSynced(_configSync, "00 - General", "Amount of adrenaline on kill", 3, new ConfigDescription("Flat adrenaline granted on kill.\n0 = off (vanilla).", new AcceptableValueList<int>(0, 1, 2, 3, 4, 5)));

        HeartHealthRegen = BindSynced(_configSync, "01 - Heart of the Forest", "Health Regen %", 100f, "Bonus health regeneration while the effect is active.\n100 = +100% health regen");
        BronzeStaminaRegen = BindSynced(_configSync, "02 - Bronze Pendant", "Stamina Regen %", 60f, "Bonus stamina regeneration while the effect is active.\n60 = +60% stamina regen");

        IronArmorPct = BindSynced(_configSync, "03 - Iron Brooch", "Armor %", 50f, "Bonus body armor while active.\n50 = +50% armor.");
        // Default is negative: -10 means 10% slower while the effect is active.
        IronMovePenalty = BindSynced(_configSync, "03 - Iron Brooch", "Move Speed Penalty %", -10f, "Movement speed change while active. Negative values slow you.\n-10 = 10% slower");
        IronBlockArmorPct = BindSynced(_configSync, "03 - Iron Brooch", "Block Armor %", 50f, "Bonus block armor while active.\n50 = +50% block armor");

        NimbleMoveSpeed = BindSynced(_configSync, "04 - Nimble Anklet", "Move Speed %", 15f, "Bonus movement speed while active.\n15 = +15% move speed");
        // Given as a fraction, unlike the percentage entries around it, so 0.3 stands for +30%.
        NimbleJumpY = BindSynced(_configSync, "04 - Nimble Anklet", "Jump Height Bonus", 0.3f, "Bonus jump height multiplier.\n0.30 = +30% jump height");
        NimbleStaminaRestore = BindSynced(_configSync, "04 - Nimble Anklet", "Stamina Restore", 40f, "Flat stamina restored when the Nimble Anklet adrenaline effect activates.");

        FinsRegenPct = BindSynced(_configSync, "05 - Fins of Destiny", "Regen % while Wet", 100f, "Bonus health and stamina regeneration only while Wet.\n100 = +100% health and stamina regen when wet");
        FinsSpeedPct = BindSynced(_configSync, "05 - Fins of Destiny", "Speed % while Wet", 20f, "Bonus movement speed only while Wet.\n20 = +20% move speed when wet");

        WolfPiercePct = BindSynced(_configSync, "06 - Wolf Sight", "Pierce Damage %", 30f, "Bonus pierce damage while active.\n30 = +30% pierce damage");

        CrystalResistLevel = BindSynced(_configSync, "07 - Crystal Heart", "Physical Resistance level", "Resistant", new ConfigDescription("Resistance applied to Blunt, Slash and Pierce.\nSlightlyResistant = 25%, Resistant = 50%, VeryResistant = 75%", new AcceptableValueList<string>("SlightlyResistant", "Resistant", "VeryResistant")));
        CrystalMovePenalty = BindSynced(_configSync, "07 - Crystal Heart", "Move Speed Penalty %", -25f, "Movement speed change while active. Negative values slow you.\n-25 = 25% slower");

        BraceletsBluntPct = BindSynced(_configSync, "08 - Bracelets of the Brave", "Blunt Damage %", 30f, "Bonus blunt damage while active.\n30 = +30% blunt damage");
        ResoundingSlashPct = BindSynced(_configSync, "09 - Resounding Shackle", "Slash Damage %", 30f, "Bonus slash damage while active.\n30 = +30% slash damage");

        EvasionBlockStaminaPct = BindSynced(_configSync, "10 - Evasion Mantle", "Block Stamina Use %", -50f, "Change to stamina used when blocking.\n-50 = 50% less block stamina cost");
        // Also a fraction: 0.5 stands for +50%, applied on top of the item's own parry bonus.
        EvasionParryBonus = BindSynced(_configSync, "10 - Evasion Mantle", "Parry Bonus", 0.5f, "Parry bonus multiplier while active. It is multiplicative with the regular item parry bonus.\n0.5 = +50%");
        EvasionDodgeSkill = BindSynced(_configSync, "10 - Evasion Mantle", "Dodge Skill Level", 25f, "Flat Dodge skill levels added while active.\n25 = +25 dodge skill levels");

        PulsatingEitrRegen = BindSynced(_configSync, "11 - Pulsating Earrings", "Eitr Regen %", 60f, "Bonus eitr regeneration while active.\n60 = +60% eitr regen");

        JormundlingMagicPct = BindSynced(_configSync, "12 - Jörmundling", "Elemental damage%", 25f, "Bonus fire, frost, lightning, poison and spirit damage while active.\n25 = +25% to each");

        BrimstoneHealth = BindSynced(_configSync, "13 - Brimstone", "Health Restore", 60f, "Flat health restored instantly on use.");
        BrimstoneStamina = BindSynced(_configSync, "13 - Brimstone", "Stamina Restore", 60f, "Flat stamina restored instantly on use.");

        WitchElementalResist = BindSynced(_configSync, "14 - Witch Crown", "Elemental Resistance level", "SlightlyResistant", new ConfigDescription("Resistance applied to Fire, Frost and Lightning.\nSlightlyResistant = 25%, Resistant = 50%, VeryResistant = 75%", new AcceptableValueList<string>("SlightlyResistant", "Resistant", "VeryResistant")));
        WitchEitrRestore = BindSynced(_configSync, "14 - Witch Crown", "Eitr Restore", 40f, "Flat eitr restored when the Witch Crown adrenaline effect activates.");

        NeckstabberPoison = BindSynced(_configSync, "15 - Neckstabber", "Poison Damage", 120f, "Flat poison damage added to each attack while active. This is not too much.\n120 = Poison damage: 120");

        // Each subscription only sets a pending flag, so several entries changing together still
        // lead to a single ReapplyEffects call after the watcher's cooldown. LockConfig,
        // EnableDiagnostics and AdrenalineOnKill are left out, so changing only them schedules
        // nothing.
        SubscribeReapply(GlobalDuration);
        SubscribeReapply(GlobalAdrenalineCost);
        SubscribeReapply(CrystalResistLevel);
        SubscribeReapply(CrystalMovePenalty);
        SubscribeReapply(WitchElementalResist);
        SubscribeReapply(WitchEitrRestore);
        SubscribeReapply(HeartHealthRegen);
        SubscribeReapply(BronzeStaminaRegen);
        SubscribeReapply(IronArmorPct);
        SubscribeReapply(IronMovePenalty);
        SubscribeReapply(IronBlockArmorPct);
        SubscribeReapply(NimbleMoveSpeed);
        SubscribeReapply(NimbleJumpY);
        SubscribeReapply(NimbleStaminaRestore);
        SubscribeReapply(FinsRegenPct);
        SubscribeReapply(FinsSpeedPct);
        SubscribeReapply(WolfPiercePct);
        SubscribeReapply(BraceletsBluntPct);
        SubscribeReapply(ResoundingSlashPct);
        SubscribeReapply(EvasionBlockStaminaPct);
        SubscribeReapply(EvasionParryBonus);
        SubscribeReapply(EvasionDodgeSkill);
        SubscribeReapply(PulsatingEitrRegen);
        SubscribeReapply(JormundlingMagicPct);
        SubscribeReapply(BrimstoneHealth);
        SubscribeReapply(BrimstoneStamina);
        SubscribeReapply(NeckstabberPoison);

        // Patches are installed only after every entry has been bound and subscribed.
        _harmony.PatchAll(typeof(TrinketPatches));
        // Added to the plugin's own GameObject so that its Update runs each frame; Initialize must
        // follow, because it captures the config file path and the sync object.
        _watcher = gameObject.AddComponent<ConfigReloadWatcher>();
        _watcher.Initialize(Config, _configSync);
        Logger.LogInfo($"[ViableTrinkets] Loaded v{ModVersion}");
      }
      catch (Exception ex)
      {
        Logger.LogError("[ViableTrinkets] Awake failed: " + ex);
      }
    }

    private void OnDestroy()
    {
      // Removes only the patches owned by this Harmony id.
      _harmony.UnpatchSelf();
    }

    /// <summary>
    /// Generic, so entries of every value type share one handler; a null entry is skipped.
    /// </summary>
    private void SubscribeReapply<T>(ConfigEntry<T> entry)
    {
      if (entry == null)
        return;

      entry.SettingChanged += OnSettingChanged;
    }

    private void OnSettingChanged(object sender, EventArgs e)
    {
      // Only schedules the work; the apply itself happens in the watcher's Update, so nothing is
      // applied if Awake failed before the watcher was added.
      ConfigReloadWatcher.RequestReapply();
    }

    /// <summary>
    /// Wraps the plain text in a ConfigDescription, so both overloads go through the same binding
    /// path.
    /// </summary>
    internal ConfigEntry<T> BindSynced<T>(ConfigSync configSync, string group, string name, T value, string description, bool synchronizedSetting = true)
    {
      return BindSynced(configSync, group, name, value, new ConfigDescription(description), synchronizedSetting);
    }

    internal ConfigEntry<T> BindSynced<T>(ConfigSync configSync, string group, string name, T value, ConfigDescription description, bool synchronizedSetting = true)
    {
      // Bind returns the entry, with any value already saved in the config file taking the place
      // of the default.
      ConfigEntry<T> entry = Config.Bind(group, name, value, description);
      SyncedConfigEntry<T> syncedEntry = configSync.AddConfigEntry(entry);
      // With false, the entry stays registered but keeps its local value instead of taking the
      // host's.
      syncedEntry.SynchronizedConfig = synchronizedSetting;

      return entry;
    }

    internal static void ReapplyEffects()
    {
      // The item pass runs only once ObjectDB exists and has items; otherwise it is skipped, but
      // the inventory update and the log line always run.
      if (ObjectDB.instance != null && ObjectDB.instance.m_items != null && ObjectDB.instance.m_items.Count > 0)
        TrinketData.ApplyAll(ObjectDB.instance);

      TrinketData.UpdateAdrenalineOnInventories();
      Log("Config applied to trinkets.");
    }

    internal static void Log(string msg)
    {
      // Every message gets the [ViableTrinkets] prefix and is dropped when no instance exists.
      if (Instance != null)
        Instance.Logger.LogInfo($"[ViableTrinkets] {msg}");
    }

    internal static void LogError(string msg)
    {
      if (Instance != null)
        Instance.Logger.LogError($"[ViableTrinkets] {msg}");
    }
  }
}
