/*
 * Checks how settings behave while this process is a client of a server run as a separate dotnet
 * process. Join starts the server in the test's own directory, waits for its ready line, connects
 * over loopback and pumps frames until a condition holds. Destroying the ZNet leaves the server,
 * after which local values return; Dispose does this and kills the server before the base cleanup.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using BepInEx.Configuration;
using Example;
using ServerSync;
using ViableTrinkets;
using Xunit;

namespace Tests
{
  /// <summary>
  /// This process is the client; each server is a process of its own, on a loopback port, with a
  /// settings file of its own.
  /// </summary>
  public class SyncTests : PluginTest
  {
    /// <summary>
    /// The server runs in this directory, so its BepInEx/config file is separate from the client's.
    /// </summary>
    private readonly string directory = Directory.CreateTempSubdirectory("sync").FullName;
    private Process server;
    private ZNet net;

    public override void Dispose()
    {
      if (net)
        UnityEngine.Object.Destroy(net.gameObject);
      server?.Kill();
      base.Dispose();
    }

    [Fact]
    public void J10_AClientTakesTheLockedServersValuesUntilItLeaves()
    {
      JoinExampleServer(locked: true);
      // Waits past the one-second reapply so the item database shows the server's cost of 70;
      // Enable Diagnostics stays off, so that entry is not taken from the server and stays
      // editable.
      Frame(1.1f);
      Assert.Equal(70f, Shared("TrinketBronzeHealth").m_maxAdrenaline);
      Assert.False(ViableTrinketsPlugin.EnableDiagnostics.Value);
      Assert.True(ReadOnly(ViableTrinketsPlugin.GlobalAdrenalineCost));
      Assert.False(ReadOnly(ViableTrinketsPlugin.EnableDiagnostics));

      // A local edit under the lock is not loaded at the minute's poll: the cost stays 70 and
      // nothing is logged as reloaded.
      EditConfig("Global Adrenaline Cost = 70", "Global Adrenaline Cost = 90");
      Frame(61f);
      Assert.Equal(70f, ViableTrinketsPlugin.GlobalAdrenalineCost.Value);
      Assert.DoesNotContain("reloaded", Log.ToString());

      UnityEngine.Object.Destroy(net.gameObject);
      Assert.Equal(50f, ViableTrinketsPlugin.GlobalAdrenalineCost.Value);
      Assert.False(ReadOnly(ViableTrinketsPlugin.GlobalAdrenalineCost));
    }

    [Fact]
    public void J10_AVersionBelowTheMinimumIsRefused()
    {
      // A second registration under the same GUID at version 1.0.0, which the test expects to be
      // refused: its entry keeps 50, it stays the source of truth, and an error naming it is
      // logged.
      ConfigSync older = new ConfigSync(ViableTrinketsPlugin.ModGUID) { DisplayName = "Older Trinkets", CurrentVersion = "1.0.0", MinimumRequiredVersion = "1.0.0" };
      ConfigEntry<float> cost = new ConfigFile(Path.Combine(directory, "older.cfg")).Bind("00 - General", "Global Adrenaline Cost", 50f, new ConfigDescription(""));
      older.AddConfigEntry(cost);
      JoinExampleServer(locked: true);
      Assert.Equal(50f, cost.Value);
      Assert.True(older.IsSourceOfTruth);
      Assert.Contains("[Error  : Unity Log] Older Trinkets: ", Log.ToString());
    }

    [Fact]
    public void J10_AnUnlockedServerLeavesTheEntriesEditable()
    {
      JoinExampleServer(locked: false);
      Assert.False(ReadOnly(ViableTrinketsPlugin.GlobalAdrenalineCost));
    }

    [Fact]
    public void J11_AssignLocalValueAndACustomValueFromTheServer()
    {
      ConfigSync configSync = new ConfigSync("J11");
      // Before connecting a local assignment shows at once; while connected the server's 7 and
      // greeting hide later ones, and after leaving the last local values, 3 and mine, return.
      SyncedConfigEntry<int> amount = configSync.AddConfigEntry(new ConfigFile(Path.Combine(directory, "J11.cfg")).Bind("General", "Amount", 1, new ConfigDescription("")));
      CustomSyncedValue<string> greeting = new CustomSyncedValue<string>(configSync, "greeting", "own");
      amount.AssignLocalValue(2);
      Assert.Equal(2, amount.Value);

      int port = FreePort();
      Join(typeof(Program).Assembly.Location, port.ToString(), "listening", port, () => greeting.Value != "own");
      Assert.Equal(("from the server", 7), (greeting.Value, amount.Value));
      amount.AssignLocalValue(3);
      greeting.AssignLocalValue("mine");
      Assert.Equal(("from the server", 7), (greeting.Value, amount.Value));

      UnityEngine.Object.Destroy(net.gameObject);
      Assert.Equal(("mine", 3), (greeting.Value, amount.Value));
    }

    /// <summary>
    /// A server of the start's whose own settings file has a cost of 70, Enable Diagnostics on and
    /// the lock as given; this client waits until its cost is the server's.
    /// </summary>
    private void JoinExampleServer(bool locked)
    {
      Directory.CreateDirectory(Path.Combine(directory, "BepInEx", "config"));
      File.WriteAllText(Path.Combine(directory, "BepInEx", "config", ViableTrinketsPlugin.ModGUID + ".cfg"),
        $"[00 - General]\nLock Configuration = {(locked ? "true" : "false")}\nEnable Diagnostics = true\nGlobal Adrenaline Cost = 70\n");
      int port = FreePort();
      // The join also stops on the refusal error, so the refused case does not wait out the full
      // 20 seconds.
      Join(typeof(World).Assembly.Location, $"--server {port} --seconds 60", "TrinketBronzeHealth:", port, () => Log.ToString().Contains("Older Trinkets") || ViableTrinketsPlugin.GlobalAdrenalineCost.Value == 70f);
    }

    private void Join(string program, string arguments, string ready, int port, Func<bool> joined)
    {
      ManualResetEventSlim serving = new ManualResetEventSlim();
      server = new Process { StartInfo = new ProcessStartInfo("dotnet", $"\"{program}\" {arguments}") { WorkingDirectory = directory, RedirectStandardOutput = true } };
      server.OutputDataReceived += (_, line) => { if (line.Data != null && line.Data.Contains(ready)) serving.Set(); };
      server.Start();
      server.BeginOutputReadLine();
      // The client connects only after the ready line, waiting at most 30 seconds for it.
      Assert.True(serving.Wait(TimeSpan.FromSeconds(30)));

      net = World.StartNetwork();
      net.Connect("127.0.0.1", port);
      // Frames are pumped 20 ms at a time for up to 20 seconds; a join that never succeeds is left
      // to the caller's assertions.
      for (Stopwatch clock = Stopwatch.StartNew(); !joined() && clock.Elapsed.TotalSeconds < 20;)
      {
        Thread.Sleep(20);
        Frame(0.02f);
      }
    }

    /// <summary>
    /// Single throws unless the entry has exactly one ConfigurationManagerAttributes tag; a null
    /// ReadOnly counts as editable.
    /// </summary>
    private static bool ReadOnly(ConfigEntryBase entry) => entry.Description.Tags.OfType<ConfigurationManagerAttributes>().Single().ReadOnly == true;

    private static int FreePort()
    {
      // Port 0 has the system pick a free loopback port; the listener is stopped so the server can
      // bind it.
      TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
      listener.Start();
      int port = ((IPEndPoint)listener.LocalEndpoint).Port;
      listener.Stop();
      return port;
    }
  }
}
