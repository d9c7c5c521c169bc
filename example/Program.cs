/*
 * The host's part, as the game and BepInEx do it, and no more: loads the plugin (a GameObject
 * with RuneskaldPlugin, whose Awake boots the modules) and the demo mod, shows the title menu,
 * loads a world with the game's few objects, wakes ZNet in the role given on the command line,
 * lets the local player spawn, and runs frames. Each line typed on standard input goes to the
 * game's console; lines starting with '!' are the player's hands:
 *   !press <KeyCode>   press a key for one frame      !inventory  open or close the inventory
 *   !wait <seconds>    let frames run before the next line      !quit  leave (end of input too)
 *
 * Usage: dotnet run --project example -- [single|server|client|host] [--port N] [--address A]
 *        [--name PlayerName] [--dir Folder] [--admin Host]
 *        [--no-demo]
 * (--admin: a client address the server treats as an admin, e.g. 127.0.0.1; --no-demo: without
 * the demo mod, which a server with it requires)
 * The port and address are settings (default: ZNet's port on localhost); each process keeps its
 * config and saves under --dir (default run/<role>).
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using BepInEx;
using Runeskald;
using UnityEngine;

namespace RuneskaldExample {
    public static class Program {
        private static readonly BlockingCollection<string> Lines = new BlockingCollection<string>();

        public static int Main(string[] args) {
            string role = "single", dir = null;
            bool noDemo = false;
            for (int i = 0; i < args.Length; i++) {
                switch (args[i]) {
                    case "--port": ZNet.StandInPort = int.Parse(args[++i]); break;
                    case "--address": ZNet.StandInAddress = args[++i]; break;
                    case "--name": ZNet.StandInPlayerName = args[++i]; break;
                    case "--dir": dir = args[++i]; break;
                    case "--admin": ZNet.StandInAdmins.Add(args[++i]); break;
                    case "--no-demo": noDemo = true; break;
                    default: role = args[i]; break;
                }
            }
            switch (role) {
                case "single": ZNet.StandInRole = ZNet.StandInRoleKind.SinglePlayer; break;
                case "server": ZNet.StandInRole = ZNet.StandInRoleKind.DedicatedServer; break;
                case "client": ZNet.StandInRole = ZNet.StandInRoleKind.Client; break;
                case "host": ZNet.StandInRole = ZNet.StandInRoleKind.Host; break;
                default: System.Console.Error.WriteLine("role: single, server, client or host"); return 2;
            }
            Paths.GameRootPath = Path.GetFullPath(dir ?? Path.Combine("run", role));
            Directory.CreateDirectory(Paths.GameRootPath);
            Utils.StandInSaveDataPath = Path.Combine(Paths.GameRootPath, "savedata");
            bool headless = role == "server";
            if (headless) SystemInfo.graphicsDeviceType = UnityEngine.Rendering.GraphicsDeviceType.Null;

            // BepInEx loads the plugins before the title menu.
            var plugins = new GameObject("BepInEx_Manager");
            plugins.AddComponent<RuneskaldPlugin>();
            if (!noDemo) plugins.AddComponent<DemoMod>();

            if (!headless) {
                new GameObject("FejdStartup").AddComponent<FejdStartup>();
                StandInLoop.Frame();
                UnityEngine.Object.DestroyImmediate(FejdStartup.instance.gameObject);
            }
            var world = World.Load();
            StandInLoop.Frame();

            new Thread(() => {
                string line;
                while ((line = System.Console.In.ReadLine()) != null) Lines.Add(line);
                Lines.CompleteAdding();
            }) { IsBackground = true }.Start();

            float waitUntil = 0f;
            bool ending = false;
            while (true) {
                if (Time.time >= waitUntil && Lines.TryTake(out var line)) {
                    if (!Run(line, ref waitUntil)) break;
                } else if (Lines.IsCompleted && Time.time >= waitUntil) {
                    // End of input: let the last answers arrive, then leave.
                    if (ending) break;
                    ending = true;
                    waitUntil = Time.time + 2f;
                }
                Thread.Sleep(16);
                StandInLoop.Frame();
            }
            UnityEngine.Object.DestroyImmediate(world);
            return 0;
        }

        private static bool Run(string line, ref float waitUntil) {
            var words = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return true;
            switch (words[0]) {
                case "!quit": return false;
                case "!wait": waitUntil = Time.time + float.Parse(words[1], System.Globalization.CultureInfo.InvariantCulture); return true;
                case "!press": {
                    var key = (KeyCode)Enum.Parse(typeof(KeyCode), words[1], true);
                    Input.StandInPress(key);
                    StandInLoop.Frame();
                    Input.StandInRelease(key);
                    return true;
                }
                case "!inventory":
                    if (InventoryGui.IsVisible()) InventoryGui.instance.Hide(); else InventoryGui.instance.Show(null);
                    return true;
            }
            if (global::Console.instance != null) global::Console.instance.TryRunCommand(line);
            return true;
        }
    }
}
