using System;
using System.IO;
using BepInEx.Configuration;
using Example;
using ServerSync;
using UnityEngine;

namespace Tests
{
  /// <summary>
  /// A server of the tests' own, for J11 (the start's has no custom value): `Tests.dll PORT`.
  /// </summary>
  public static class Program
  {
    public static void Main(string[] args)
    {
      ConfigSync configSync = new ConfigSync("J11");
      ConfigFile config = new ConfigFile(Path.Combine(Path.GetTempPath(), "J11-" + args[0] + ".cfg"));
      configSync.AddConfigEntry(config.Bind("General", "Amount", 7, new ConfigDescription("")));
      new CustomSyncedValue<string>(configSync, "greeting", "from the server");
      World.StartNetwork().StartServer(int.Parse(args[0]));
      Console.WriteLine("listening");
      World.RunFrames(60);
    }
  }
}
