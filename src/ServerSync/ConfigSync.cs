/*
 * Wraps a BepInEx entry, or a stand-alone value, for ServerSync and keeps the player's own value
 * apart from one received from a server. LocalBaseValue holds that own value while another value
 * is in force. The AssignLocalValue methods decide whether to write the live value or only the
 * stored local one.
 */
using HarmonyLib;
using JetBrains.Annotations;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace ServerSync;

[PublicAPI]
public abstract class OwnConfigEntryBase
{
	public abstract ConfigEntryBase BaseConfig { get; }
	/// <summary>
	/// A null value means no local value is being held aside.
	/// </summary>
	public object LocalBaseValue;
	public bool SynchronizedConfig = true;
}

[PublicAPI]
public class SyncedConfigEntry<T> : OwnConfigEntryBase
{
	public readonly ConfigEntry<T> SourceConfig;

	public override ConfigEntryBase BaseConfig => SourceConfig;

	public SyncedConfigEntry(ConfigEntry<T> sourceConfig) => SourceConfig = sourceConfig;

	public T Value
	{
		get => SourceConfig.Value;
		set => SourceConfig.Value = value;
	}

	public void AssignLocalValue(T value)
	{
		// When nothing is held aside, the value is written straight into the bound entry;
		// otherwise only LocalBaseValue changes and the live value stays as it is.
		if (LocalBaseValue == null)
		{
			Value = value;
		}
		else
		{
			LocalBaseValue = value;
		}
	}
}

[PublicAPI]
public sealed class CustomSyncedValue<T> : CustomSyncedValueBase
{
	public T Value
	{
		get => (T)BoxedValue;
		set => BoxedValue = value;
	}

	public CustomSyncedValue(ConfigSync configSync, string identifier, T value = default, int priority = 0) :
		base(configSync, identifier, typeof(T), priority) => Value = value;

	public void AssignLocalValue(T value)
	{
		// When the local side is the owner, the live value is written; otherwise the value is only
		// stored as LocalBaseValue.
		if (localIsOwner)
		{
			Value = value;
		}
		else
		{
			LocalBaseValue = value;
		}
	}
}

/// <summary>
/// A value of the caller's own that travels like an entry: by its identifier, serialized with
/// XmlSerializer, applied in order of priority (highest first).
/// </summary>
[PublicAPI]
public abstract class CustomSyncedValueBase
{
	public readonly string Identifier;
	public readonly Type Type;
	public readonly int Priority;
	/// <summary>
	/// A null value means no local value is being held aside.
	/// </summary>
	public object LocalBaseValue;
	private readonly ConfigSync configSync;
	private object boxedValue;

	protected CustomSyncedValueBase(ConfigSync configSync, string identifier, Type type, int priority)
	{
		this.configSync = configSync;
		Identifier = identifier;
		Type = type;
		Priority = priority;
		configSync.AddCustomValue(this);
	}

	/// <summary>
	/// Set on a server, the new value goes to its clients.
	/// </summary>
	public object BoxedValue
	{
		get => boxedValue;
		set
		{
			boxedValue = value;
			configSync.Broadcast();
		}
	}

	protected bool localIsOwner => configSync.IsSourceOfTruth;
}

/// <summary>
/// Joins the game's network by itself, through the patches at its end: a server sends its
/// synchronized entries and custom values, with its lock and its versions, to each client that
/// connects, and to all its clients again when one of them changes. A client that takes them keeps
/// its own values aside until it leaves the server.
/// </summary>
[PublicAPI]
public class ConfigSync
{
	private static readonly List<ConfigSync> configSyncs = new();

	public readonly string Name;
	public string DisplayName;
	public string CurrentVersion;
	public string MinimumRequiredVersion;
	/// <summary>
	/// Kept as set: every client here has the plugin.
	/// </summary>
	public bool ModRequired;

	private readonly List<OwnConfigEntryBase> allConfigs = new();
	private readonly List<CustomSyncedValueBase> allCustomValues = new();
	private OwnConfigEntryBase lockedConfig;

	static ConfigSync() => new Harmony("ServerSync").PatchAll(typeof(NetworkPatches));

	public ConfigSync(string name)
	{
		Name = name;
		configSyncs.Add(this);
	}

	/// <summary>
	/// False while a server's values are in force.
	/// </summary>
	public bool IsSourceOfTruth { get; private set; } = true;

	private string RpcName => Name + " ConfigSync";

	/// <summary>
	/// Adds a ConfigurationManagerAttributes to the entry's tags, through which a client shows it
	/// read-only while the server is locked.
	/// </summary>
	public SyncedConfigEntry<T> AddConfigEntry<T>(ConfigEntry<T> configEntry)
	{
		ConfigDescription description = configEntry.Description;
		AccessTools.Field(typeof(ConfigEntryBase), "<Description>k__BackingField").SetValue(configEntry,
			new ConfigDescription(description.Description, description.AcceptableValues, description.Tags.Append(new ConfigurationManagerAttributes()).ToArray()));
		configEntry.SettingChanged += (_, _) => Broadcast();

		SyncedConfigEntry<T> syncedEntry = new(configEntry);
		allConfigs.Add(syncedEntry);
		return syncedEntry;
	}

	/// <summary>
	/// The entry whose value, on the server, locks its clients' synchronized entries; one added
	/// already is taken as it is.
	/// </summary>
	public SyncedConfigEntry<T> AddLockingConfigEntry<T>(ConfigEntry<T> lockingConfig)
	{
		SyncedConfigEntry<T> entry = allConfigs.OfType<SyncedConfigEntry<T>>().FirstOrDefault(config => config.SourceConfig == lockingConfig) ?? AddConfigEntry(lockingConfig);
		lockedConfig = entry;
		return entry;
	}

	internal void AddCustomValue(CustomSyncedValueBase customValue)
	{
		allCustomValues.Add(customValue);
		allCustomValues.Sort((a, b) => b.Priority.CompareTo(a.Priority));
	}

	internal void Broadcast()
	{
		if (ZNet.instance != null && ZNet.instance.IsServer())
			SendConfig(ZRoutedRpc.Everybody);
	}

	private void SendConfig(long target)
	{
		ZPackage package = new();
		package.Write(CurrentVersion ?? "");
		package.Write(MinimumRequiredVersion ?? "");
		package.Write(lockedConfig != null && Convert.ToBoolean(lockedConfig.BaseConfig.BoxedValue, CultureInfo.InvariantCulture));

		List<OwnConfigEntryBase> configs = allConfigs.Where(config => config.SynchronizedConfig).ToList();
		package.Write(configs.Count);
		foreach (OwnConfigEntryBase config in configs)
		{
			package.Write(config.BaseConfig.Definition.Section);
			package.Write(config.BaseConfig.Definition.Key);
			package.Write(config.BaseConfig.GetSerializedValue());
		}

		package.Write(allCustomValues.Count);
		foreach (CustomSyncedValueBase customValue in allCustomValues)
		{
			StringWriter xml = new();
			new XmlSerializer(customValue.Type).Serialize(xml, customValue.BoxedValue);
			package.Write(customValue.Identifier);
			package.Write(xml.ToString());
		}

		ZRoutedRpc.instance.InvokeRoutedRPC(target, RpcName, package);
	}

	private void ReceiveConfig(long sender, ZPackage package)
	{
		if (ZNet.instance.IsServer())
			return;

		string serverVersion = package.ReadString();
		string serverMinimum = package.ReadString();
		if (IsBelow(CurrentVersion, serverMinimum) || IsBelow(serverVersion, MinimumRequiredVersion))
		{
			Debug.LogError($"{DisplayName}: the server has version {serverVersion} and needs at least {serverMinimum}; this is version {CurrentVersion} and needs at least {MinimumRequiredVersion}. The server's configuration is refused.");
			return;
		}

		bool locked = package.ReadBool();
		IsSourceOfTruth = false;

		for (int count = package.ReadInt(); count > 0; count--)
		{
			string section = package.ReadString();
			string key = package.ReadString();
			string value = package.ReadString();
			OwnConfigEntryBase config = allConfigs.FirstOrDefault(c => c.SynchronizedConfig && c.BaseConfig.Definition.Section == section && c.BaseConfig.Definition.Key == key);
			if (config == null)
				continue;
			config.LocalBaseValue ??= config.BaseConfig.BoxedValue;
			config.BaseConfig.SetSerializedValue(value);
		}

		for (int count = package.ReadInt(); count > 0; count--)
		{
			string identifier = package.ReadString();
			string xml = package.ReadString();
			CustomSyncedValueBase customValue = allCustomValues.FirstOrDefault(c => c.Identifier == identifier);
			if (customValue == null)
				continue;
			customValue.LocalBaseValue ??= customValue.BoxedValue;
			customValue.BoxedValue = new XmlSerializer(customValue.Type).Deserialize(new StringReader(xml));
		}

		SetReadOnly(locked);
	}

	/// <summary>
	/// Puts each own value back when the client leaves its server.
	/// </summary>
	private void ResetConfigsFromServer()
	{
		foreach (OwnConfigEntryBase config in allConfigs.Where(config => config.LocalBaseValue != null))
		{
			config.BaseConfig.BoxedValue = config.LocalBaseValue;
			config.LocalBaseValue = null;
		}

		foreach (CustomSyncedValueBase customValue in allCustomValues.Where(customValue => customValue.LocalBaseValue != null))
		{
			customValue.BoxedValue = customValue.LocalBaseValue;
			customValue.LocalBaseValue = null;
		}

		IsSourceOfTruth = true;
		SetReadOnly(false);
	}

	private void SetReadOnly(bool locked)
	{
		foreach (OwnConfigEntryBase config in allConfigs)
			config.BaseConfig.Description.Tags.OfType<ConfigurationManagerAttributes>().First().ReadOnly = locked && config.SynchronizedConfig;
	}

	private static bool IsBelow(string version, string minimum) =>
		!string.IsNullOrEmpty(version) && !string.IsNullOrEmpty(minimum) && new Version(version) < new Version(minimum);

	[HarmonyPatch]
	private static class NetworkPatches
	{
		[HarmonyPostfix]
		[HarmonyPatch(typeof(ZNet), "Awake")]
		private static void RegisterRpcs()
		{
			foreach (ConfigSync configSync in configSyncs)
				ZRoutedRpc.instance.Register(configSync.RpcName, configSync.ReceiveConfig);
		}

		[HarmonyPostfix]
		[HarmonyPatch(typeof(ZNet), "OnNewConnection")]
		private static void SendToNewPeer(ZNet __instance, ZNetPeer peer)
		{
			if (!__instance.IsServer())
				return;
			foreach (ConfigSync configSync in configSyncs)
				configSync.SendConfig(peer.m_uid);
		}

		[HarmonyPostfix]
		[HarmonyPatch(typeof(ZNet), "Shutdown")]
		private static void ResetOnLeave(ZNet __instance)
		{
			if (__instance.IsServer())
				return;
			foreach (ConfigSync configSync in configSyncs)
				configSync.ResetConfigsFromServer();
		}
	}
}
