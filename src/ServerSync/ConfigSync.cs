/*
 * Wraps a BepInEx entry, or a stand-alone value, for ServerSync and keeps the player's own value
 * apart from one received from a server. LocalBaseValue holds that own value while another value
 * is in force. The AssignLocalValue methods decide whether to write the live value or only the
 * stored local one.
 */
using HarmonyLib;
using JetBrains.Annotations;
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
