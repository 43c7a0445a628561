/*
 * Drives the developer tooling from the game loop. Update polls the data directory four times a
 * second, tries autostart and advances the test runner, then runs any queued commands. Commands
 * come from cmd.txt, which is read and deleted before they run, and each result is written to
 * out.txt and the log. Autostart waits on the main menu and creates the lab character if it is
 * missing. It then selects that character through private menu fields and either joins a host or
 * starts a local world.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using LivingFactions.Core;
using UnityEngine;
using UnityEngine.UI;

namespace LivingFactions
{
    /// <summary>Developer tooling, enabled by the "Developer tools" config entry. Runs inside the real game.
    /// A command file is polled; each command is executed and its result appended to an out file.
    /// Autostart signs a character in and hosts or joins a named world without any menu interaction,
    /// which is what makes the two-client laboratory reproducible.</summary>
    internal static class DevTools
    {
        private static string CmdFile => Path.Combine(SimHost.DataDir, "cmd.txt");
        private static string OutFile => Path.Combine(SimHost.DataDir, "out.txt");
        private static string AutostartFile => Path.Combine(SimHost.DataDir, "autostart.txt");
        /// <summary>
        /// The next real time at which a poll may run.
        /// </summary>
        private static float _nextPoll;
        private static bool _autostartDone;
        /// <summary>
        /// When the main menu was first seen; -1 until then.
        /// </summary>
        private static float _menuSeenAt = -1f;

        public static void Update()
        {
            // Polls at most once every 0.25 s of real time.
            if (Time.unscaledTime < _nextPoll) return;
            _nextPoll = Time.unscaledTime + 0.25f;
            TryAutostart();
            TestRunner.Update();
            if (!File.Exists(CmdFile)) return;
            string[] lines;
            // The file is deleted straight after reading, so each command runs only once; if the
            // file is locked, this poll is skipped and the next one tries again.
            try { lines = File.ReadAllLines(CmdFile); File.Delete(CmdFile); } catch (IOException) { return; }
            foreach (var raw in lines)
            {
                string cmd = raw.Trim();
                if (cmd.Length == 0) continue;
                string result;
                // A failing command is reported as an ERROR line, and the remaining lines still
                // run.
                try { result = Commands.Run(cmd); } catch (Exception e) { result = "ERROR " + e; }
                // Each result is appended beneath its command, which is prefixed with "> ".
                File.AppendAllText(OutFile, "> " + cmd + "\n" + result + "\n");
                Plugin.Log.LogInfo("[dev] " + cmd + " => " + result);
            }
        }

        private static void TryAutostart()
        {
            // Runs at most once per session, only while the main menu exists and autostart.txt is
            // present.
            if (_autostartDone || FejdStartup.instance == null || !File.Exists(AutostartFile)) return;
            // Wait until the menu UI is fully initialised (after AwakeDone).
            if (_menuSeenAt < 0f) _menuSeenAt = Time.unscaledTime;
            if (Time.unscaledTime - _menuSeenAt < 1.5f) return;
            // Marked done before the coroutine starts, so it is never launched twice.
            _autostartDone = true;
            // The file holds either a world name to host or "join <host>"; an empty file falls
            // back to LFLab.
            string world = File.ReadAllText(AutostartFile).Trim();
            if (world.Length == 0) world = "LFLab";
            Plugin.Instance.StartCoroutine(Autostart(world));
        }

        private static IEnumerator Autostart(string worldName)
        {
            var menu = FejdStartup.instance;
            // Traverse reaches the menu's private fields and methods by name.
            var t = Traverse.Create(menu);
            Plugin.Log.LogInfo("[dev] autostart: world " + worldName + ", character lftest");

            if (!PlayerProfile.HaveProfile("lftest"))
            {
                // The lab character is created in the local save directory, where HaveProfile and the menu look.
                if (t.Field("m_playerInstance").GetValue<GameObject>() == null)
                    t.Method("SetupCharacterPreview", new[] { typeof(PlayerProfile) }, new object[] { null }).GetValue();
                // One frame passes before the preview player instance is read.
                yield return null;
                var player = t.Field("m_playerInstance").GetValue<GameObject>().GetComponent<Player>();
                var profile = new PlayerProfile("lftest", FileHelpers.FileSource.Local);
                player.GiveDefaultItems();
                profile.SetName("Lftest");
                profile.SavePlayerData(player);
                profile.Save();
                // The cached character list is cleared so the new save shows up in the lookup
                // below.
                SaveSystem.InvalidateCache(SaveDataType.Character);
                Plugin.Log.LogInfo("[dev] created lab character");
            }

            var profiles = SaveSystem.GetAllPlayerProfiles();
            int index = profiles.FindIndex(p => p.GetFilename() == "lftest");
            if (index < 0) { Plugin.Log.LogError("[dev] autostart: lab character not found"); yield break; }
            // Selects the character by setting the menu's private list and index before starting.
            t.Field("m_profiles").SetValue(profiles);
            t.Field("m_profileIndex").SetValue(index);
            menu.OnCharacterStart();
            yield return new WaitForSecondsRealtime(0.2f);

            if (worldName.StartsWith("join "))
            {
                // Everything after "join " is taken as the host.
                string host = worldName.Substring(5).Trim();
                yield return new WaitForSecondsRealtime(1f);
                if (ZNet.instance == null && FejdStartup.instance != null)
                {
                    // A host is only queued when the menu has no server to join yet.
                    if (!t.Method("HasServerToJoin").GetValue<bool>())
                        t.Method("AutoJoinServer", new object[] { host }).GetValue();
                    Plugin.Log.LogInfo("[dev] autostart: joining " + host);
                    t.Method("JoinServer").GetValue();
                }
                // If the server has a dedicated password, answer its dialog automatically.
                var args = Environment.GetCommandLineArgs();
                int pi = Array.IndexOf(args, "+password");
                // Checks up to 60 times at 0.5 s intervals, about 30 s, and only when a value
                // follows "+password".
                for (int i = 0; i < 60 && pi >= 0 && pi + 1 < args.Length; i++)
                {
                    yield return new WaitForSecondsRealtime(0.5f);
                    if (ZNet.instance != null && Player.m_localPlayer == null &&
                        Traverse.Create(ZNet.instance).Method("InPasswordDialog").GetValue<bool>())
                    {
                        Traverse.Create(ZNet.instance).Method("OnPasswordEntered", new object[] { args[pi + 1] }).GetValue();
                        Plugin.Log.LogInfo("[dev] autostart: answered the server's password dialog");
                        break;
                    }
                }
                yield break;
            }

            // Host: create or load the world and keep it off the public server list for a local lab.
            var worldObj = World.GetCreateWorld(worldName, FileHelpers.FileSource.Local);
            t.Field("m_world").SetValue(worldObj);
            foreach (string tg in new[] { "m_publicServerToggle", "m_openServerToggle", "m_crossplayServerToggle" })
            {
                var toggle = t.Field(tg).GetValue<Toggle>();
                // Only the open-server toggle is switched on; the public and crossplay toggles are
                // turned off.
                if (toggle != null) toggle.isOn = tg == "m_openServerToggle";
            }
            menu.OnWorldStart();
        }
    }
}
