/*
 * The host's part, played for the plugin: it loads the plugin as BepInEx does, builds the game's item
 * database with the trinkets and a player who carries one, runs frames in real time and, with
 * --server PORT or --client HOST:PORT, joins the stand-in network. Usage:
 *   Example [--seconds N] [--server PORT | --client HOST:PORT]
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Threading;
using UnityEngine;
using ViableTrinkets;

namespace Example
{
  public static class Program
  {
    public static void Main(string[] args)
    {
      double seconds = 0;
      ZNet net = null;
      ViableTrinketsPlugin plugin = World.LoadPlugin();
      for (int i = 0; i + 1 < args.Length; i += 2)
      {
        if (args[i] == "--seconds")
          seconds = double.Parse(args[i + 1], CultureInfo.InvariantCulture);
        else if (args[i] == "--server")
          (net = World.StartNetwork()).StartServer(int.Parse(args[i + 1]));
        else if (args[i] == "--client")
        {
          string[] hostPort = args[i + 1].Split(':');
          (net = World.StartNetwork()).Connect(hostPort[0], int.Parse(hostPort[1]));
        }
      }

      ObjectDB db = World.BuildObjectDB();
      World.AddPlayer(db);
      World.PrintTrinkets(db);
      World.RunFrames(seconds);
      Console.WriteLine($"After {seconds} s:");
      World.PrintTrinkets(db);
      UnityEngine.Object.Destroy(plugin.gameObject);
      if (net)
        UnityEngine.Object.Destroy(net.gameObject);
    }
  }

  /// <summary>
  /// The game's side of the world, for the start and the tests.
  /// </summary>
  public static class World
  {
    /// <summary>
    /// As BepInEx does: the plugin on a GameObject of its own.
    /// </summary>
    public static ViableTrinketsPlugin LoadPlugin() => new GameObject("BepInEx_Manager").AddComponent<ViableTrinketsPlugin>();

    public static ZNet StartNetwork() => new GameObject("_NetScene").AddComponent<ZNet>();

    /// <summary>
    /// The item database, which Awakes with its items in place: each trinket that the plugin knows,
    /// and one item that is no trinket, each with a plain SE_Stats and the game's own cost.
    /// </summary>
    public static ObjectDB BuildObjectDB()
    {
      GameObject go = new GameObject("ObjectDB");
      go.SetActive(false);
      ObjectDB db = go.AddComponent<ObjectDB>();
      foreach (string name in TrinketData.TrinketPrefabs)
        db.m_items.Add(Item(name));
      db.m_items.Add(Item("SwordIron"));
      go.SetActive(true);
      return db;
    }

    private static GameObject Item(string name)
    {
      GameObject go = new GameObject(name);
      ItemDrop drop = go.AddComponent<ItemDrop>();
      SE_Stats se = ScriptableObject.CreateInstance<SE_Stats>();
      se.name = "SE_" + name;
      se.m_ttl = 10f;
      se.m_addArmor = 5f;
      drop.m_itemData.m_dropPrefab = go;
      drop.m_itemData.m_shared.m_maxAdrenaline = 100f;
      drop.m_itemData.m_shared.m_fullAdrenalineSE = se;
      return go;
    }

    /// <summary>
    /// A player who carries one trinket as a save holds it, with shared data of its own, and has a
    /// Blocking level of 20.
    /// </summary>
    public static Player AddPlayer(ObjectDB db)
    {
      Player player = new GameObject("Player").AddComponent<Player>();
      player.GetInventory().AddItem(new ItemDrop.ItemData { m_dropPrefab = db.GetItemPrefab("TrinketBronzeHealth") });
      player.GetSkills().SetSkillLevel(Skills.SkillType.Blocking, 20f);
      return player;
    }

    /// <summary>
    /// Frames at the pace of the clock.
    /// </summary>
    public static void RunFrames(double seconds)
    {
      Stopwatch clock = Stopwatch.StartNew();
      double last = 0;
      while (clock.Elapsed.TotalSeconds < seconds)
      {
        Thread.Sleep(20);
        double now = clock.Elapsed.TotalSeconds;
        MonoBehaviour.RunFrame((float)(now - last));
        last = now;
      }
    }

    /// <summary>
    /// Each item's adrenaline cost and effect: its type, and the values in which it differs from a
    /// plain SE_Stats (with every value of its own type's fields).
    /// </summary>
    public static void PrintTrinkets(ObjectDB db)
    {
      foreach (GameObject item in db.m_items)
      {
        ItemDrop.ItemData.SharedData shared = item.GetComponent<ItemDrop>().m_itemData.m_shared;
        Console.WriteLine($"{item.name}: adrenaline {shared.m_maxAdrenaline}, {shared.m_fullAdrenalineSE.GetType().Name}{Fields(shared.m_fullAdrenalineSE, ScriptableObject.CreateInstance<SE_Stats>())}");
      }
    }

    private static string Fields(object value, object plain)
    {
      StringBuilder text = new StringBuilder();
      foreach (FieldInfo field in value.GetType().GetFields())
      {
        object own = field.GetValue(value);
        if (own is HitData.DamageTypes damage)
          text.Append(Fields(damage, default(HitData.DamageTypes)));
        else if (own is List<HitData.DamageModPair> mods)
          mods.ForEach(mod => text.Append($" {mod.m_type}={mod.m_modifier}"));
        else if (own is ValueType && !own.Equals(field.DeclaringType.IsInstanceOfType(plain) ? field.GetValue(plain) : null))
          text.Append($" {field.Name}={own}");
      }
      return text.ToString();
    }
  }
}
