/*
 * Turns reapply requests into at most one ReapplyEffects call per cooldown window, and once a
 * minute checks the config file's write time to pick up edits made on disk. RequestReapply only
 * sets a static flag. Update counts unscaled time down and applies the settings when the count
 * reaches zero. Initialize must run before polling can do anything, since it supplies the file,
 * its path and the sync object.
 */
using BepInEx.Configuration;
using System;
using System.IO;
using UnityEngine;

namespace ViableTrinkets
{
  internal sealed class ConfigReloadWatcher : MonoBehaviour
  {
    /// <summary>
    /// A file edit can wait up to about 60 seconds before it is noticed.
    /// </summary>
    private const float PollIntervalSeconds = 60f;
    private const float ReapplyCooldownSeconds = 1f;

    private ConfigFile _config;
    private ServerSync.ConfigSync _configSync;
    private string _path;
    private DateTime _lastWriteUtc;
    private float _pollElapsed;

    // Coalesce config events into a single apply.
    private static bool _reapplyPending;
    /// <summary>
    /// Static, so RequestReapply can be called from the plugin without a reference to the
    /// component.
    /// </summary>
    private static float _reapplyCooldown;

    internal void Initialize(ConfigFile config, ServerSync.ConfigSync configSync)
    {
      _config = config;
      _configSync = configSync;
      _path = config.ConfigFilePath;
      // Records a starting write time, so the existing file is not treated as changed on the first
      // poll.
      _lastWriteUtc = ReadWriteTime();
      _pollElapsed = 0f;
    }

    /// <summary>
    /// Called (via the SettingChanged events wired in Awake) whenever a config
    /// value changes, whether the change is local, loaded from disk, or pushed
    /// by a server. Schedules a reapply through Update's cooldown.
    /// </summary>
    internal static void RequestReapply()
    {
      _reapplyPending = true;
    }

    private void Update()
    {
      // Unscaled time keeps the countdown running even when game time is paused or slowed.
      float dt = Time.unscaledDeltaTime;

      // Reapply is coalesced: wait 1s after the first request before applying,
      // so the several events a single change produces collapse into one apply.
      if (_reapplyPending)
      {
        // The countdown is not reset while a request is pending, so requests at 0 s and 0.4 s lead
        // to one apply near 1.0 s.
        _reapplyCooldown -= dt;

        if (_reapplyCooldown <= 0f)
        {
          _reapplyPending = false;
          _reapplyCooldown = ReapplyCooldownSeconds;
          ViableTrinketsPlugin.ReapplyEffects();
        }
      }
      else
      {
        // Held at the full second while idle, so each new burst of requests waits the whole
        // cooldown.
        _reapplyCooldown = ReapplyCooldownSeconds;
      }

      _pollElapsed += dt;
      if (_pollElapsed < PollIntervalSeconds) return;
      _pollElapsed = 0f;

      PollFile();
    }

    private void PollFile()
    {
      if (_config == null || string.IsNullOrEmpty(_path) || !File.Exists(_path))
        return;

      DateTime current = ReadWriteTime();
      // Using <= also ignores a write time that moves backward.
      if (current <= _lastWriteUtc) return;
      // Stored before the sync check, so a client's own rewrite is consumed once and not examined
      // again on later polls.
      _lastWriteUtc = current;

      // A synced client rewrites its config file when config sync arrives; that
      // timestamp change must not trigger a disk reload that would clobber the
      // server's values with stale on-disk ones.
      if (_configSync != null && !_configSync.IsSourceOfTruth) return;

      _config.Reload();
      ViableTrinketsPlugin.ReapplyEffects();
      ViableTrinketsPlugin.Log("Config file changed on disk — reloaded and applied.");
    }

    private DateTime ReadWriteTime()
    {
      // Any failure yields DateTime.MinValue, which can never count as newer than the stored time.
      try { return File.GetLastWriteTimeUtc(_path); }
      catch { return DateTime.MinValue; }
    }
  }
}
