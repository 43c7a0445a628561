/*
 * Runs a scenario file against the live game and writes the results to report.txt. Update starts
 * the run once a player exists and the file can be read, then deletes the file and hands its lines
 * to the Run coroutine. Run waits until the area is loaded, then handles each line in order. For
 * each one it appends the line and its output to the report, counts passes and failures, and
 * finally adds a summary that includes the error count from the BepInEx log. Most commands go
 * through Safe, which turns an exception into an ERROR text in the report instead of ending the
 * coroutine.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;

namespace LivingFactions
{
    // Drives the real build from a scenario file dropped into the sim data directory.
    //
    // Commands:
    //   goto <settlement id or name prefix>   teleport and wait for the camp to settle
    //   wait <seconds>                        real-time wait
    //   waitready [timeout]                   wait until the area is loaded and settled
    //   gearshots <item> [label]              equip the item, capture gear_<label>_<angle> for every
    //                                         angle of its slot, plus sheathed and points frames,
    //                                         and check how far the item sits from the palm
    //   until <text> :: <command>             repeat the command until its result contains the text, or 90 s
    //   expect|reject <text> :: <command>     pass when the result does (or does not) contain the text
    //   shot ...                              a capture, taken a few frames later
    //   quit                                  quit once the scenario has finished
    //   any other line                        sent as a sim command, its result appended to the report
    internal static class TestRunner
    {
        /// <summary>
        /// This flag is set before the coroutine starts and cleared at the end of Run. While it is
        /// set, Update returns at once, so a new scenario file waits on disk until the current run
        /// finishes.
        /// </summary>
        private static bool _running;

        private static string ScenarioFile => Path.Combine(SimHost.DataDir, "scenario.txt");
        public static string ReportFile => Path.Combine(SimHost.DataDir, "report.txt");

        public static void Update()
        {
            // File.Exists comes after the cheaper in-memory checks.
            if (_running || !SimHost.Active || Player.m_localPlayer == null || !File.Exists(ScenarioFile)) return;
            string[] lines;
            try
            {
                lines = File.ReadAllLines(ScenarioFile);
                File.Delete(ScenarioFile); // only once it has been read, so a locked file is retried
            }
            catch (IOException)
            {
                return;
            }
            _running = true;
            Plugin.Instance.StartCoroutine(Run(lines));
        }

        // Settled once the player stands in a loaded area, the materializer is idle and the
        // number of faction members has not changed for 2.5 s.
        private static bool Settled(ref int lastCount, ref float stableSince)
        {
            var me = Player.m_localPlayer;
            if (me == null || me.IsTeleporting() || !ZNetScene.instance.IsAreaReady(me.transform.position)) return false;
            if (!Materializer.Idle) return false;
            int count = FactionMember.All.Count();
            // lastCount starts at -1, so the first call always resets the clock. Example: if the
            // counts read 12, 14, 14, the 2.5 s restarts when the count reaches 14.
            if (count != lastCount) { lastCount = count; stableSince = Time.unscaledTime; }
            return Time.unscaledTime - stableSince > 2.5f;
        }

        private static IEnumerator Run(string[] lines)
        {
            // The report is overwritten at the start, and every later write appends to it.
            File.WriteAllText(ReportFile, "=== scenario started " + DateTime.Now.ToString("HH:mm:ss") + " ===\n");
            int pass = 0, fail = 0;
            float started = Time.unscaledTime;

            // Commands start only once the player stands in a loaded area.
            for (; ; )
            {
                var me = Player.m_localPlayer;
                if (me != null && !me.IsTeleporting() && ZNetScene.instance.IsAreaReady(me.transform.position)) break;
                yield return new WaitForSecondsRealtime(0.25f);
            }
            // An extra 2 s passes after the area is ready, before the first command runs.
            yield return new WaitForSecondsRealtime(2f);

            bool quitAtEnd = false;
            foreach (string raw in lines)
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                // quit can appear anywhere in the file and only takes effect after the summary. It
                // must be written in lowercase, while the other command words are matched without
                // regard to case.
                if (line == "quit") { quitAtEnd = true; continue; }
                var a = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                string head = a[0].ToLowerInvariant();
                string output = null;

                if (head == "wait")
                {
                    float secs;
                    if (a.Length < 2 || !float.TryParse(a[1], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out secs)) secs = 1f;
                    // A missing or unreadable value means 1 s. Dividing by the time scale, with a
                    // floor of 0.1, shortens the wait when the game runs faster. Example: wait 10
                    // at time scale 2 waits 5 s of real time.
                    yield return new WaitForSecondsRealtime(secs / Mathf.Max(0.1f, Time.timeScale));
                    continue;
                }
                if (head == "waitready" || head == "goto")
                {
                    float timeout;
                    // goto always gets 240 s. waitready uses its own argument, or 240 s if it has
                    // none.
                    if (head != "waitready" || a.Length < 2 || !float.TryParse(a[1], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out timeout)) timeout = 240f;
                    float wallStart = Time.unscaledTime;

                    float holdSince = Time.unscaledTime;
                    int lastCount = -1;
                    if (head == "goto")
                    {
                        string res = Safe("tp " + (a.Length > 1 ? a[1] : ""));
                        // A settlement matches by exact id or by a case-insensitive name prefix,
                        // and the first match in the settlement list wins.
                        var target = SimHost.Sim.State.Settlements.FirstOrDefault(s => s.Id.ToString() == (a.Length > 1 ? a[1] : "") || s.Name.StartsWith(a.Length > 1 ? a[1] : "?", StringComparison.OrdinalIgnoreCase));
                        // An unknown settlement writes its own report line and skips the shared
                        // append at the end of the loop.
                        if (target == null) { fail++; File.AppendAllText(ReportFile, "> " + line + "\nFAIL  " + res + "\n"); continue; }
                        var spot = new Vector3(target.Pos.X, 0, target.Pos.Z);
                        // The teleport is repeated every 6 s until the player is near the camp.
                        float lastTp = Time.unscaledTime;
                        // Travel and settling share wallStart, so a single timeout covers both.
                        // Height is ignored, and within 60 m horizontally counts as arrived.
                        while (Utils.DistanceXZ(Player.m_localPlayer.transform.position, spot) > 60 && Time.unscaledTime - wallStart < timeout)
                        {
                            yield return new WaitForSecondsRealtime(0.25f);
                            if (Time.unscaledTime - lastTp > 6f && !Player.m_localPlayer.IsTeleporting())
                            {
                                lastTp = Time.unscaledTime;
                                Safe("tp " + a[1]);
                            }
                        }
                    }

                    yield return new WaitForSecondsRealtime(1f);
                    while (!Settled(ref lastCount, ref holdSince) && Time.unscaledTime - wallStart < timeout)
                        yield return new WaitForSecondsRealtime(0.25f);
                    // The outcome depends only on whether time remained when the loops stopped.
                    bool ok = Time.unscaledTime - wallStart < timeout;
                    output = (ok ? "ready" : "TIMEOUT") + " after " + (Time.unscaledTime - wallStart).ToString("0.0") + " s, " + Materializer.Describe();
                    if (!ok) fail++;
                }
                else if (head == "gearshots" && a.Length > 1)
                {
                    // The label defaults to the item name and is used to name the files
                    // gear_<label>_<angle>.
                    string label = a.Length > 2 ? a[2] : a[1];
                    string first = Safe("gear " + a[1]);
                    output = first;
                    // Any reply other than "equipped" counts as a failure, and no captures are
                    // taken.
                    if (first.StartsWith("equipped"))
                    {
                        TestRunner.Safe("hidehud on");
                        yield return new WaitForSecondsRealtime(1.2f);
                        // The gearinfo result is taken before the captures and added to the output
                        // at the end.
                        string info = TestRunner.Safe("gearinfo");
                        string slot = GearView.SlotFor(GearView.LastItem);
                        foreach (string angle in GearView.Angles(slot))
                        {
                            TestRunner.Safe("look " + slot + " " + angle);
                            TestRunner.Safe("face lit");
                            // Before each capture the runner waits 0.5 s, one fixed update and
                            // four frames after the look and light commands.
                            yield return new WaitForSecondsRealtime(0.5f);
                            yield return new WaitForFixedUpdate();
                            for (int i = 0; i < 4; i++) yield return null;
                            output += "\n" + Commands.Run("shot gear_" + label + "_" + angle);
                            yield return null;
                        }
                        // Hand items also get a capture from behind while sheathed, and are drawn
                        // again before the points frame.
                        if (GearView.IsHandItem(GearView.LastItem))
                        {
                            TestRunner.Safe("sheathe");
                            TestRunner.Safe("look back");
                            TestRunner.Safe("face lit");
                            yield return new WaitForSecondsRealtime(1f);
                            output += "\n" + Commands.Run("shot gear_" + label + "_sheathed");
                            yield return null;
                            TestRunner.Safe("draw");
                        }
                        // Then the attach-point landmarks, drawn again.
                        TestRunner.Safe("marks on");
                        TestRunner.Safe("look " + slot);
                        TestRunner.Safe("face lit");
                        yield return new WaitForSecondsRealtime(0.8f);
                        yield return new WaitForFixedUpdate();
                        for (int i = 0; i < 4; i++) yield return null;
                        output += "\n" + Commands.Run("shot gear_" + label + "_points");
                        yield return null;
                        TestRunner.Safe("marks off");
                        TestRunner.Safe("hidehud off");
                        // The points output for the item follows the gear info that was saved
                        // earlier.
                        output += "\n" + info + "\n" + TestRunner.Safe("points " + a[1]);
                        // A held item passes when its surface is within 5 cm of the palm.
                        string gapItem;
                        float gap = AttachPoints.HandGap(out gapItem);
                        // A result is judged only when the gap is non-negative, the item is held
                        // in the hand, and the measured item is the one requested. Otherwise no
                        // PASS or FAIL is added. Example: 0.032 m passes and 0.071 m fails.
                        if (gap >= 0f && GearView.IsHandItem(GearView.LastItem) && gapItem == a[1])
                        {
                            bool good = gap <= 0.05f;
                            if (good) pass++; else fail++;
                            output += "\n" + (good ? "PASS" : "FAIL") + "  " + a[1] + " in the hand: surface " + gap.ToString("0.000", CultureInfo.InvariantCulture) + " m from the palm";
                        }
                    }
                    else fail++;
                    label = null;
                }
                else if (head == "until" && line.Contains("::"))
                {
                    int sep = line.IndexOf("::", StringComparison.Ordinal);
                    // The text to find is whatever lies between the command word and "::".
                    // Example: "until ready :: status" waits for "ready" in the output of
                    // "status".
                    string until = line.Substring(head.Length, sep - head.Length).Trim();
                    string cmd = line.Substring(sep + 2).Trim();
                    float deadline = Time.unscaledTime;
                    string res = Safe(cmd);
                    // The command is repeated once a second until its result contains the text,
                    // ignoring case, or until 90 s have passed since the first try.
                    while (res.IndexOf(until, StringComparison.OrdinalIgnoreCase) < 0 && Time.unscaledTime - deadline < 90) { yield return new WaitForSecondsRealtime(1f); res = Safe(cmd); }
                    bool good = res.IndexOf(until, StringComparison.OrdinalIgnoreCase) >= 0;
                    if (good) pass++; else fail++;
                    // A passing result keeps up to 3000 characters of output, and a failing one
                    // keeps 900.
                    output = (good ? "PASS" : "FAIL") + "  until '" + until + "' in `" + cmd + "` after " + (Time.unscaledTime - deadline).ToString("0") + " s\n" + Clip(res, good ? 3000 : 900);
                }
                else if (head == "shot")
                {
                    // A few frames pass before the capture.
                    for (int i = 0; i < 4; i++) yield return null;
                    output = Commands.Run(line);
                    yield return null;
                }
                else if ((head == "expect" || head == "reject") && line.Contains("::"))
                {
                    int sep = line.IndexOf("::", StringComparison.Ordinal);
                    string text = line.Substring(head.Length, sep - head.Length).Trim();
                    string cmd = line.Substring(sep + 2).Trim();
                    string res = Safe(cmd);
                    bool found = res.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0;
                    // expect passes when the text is found and reject passes when it is not. The
                    // command's result is added only on failure.
                    bool good = head == "expect" ? found : !found;
                    if (good) pass++; else fail++;
                    output = (good ? "PASS" : "FAIL") + "  " + head + " '" + text + "' in `" + cmd + "`" + (good ? "" : "\n" + Clip(res, 900));
                }
                else output = Clip(Safe(line), 6000);

                File.AppendAllText(ReportFile, "> " + line + "\n" + output + "\n");
                // One frame passes between commands.
                yield return null;
            }

            // Errors in the game's log are counted into the summary.
            int errors = 0;
            try
            {
                // FileShare.ReadWrite allows the log to be read while the game still has it open
                // for writing.
                using (var fs = new FileStream(Path.Combine(BepInEx.Paths.BepInExRootPath, "LogOutput.log"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var reader = new StreamReader(fs))
                {
                    string log = reader.ReadToEnd();
                    // A line that contains both "Exception" and "[Error" is counted twice.
                    errors = Count(log, "Exception") + Count(log, "[Error");
                }
            }
            catch (IOException) { errors = -1; }
            File.AppendAllText(ReportFile, "=== DONE pass " + pass + " fail " + fail + " log-errors " + errors + " in " + (Time.unscaledTime - started).ToString("0") + " s ===\n");
            // The flag is cleared after the summary, so Update can then start a new scenario file.
            _running = false;
            if (quitAtEnd) Commands.Run("quit");
        }

        private static int Count(string text, string needle)
        {
            int n = 0, i = 0;
            // Matches do not overlap, because the search resumes after each one. Example: "aaaa"
            // contains "aa" twice.
            while ((i = text.IndexOf(needle, i, StringComparison.Ordinal)) >= 0) { n++; i += needle.Length; }
            return n;
        }

        private static string Safe(string command)
        {
            // Every exception type is caught, so its text and stack trace end up in the report.
            try { return Commands.Run(command); }
            catch (Exception e) { return "ERROR " + e; }
        }

        /// <summary>
        /// The " ..." suffix means a clipped result can be four characters longer than max.
        /// </summary>
        private static string Clip(string text, int max) => text.Length > max ? text.Substring(0, max) + " ..." : text;
    }
}
