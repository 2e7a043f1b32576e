using System;
using System.IO;
using BepInEx;
using Example;
using ViableTrinkets;
using Xunit;

// The plugin's state is static: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
  /// <summary>
  /// The plugin as the start joins it, on a fresh settings file: loaded, with the item database and a
  /// player who carries a trinket; the log is caught.
  /// </summary>
  public abstract class PluginTest : IDisposable
  {
    protected static readonly string ConfigPath = Path.Combine(Paths.ConfigPath, ViableTrinketsPlugin.ModGUID + ".cfg");
    protected readonly StringWriter Log = new StringWriter();
    protected readonly ViableTrinketsPlugin Plugin;
    protected readonly ObjectDB Db;
    protected readonly Player Player;
    private readonly TextWriter console = Console.Out;

    protected PluginTest()
    {
      if (File.Exists(ConfigPath))
        File.Delete(ConfigPath);
      Console.SetOut(Log);
      Plugin = World.LoadPlugin();
      Db = World.BuildObjectDB();
      Player = World.AddPlayer(Db);
    }

    public virtual void Dispose()
    {
      UnityEngine.Object.Destroy(Plugin.gameObject);
      UnityEngine.Object.Destroy(Db.gameObject);
      UnityEngine.Object.Destroy(Player.gameObject);
      Console.SetOut(console);
    }

    protected ItemDrop.ItemData.SharedData Shared(string prefab) => Db.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.m_shared;

    protected SE_Stats Effect(string prefab) => (SE_Stats)Shared(prefab).m_fullAdrenalineSE;

    /// <summary>
    /// Stands in for a wait of a second or a minute, for the watcher.
    /// </summary>
    protected static void Frame(float seconds) => UnityEngine.MonoBehaviour.RunFrame(seconds);

    /// <summary>
    /// Replaces text in the settings file as a person's edit would, a little later than its last write.
    /// </summary>
    protected static void EditConfig(string from, string to)
    {
      File.WriteAllText(ConfigPath, File.ReadAllText(ConfigPath).Replace(from, to));
      File.SetLastWriteTimeUtc(ConfigPath, DateTime.UtcNow.AddMinutes(1));
    }
  }
}
