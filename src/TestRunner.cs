/*
 * Runs a scenario file of console commands and records each result in a report. Each frame, Update
 * checks the data directory for the scenario file, reads it, deletes it so it runs only once, and
 * starts Run as a coroutine on the plugin; _running blocks a second run until the first has
 * finished. Run waits until the player's area is ready, then handles each line in order, yielding
 * between steps and appending each command and its result to the report. Finally it counts error
 * markers in the BepInEx log, writes a DONE line with pass and fail totals, and issues quit if the
 * scenario asked for it.
 */
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;

namespace LivingFactions
{
    // Drives a scenario file through the command bus so UI paths get exercised
    // exactly as a player's keystrokes would.
    //
    // Scenario lines:
    //     goto <settlement>            tp and wait (up to 4 min) until the area has settled
    //     waitready [seconds]          wait until the area has settled
    //     wait <seconds>               wall-clock, independent of timeScale
    //     gearshots <item> [name]      equip an item and photograph it from every advertised angle
    //     until <text> :: <command>    poll the command until its output holds the text
    //     expect <text> :: <command>   check the text appears in the command's output
    //     reject <text> :: <command>   check it does not
    //     <any console command>        run, log output (truncated)
    //     quit
    // Results go to a report next to the data dir, ending with a count of errors
    // in the BepInEx log, so a headless runner can be driven by file I/O alone.
    internal static class TestRunner
    {
        /// <summary>
        /// Set before the coroutine starts and cleared at the end of Run, so a new scenario file
        /// waits until the current report is finished.
        /// </summary>
        static bool _running;

        /// <summary>
        /// Because the file is deleted once read, writing a new one queues the next run.
        /// </summary>
        static string ScenarioFile => Path.Combine(SimHost.DataDir, "scenario.txt");
        public static string ReportFile => Path.Combine(SimHost.DataDir, "report.txt");

        public static void Update()
        {
            if (_running || !SimHost.Active || Player.m_localPlayer == null) return;
            if (!File.Exists(ScenarioFile)) return;
            string[] lines;
            // Read and delete share one try. If either throws IOException, for example while the
            // file is still being written, Update returns and tries again on a later frame.
            try { lines = File.ReadAllLines(ScenarioFile); File.Delete(ScenarioFile); }
            catch (IOException) { return; }
            _running = true;
            Plugin.Instance.StartCoroutine(Run(lines));
        }

        // "Ready" means the area is loaded, nothing is being materialised and the avatar count has held for a few seconds.
        static bool Settled(ref int lastCount, ref float stableSince)
        {
            var me = Player.m_localPlayer;
            if (me == null || me.IsTeleporting() || !ZNetScene.instance.IsAreaReady(me.transform.position)) return false;
            if (!Materializer.Idle) return false;
            int n = FactionMember.All.Count();
            if (n != lastCount) { lastCount = n; stableSince = Time.unscaledTime; }
            return Time.unscaledTime - stableSince > 2.5f;
        }

        static IEnumerator Run(string[] lines)
        {
            // Unscaled time keeps durations in the report in real seconds whatever the timeScale.
            var start = Time.unscaledTime;
            File.WriteAllText(ReportFile, "=== scenario started " + DateTime.Now.ToString("HH:mm:ss") + " ===\n");
            int pass = 0, fail = 0;

            // There is no timeout here: the scenario does not start until the player exists, is
            // not teleporting and stands in a ready area, and then gets 2 more seconds.
            while (Player.m_localPlayer == null || Player.m_localPlayer.IsTeleporting()
                   || !ZNetScene.instance.IsAreaReady(Player.m_localPlayer.transform.position))
                yield return new WaitForSecondsRealtime(0.25f);
            yield return new WaitForSecondsRealtime(2f);

            bool quit = false;
            foreach (var raw in lines)
            {
                var line = raw.Trim();
                // Blank lines and lines starting with # are skipped. quit is only noted here and
                // acted on after the report is complete.
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line == "quit") { quit = true; continue; }

                // Arguments are split on spaces; only the verb is lowercased, so the arguments
                // keep their case.
                var parts = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                var verb = parts[0].ToLowerInvariant();
                string result = null;

                if (verb == "wait")
                {
                    // The invariant culture makes "1.5" parse the same in every locale; with no
                    // argument the wait is 1 s.
                    float s = parts.Length > 1 && float.TryParse(parts[1], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out float ps) ? ps : 1f;
                    // The real wait is the given seconds divided by timeScale, with the divisor
                    // floored at 0.1. For example, "wait 10" at timeScale 2 waits 5 real seconds.
                    yield return new WaitForSecondsRealtime(s / Mathf.Max(0.1f, Time.timeScale));
                    continue;
                }
                if (verb == "goto" || verb == "waitready")
                {
                    // Only waitready takes a custom timeout; goto always gets 240 s. One t0 covers
                    // both the travel and the settling, so the timeout covers both.
                    float timeout = verb == "waitready" && parts.Length > 1
                        && float.TryParse(parts[1], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out float pt) ? pt : 240f;
                    float t0 = Time.unscaledTime;
                    int lastCount = -1;
                    if (verb == "goto")
                    {
                        // The tp output is kept so a failure report can show why; an unknown
                        // settlement fails the line at once and skips the wait.
                        var got = Safe("tp " + (parts.Length > 1 ? parts[1] : ""));
                        var s = Commands.FindSettlement(parts.Length > 1 ? parts[1] : "?");
                        if (s == null) { fail++; File.AppendAllText(ReportFile, $"> {line}\nFAIL  {got}\n"); continue; }
                        var want = new Vector3(s.Pos.X, 0f, s.Pos.Z);
                        float depart = Time.unscaledTime;
                        // Arrival means within 60 m of the settlement centre horizontally. Leaving
                        // the loop on timeout still runs the settle wait, but ok then reports
                        // TIMEOUT.
                        while (Utils.DistanceXZ(Player.m_localPlayer.transform.position, want) > 60f && Time.unscaledTime - t0 < timeout)
                        {
                            // A teleport is only half the time: the server must agree it's safe, and
                            // a busy world declines. Reissue every few seconds or we stand at 0 m.
                            if (Time.unscaledTime - depart > 6f && !Player.m_localPlayer.IsTeleporting())
                            { depart = Time.unscaledTime; Safe("tp " + parts[1]); }
                            // Polls four times a second.
                            yield return new WaitForSecondsRealtime(0.25f);
                        }
                    }
                    yield return new WaitForSecondsRealtime(1f);          // let the avatars materialise
                    // The stability clock starts fresh after the materialise pause, so Settled
                    // needs a full 2.5 s of steady avatar count from here.
                    float stableSince = Time.unscaledTime;
                    while (!Settled(ref lastCount, ref stableSince) && Time.unscaledTime - t0 < timeout)
                        yield return new WaitForSecondsRealtime(0.25f);
                    // A timeout counts as a fail, but reaching ready does not add a pass.
                    bool ok = Time.unscaledTime - t0 < timeout;
                    result = (ok ? "ready" : "TIMEOUT") + " after " + (Time.unscaledTime - t0).ToString("0.0")
                             + " s, " + Materializer.Describe();
                    if (!ok) fail++;
                }
                else if (verb == "gearshots" && parts.Length > 1)
                {
                    // Every yaw and pitch we advertise, with the camera left exactly where
                    // we pointed it.
                    string item = parts.Length > 2 ? parts[2] : parts[1];
                    // The line fails at once unless the gear command's reply starts with
                    // "equipped". The optional second argument only names the shot files.
                    var got = Safe("gear " + parts[1]);
                    result = got;
                    if (!got.StartsWith("equipped")) { fail++; }
                    else
                    {
                        Safe("hidehud on");
                        yield return new WaitForSecondsRealtime(1.2f);   // dress + stance
                        // The gear info is taken before the camera moves and is added to the
                        // report at the end.
                        string info = Safe("gearinfo");
                        string slot = GearView.SlotFor(GearView.LastItem);
                        // Each angle value goes into a file name, so "gearshots sword" with an
                        // angle value v writes gear_sword_v.
                        var angles = GearView.Angles(slot);
                        for (int i = 0; i < angles.Length; i++)
                        {
                            // Each shot waits 0.5 s, one fixed update and four frames, so the
                            // moved gear and camera are rendered before the capture.
                            string val = angles[i];
                            Safe("look " + slot + " " + val);
                            Safe("face lit");
                            yield return new WaitForSecondsRealtime(0.5f);  // gear lands a frame behind
                            yield return new WaitForFixedUpdate();
                            for (int f = 0; f < 4; f++) yield return null;
                            result += "\n" + Commands.Run("shot gear_" + item + "_" + val);
                            yield return null;
                        }
                        // Hand items get one more shot with the item sheathed, after which it is
                        // drawn again so the points shot below shows it in hand.
                        if (GearView.IsHandItem(GearView.LastItem))
                        {
                            Safe("sheathe");
                            Safe("look back");                 // this one needs the body, to see a wrist
                            Safe("face lit");
                            yield return new WaitForSecondsRealtime(1f);
                            result += "\n" + Commands.Run("shot gear_" + item + "_sheathed");
                            yield return null;
                            Safe("draw");
                        }
                        // The marks shot is taken from the slot's default view, with the same
                        // render waits as the angle shots.
                        Safe("marks on");
                        Safe("look " + slot);
                        Safe("face lit");
                        yield return new WaitForSecondsRealtime(0.8f);
                        yield return new WaitForFixedUpdate();
                        for (int i = 0; i < 4; i++) { yield return null; }
                        result += "\n" + Commands.Run("shot gear_" + item + "_points");
                        yield return null;
                        Safe("marks off");
                        Safe("hidehud off");
                        result += "\n" + info + "\n" + Safe("points " + parts[1]);
                        // A negative gap is skipped. A PASS or FAIL is only scored when a hand
                        // item was measured and held is the item named in the scenario. For
                        // example, a gap of 0.032 m passes and 0.080 m fails.
                        float gap = AttachPoints.HandGap(out string held);
                        if (gap >= 0f && GearView.IsHandItem(GearView.LastItem) && held == parts[1])
                        {
                            bool snug = gap <= AttachPoints.FloatingGap;
                            if (snug) pass++; else fail++;
                            result += "\n" + (snug ? "PASS" : "FAIL") + "  " + parts[1] + " in the hand: surface "
                                      + gap.ToString("0.000", CultureInfo.InvariantCulture) + " m from the palm";
                        }
                    }
                }
                else if (verb == "until" && line.Contains("::"))
                {
                    // poll a command until its output names what we want, then record the OUTPUT
                    int sep = line.IndexOf("::", StringComparison.Ordinal);
                    // The text between the verb and "::" is the wanted text. For example, "until
                    // ready :: status" polls "status" until "ready" appears, ignoring case.
                    var wanted = line.Substring(verb.Length, sep - verb.Length).Trim();
                    var cmd = line.Substring(sep + 2).Trim();
                    float t0 = Time.unscaledTime;
                    var got = Safe(cmd);
                    // Polls once a second and gives up 90 s after the first try.
                    while (got.IndexOf(wanted, StringComparison.OrdinalIgnoreCase) < 0 && Time.unscaledTime - t0 < 90f)
                    { yield return new WaitForSecondsRealtime(1f); got = Safe(cmd); }
                    bool ok = got.IndexOf(wanted, StringComparison.OrdinalIgnoreCase) >= 0;
                    if (ok) pass++; else fail++;
                    // Unlike expect, this records the output even on a pass, clipped to 3000
                    // characters, or to 900 on a fail.
                    result = (ok ? "PASS" : "FAIL") + "  until '" + wanted + "' in `" + cmd + "` after "
                             + (Time.unscaledTime - t0).ToString("0") + " s\n" + Clip(got, ok ? 3000 : 900);
                }
                else if (verb == "shot")
                {
                    // the world takes a frame or two to repaint after a change of view
                    for (int i = 0; i < 4; i++) yield return null;
                    // The whole line, verb included, goes to the command bus, but only after four
                    // frames so the view has been repainted.
                    result = Commands.Run(line);
                    yield return null;
                }
                else if ((verb == "expect" || verb == "reject") && line.Contains("::"))
                {
                    int sep = line.IndexOf("::", StringComparison.Ordinal);
                    var wanted = line.Substring(verb.Length, sep - verb.Length).Trim();
                    var cmd = line.Substring(sep + 2).Trim();
                    var got = Safe(cmd);
                    // expect passes when the text is present and reject when it is absent, both
                    // ignoring case. A failed reject reports only the lines that hold the text.
                    bool has = got.IndexOf(wanted, StringComparison.OrdinalIgnoreCase) >= 0;
                    bool ok = verb == "expect" ? has : !has;
                    if (ok) pass++; else fail++;
                    result = (ok ? "PASS" : "FAIL") + "  " + verb + " '" + wanted + "' in `" + cmd + "`"
                           + (ok ? "" : "\n" + Clip(verb == "reject"
                                                    ? string.Join("\n", got.Split('\n').Where(l => l.IndexOf(wanted, StringComparison.OrdinalIgnoreCase) >= 0))
                                                    : got, 900));
                }
                else result = Clip(Safe(line), 6000);

                // Every non-wait line leaves a "> line" entry followed by its result.
                File.AppendAllText(ReportFile, "> " + line + "\n" + result + "\n");
                yield return null;                 // give the UI a frame
            }

            // Counts every occurrence of "Exception" and of "[Error" in the whole log file, so one
            // line holding both counts twice. The count is -1 when the log can't be opened.
            int errors = 0;
            try
            {
                var log = Path.Combine(BepInEx.Paths.BepInExRootPath, "LogOutput.log");
                // FileShare.ReadWrite lets the file be opened while BepInEx still holds it open
                // for writing.
                using (var fs = new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var sr = new StreamReader(fs))
                {
                    var text = sr.ReadToEnd();
                    errors = Count(text, "Exception") + Count(text, "[Error");
                }
            }
            catch (IOException) { errors = -1; }
            // The DONE line is always written last, so a runner can treat its appearance as the
            // end of the report.
            File.AppendAllText(ReportFile, $"=== DONE pass {pass} fail {fail} log-errors {errors} in {(Time.unscaledTime - start):0} s ===\n");
            _running = false;
            // quit runs only after the report is written and _running is cleared.
            if (quit) Commands.Run("quit");
        }

        static int Count(string text, string needle)
        {
            int n = 0, i = 0;
            // Matches do not overlap, because the search resumes past each match. For example,
            // "aa" counts once in "aaa".
            while ((i = text.IndexOf(needle, i, StringComparison.Ordinal)) >= 0) { n++; i += needle.Length; }
            return n;
        }

        static string Safe(string command)
        {
            // Any exception becomes text starting with "ERROR", so a failing command is recorded
            // and the scenario goes on.
            try { return Commands.Run(command); }
            catch (Exception e) { return "ERROR " + e; }
        }

        static string Clip(string text, int max)
        {
            // For example, Clip of a 1000-character text at 900 keeps the first 900 characters and
            // appends " ...".
            return text.Length <= max ? text : text.Substring(0, max) + " ...";
        }
    }
}
