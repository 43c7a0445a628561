/*
 * A self-throttling dev hook that is meant to be called repeatedly. Every quarter second of
 * unscaled time it first tries a one-time autostart, then ticks the test runner, then drains the
 * command file. Each non-blank line goes through Commands.Run, and the line plus its outcome are
 * appended to the output file and the log. Autostart waits until the title menu has existed for
 * 1.5 seconds, then runs a coroutine. The coroutine creates or loads the lab character and selects
 * it. It then either joins a server, retrying and answering the password dialog (giving up with a
 * line after 30 tries), or builds a private local world and starts it.
 */
using System;
using System.Collections;
using System.IO;
using HarmonyLib;
using UnityEngine;

namespace LivingFactions;

/// <summary>
/// In-game dev commands for the lab (dev-tools config only): the game polls a command file -
/// write the file, the game answers in a sibling file.
/// <para>
/// Usage: write commands to cmd.txt in the mod's data folder - multiple lines per file, read and
/// cleared on each poll; results land in out.txt beside it.
/// </para>
/// </summary>
internal static class DevTools
{
    /// <summary>
    /// All three paths are rebuilt from SimHost.DataDir on each access.
    /// </summary>
    private static string CmdFile => Path.Combine(SimHost.DataDir, "cmd.txt");
    private static string OutFile => Path.Combine(SimHost.DataDir, "out.txt");
    private static string AutostartFile => Path.Combine(SimHost.DataDir, "autostart.txt");

    /// <summary>
    /// Unscaled time keeps polling going while the game's time scale is changed or zero.
    /// </summary>
    private static float _nextPoll;
    /// <summary>
    /// Static, so autostart fires at most once per process.
    /// </summary>
    private static bool _autostartDone;
    /// <summary>
    /// Stays -1 until a poll first finds the title menu.
    /// </summary>
    private static float _menuSeenAt = -1f;

    public static void Update()
    {
        if (Time.unscaledTime < _nextPoll)
        {
            return;
        }
        // Polling at 10.0 s pushes the next poll to 10.25 s, so calls in between return at once.
        _nextPoll = Time.unscaledTime + 0.25f;

        // These run on every poll, even when no command file exists.
        TryAutostart();
        TestRunner.Update();

        if (!File.Exists(CmdFile))
        {
            return;
        }
        string[] lines;
        try
        {
            lines = File.ReadAllLines(CmdFile);
            // Deleting right after reading makes each line run once. If reading or deleting
            // throws, the batch is dropped for this poll; a file that still exists is read again
            // next time.
            File.Delete(CmdFile);
        }
        catch (IOException)
        {
            return;
        }
        foreach (string raw in lines)
        {
            string line = raw.Trim();
            if (line.Length == 0)
            {
                continue;
            }
            string outcome;
            try
            {
                // One failing command is reported as an outcome, so later lines in the same batch
                // still run.
                outcome = Commands.Run(line);
            }
            catch (Exception e)
            {
                outcome = "ERROR " + e;
            }
            // The output file is only appended to here, so it grows across polls.
            try
            {
                File.AppendAllText(OutFile, "> " + line + "\n" + outcome + "\n");
            }
            catch (IOException e)
            {
                Plugin.Log.LogError("[dev] could not write " + OutFile + ": " + e.Message);
            }
            Plugin.Log.LogInfo("[dev] " + line + " => " + outcome);
        }
    }

    /// <summary>
    /// Boot the game straight into a world as the dedicated lab character. The game has no
    /// command-line auto-load path, so the title screen's own steps are driven here: create or load
    /// the character, select it, auto-build a world (creation doubles as the load path), start.
    /// Without an autostart file the menu is interactive as usual.
    /// </summary>
    private static void TryAutostart()
    {
        if (_autostartDone || FejdStartup.instance == null || !File.Exists(AutostartFile))
        {
            return;
        }
        // let the menu finish its own initialization first, or the sparse profile list we
        // select from would be the menu's half-built stand-in.
        if (_menuSeenAt < 0f)
        {
            _menuSeenAt = Time.unscaledTime;
        }
        // The menu is first seen at 4.0 s, so the polls up to 5.25 s return here. Autostart runs
        // on the first poll at or after 5.5 s.
        if (Time.unscaledTime - _menuSeenAt < 1.5f)
        {
            return;
        }
        // Set before the coroutine starts, so no later poll launches a second one, even if this
        // one fails.
        _autostartDone = true;
        // An empty file falls back to the default world name. A value starting with "join " takes
        // the server path below.
        string world = File.ReadAllText(AutostartFile).Trim();
        if (world.Length == 0)
        {
            world = "LFLab";
        }
        Plugin.Instance.StartCoroutine(Autostart(world));
    }

    private static IEnumerator Autostart(string worldName)
    {
        FejdStartup menu = FejdStartup.instance;
        Traverse t = Traverse.Create(menu);
        Plugin.Log.LogInfo("[dev] autostart: world " + worldName + ", character lftest");

        if (!PlayerProfile.HaveProfile("lftest"))
        {
            // character + items, the same way the menu's Start flow creates one.
            if (t.Field("m_playerInstance").GetValue<GameObject>() == null)
            {
                t.Method("SetupCharacterPreview", new[] { typeof(PlayerProfile) }, new object[] { null }).GetValue();
            }
            // Yields one frame before reading the preview player that the setup call creates.
            yield return null;
            Player player = t.Field("m_playerInstance").GetValue<GameObject>().GetComponent<Player>();
            var profile = new PlayerProfile("lftest", FileHelpers.FileSource.Local);
            player.GiveDefaultItems();
            profile.SetName("Lftest");
            profile.SavePlayerData(player);
            profile.Save();
            // Invalidating the cache makes the profile list fetched next include the new
            // character.
            SaveSystem.InvalidateCache(SaveDataType.Character);
            Plugin.Log.LogInfo("[dev] created lab character");
        }
        var profiles = SaveSystem.GetAllPlayerProfiles();
        int index = profiles.FindIndex(p => p.GetFilename() == "lftest");
        if (index < 0)
        {
            Plugin.Log.LogError("[dev] autostart: lab character not found");
            yield break;
        }
        // The menu's list and index are overwritten through reflection, so OnCharacterStart acts
        // as if this character had been picked.
        t.Field("m_profiles").SetValue(profiles);
        t.Field("m_profileIndex").SetValue(index);
        menu.OnCharacterStart();
        yield return new WaitForSecondsRealtime(0.2f);

        if (worldName.StartsWith("join "))
        {
            // host after "join "; optional "+password X" is auto-typed when the host asks.
            string host = worldName.Substring(5).Trim();
            int attempt = 0;
            // The loop makes up to 30 one-second tries until a network instance exists, and it
            // stops early if the menu is gone. A join target is requested only when none is
            // queued. Exceptions are logged and retried.
            while (attempt < 30 && ZNet.instance == null)
            {
                yield return new WaitForSecondsRealtime(1f);
                if (FejdStartup.instance == null)
                {
                    break;
                }
                try
                {
                    if (!t.Method("HasServerToJoin").GetValue<bool>())
                    {
                        t.Method("AutoJoinServer", host).GetValue();
                    }
                    if (t.Method("HasServerToJoin").GetValue<bool>())
                    {
                        Plugin.Log.LogInfo("[dev] autostart: joining " + host + (attempt > 0 ? " (try " + (attempt + 1) + ")" : ""));
                        t.Method("JoinServer").GetValue();
                    }
                }
                catch (Exception e)
                {
                    Plugin.Log.LogInfo("[dev] autostart: not joining yet (" + e.Message + "), trying again");
                }
                attempt++;
            }
            if (attempt >= 30 && ZNet.instance == null)
            {
                Plugin.Log.LogWarning("[dev] autostart: could not join " + host + " after 30 tries, giving up");
                yield break;
            }
            string[] args = Environment.GetCommandLineArgs();
            // The password is the command-line argument right after "+password". If that flag or
            // its value is absent, the loop below is skipped.
            int at = Array.IndexOf(args, "+password");
            attempt = 0;
            // The loop makes up to 60 checks at half-second spacing, about 30 seconds in total.
            while (attempt < 60 && at >= 0 && at + 1 < args.Length)
            {
                yield return new WaitForSecondsRealtime(0.5f);
                // Answers only while connected with no local player yet and the password dialog
                // open.
                if (ZNet.instance != null && Player.m_localPlayer == null
                    && Traverse.Create(ZNet.instance).Method("InPasswordDialog").GetValue<bool>())
                {
                    Traverse.Create(ZNet.instance).Method("OnPasswordEntered", args[at + 1]).GetValue();
                    Plugin.Log.LogInfo("[dev] autostart: answered the server's password dialog");
                    break;
                }
                attempt++;
            }
            // The join path ends here; world creation below is for local play only.
            yield break;
        }

        // GetCreateWorld yields the named local world, creating it when absent, so one call serves
        // both first and later runs.
        World world = World.GetCreateWorld(worldName, FileHelpers.FileSource.Local);
        t.Field("m_world").SetValue(world);
        // play solo - the lab world is private
        foreach (string name in new[] { "m_publicServerToggle", "m_openServerToggle", "m_crossplayServerToggle" })
        {
            var toggle = t.Field(name).GetValue<UnityEngine.UI.Toggle>();
            if (toggle != null)
            {
                toggle.isOn = false;
            }
        }
        // Runs only after the world is set and the server toggles are cleared.
        menu.OnWorldStart();
    }
}
