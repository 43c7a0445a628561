/*
 * Drives scripted camera moves and a time-lapse from console arguments. Command parses the
 * arguments into shared static fields such as centre, angles, distances, heights, endpoints,
 * subject and length. Begin stamps the start time and places the first frame. Update must then run
 * every frame: it turns unscaled elapsed time into progress from 0 to 1, and Step turns that
 * progress into a camera pose written to Commands.CamPos and Commands.CamTarget. The time-lapse
 * runs on its own clock beside any move, fast-forwarding the simulation and optionally the sky,
 * while a lazily built text card shows the day.
 */
using Jotunn.Entities;
using Jotunn.Managers;
using LivingFactions.Core;
using UnityEngine;
using UnityEngine.UI;

namespace LivingFactions
{
    /// <summary>
    /// Camera moves for filming. Saying where the camera is and then jerking it around between frames is
    /// fine for still images; for anything that moves - happenings, the lapse, people walking - it ruins
    /// the picture. A move runs from the command line and drives the same free camera the stills use, so
    /// everything else - spawning, ages, the whole world - keeps working while it happens.
    ///
    /// orbit S [radius] [height] [seconds] [from degrees] [through degrees]
    /// fly     S [heading] [far] [near] [high] [low] [seconds]
    /// dolly   from x y z, looking at x y z, to x y z, looking at x y z [seconds]
    /// follow  text from npcs [seconds] [side]
    ///         stands off behind and over the right shoulder and stays there. side picks the shoulder: 1 right, -1
    ///         left, and 0 straight behind
    /// timelapse  days [seconds] [sun]   runs the simulation, and with sun the sky across too, so the town
    ///         runs in fast motion while the camera holds - the lapse and the move in one film
    /// daycard on|off [title]   shows the day, with an optional title, or hides it
    /// still   stops any move
    /// </summary>
    internal static class Cinema
    {
        /// <summary>
        /// None means no camera move is running; the time-lapse is tracked separately through
        /// _lapseLength, so both can run at once.
        /// </summary>
        private enum Move { None, Orbit, Fly, Dolly, Follow }
        private static Move _move = Move.None;
        /// <summary>
        /// _start is the unscaled time the move began and _length its duration in seconds; Update
        /// divides one by the other to get progress.
        /// </summary>
        private static float _start, _length;
        private static Vector3 _centre, _from, _to, _lookFrom, _lookTo;
        /// <summary>
        /// Orbit sweeps _angleA to _angleB at one height, while Fly keeps a fixed bearing in
        /// _angleA and eases _distA to _distB and _heightA to _heightB.
        /// </summary>
        private static float _radius, _heightA, _heightB, _angleA, _angleB, _distA, _distB, _side;
        private static FactionMember _subject;
        /// <summary>
        /// Begin zeroes _smoothPos, and Follow reads the zero vector as not yet placed, so its
        /// first frame snaps straight onto the subject instead of gliding in from the old spot.
        /// </summary>
        private static Vector3 _smoothPos, _smoothLook;

        /// <summary>A camera move or a time-lapse is running.</summary>
        public static bool Moving => _move != Move.None || _lapseLength > 0f;

        // The time-lapse. Each second of it is a span of town life, not a pause between frames.
        private static float _lapseStart, _lapseLength;
        /// <summary>
        /// _lapseDone counts the days already pushed, so each frame only the difference from the
        /// target is fast-forwarded.
        /// </summary>
        private static double _lapseDays, _lapseDone;
        private static bool _lapseSun;

        /// <summary>
        /// a[0] names the move and the rest are positional numbers parsed with the invariant
        /// culture; F supplies the default for any trailing argument left out, and the returned
        /// text is what the console prints.
        /// </summary>
        public static string Command(string[] a)
        {
            if (!SimHost.Active || Player.m_localPlayer == null) return "no world";
            switch (a[0])
            {
                case "orbit":
                {
                    Settlement t = SimHost.Sim.State.GetSettlement(int.Parse(a[1]));
                    if (t == null) return "no such settlement";
                    // For example, orbit 3 alone gives radius 40, height 20 and 20 s, sweeping
                    // from 0 to 120 degrees; the angles become radians for Step's Sin and Cos.
                    _centre = Heart(t); _radius = F(a, 2, 40); _heightA = _heightB = F(a, 3, 20);
                    _length = F(a, 4, 20); _angleA = F(a, 5, 0) * Mathf.Deg2Rad; _angleB = _angleA + F(a, 6, 120) * Mathf.Deg2Rad;
                    return Begin(Move.Orbit, "orbit round " + t.Name);
                }
                case "fly":
                {
                    Settlement t = SimHost.Sim.State.GetSettlement(int.Parse(a[1]));
                    if (t == null) return "no such settlement";
                    _centre = Heart(t);
                    // Both angles are the same, so the camera comes straight in along one bearing;
                    // the defaults go from 250 out and 80 up to 40 out and 15 up in 15 s.
                    _angleA = _angleB = F(a, 2, 0) * Mathf.Deg2Rad;
                    _distA = F(a, 3, 250); _distB = F(a, 4, 40);
                    _heightA = F(a, 5, 80); _heightB = F(a, 6, 15);
                    _length = F(a, 7, 15);
                    return Begin(Move.Fly, "flying to " + t.Name);
                }
                case "dolly":
                {
                    // Twelve coordinates follow the name, at indexes 1 to 12, and the check also
                    // requires the seconds at index 13.
                    if (a.Length < 14) return "dolly x y z tx ty tz x y z tx ty tz seconds";
                    _from = V(a, 1); _lookFrom = V(a, 4); _to = V(a, 7); _lookTo = V(a, 10); _length = F(a, 13, 10);
                    return Begin(Move.Dolly, "dolly");
                }
                case "follow":
                {
                    if (a.Length < 2) return "follow <text from npcs> [seconds] [side]";
                    _subject = null;
                    // The first member whose description contains the text, ignoring case, is
                    // chosen, so the order of FactionMember.All decides between several matches.
                    foreach (FactionMember m in FactionMember.All)
                    {
                        if (m.Describe().IndexOf(a[1], System.StringComparison.OrdinalIgnoreCase) < 0) continue;
                        _subject = m;
                        break;
                    }
                    if (_subject == null) return "nobody matches " + a[1];
                    _length = F(a, 2, 15); _side = F(a, 3, 1);
                    return Begin(Move.Follow, "following " + _subject.Describe());
                }
                case "timelapse":
                {
                    // Does not go through Begin, so _move and the gear readout are untouched and
                    // the lapse can run under a camera move; the defaults are 30 days over 30 s.
                    _lapseDays = F(a, 1, 30); _lapseLength = F(a, 2, 30);
                    _lapseSun = a.Length > 3 && a[3] == "sun";
                    _lapseStart = Time.unscaledTime; _lapseDone = 0;
                    return "timelapse of " + _lapseDays.ToString("0", Inv) + " days in "
                        + _lapseLength.ToString("0", Inv) + " s";
                }
                case "daycard":
                {
                    // Explains the film. Says what day it is, so the jump is not taken for a fault.
                    _cardTitle = a.Length > 2 ? string.Join(" ", a, 2, a.Length - 2) : "";
                    if (a.Length > 1 && a[1] == "off")
                    {
                        if (_card != null) _card.gameObject.SetActive(false);
                        return "day card off";
                    }
                    MakeCard();
                    return "day card on";
                }
                case "still":
                {
                    // Update only advances the lapse while _lapseLength is above zero, so zeroing
                    // it ends the lapse; the camera keeps the last pose Step gave it.
                    _move = Move.None;
                    EndLapse();
                    return "still";
                }
                default: return "unknown move";
            }
        }

        // A lapse that ran with the sun hands the sky back to the world's clock.
        private static void EndLapse()
        {
            if (_lapseLength > 0 && _lapseSun && EnvMan.instance != null) EnvMan.instance.m_debugTimeOfDay = false;
            _lapseLength = 0;
        }

        private static string Begin(Move move, string what)
        {
            // The gear readout goes off so it stays out of the shot.
            GearView.Off();
            _move = move; _start = Time.unscaledTime; _smoothPos = Vector3.zero;
            // Placing the starting frame at once keeps the first rendered frame from showing the
            // camera where it was before the move.
            Step(0);
            return what + " for " + _length.ToString("0.#", Inv) + " s";
        }

        /// <summary>
        /// Parsing and formatting with this culture keeps a dot as the decimal separator whatever
        /// the machine's locale.
        /// </summary>
        private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

        public static void Update()
        {
            if (_move != Move.None)
            {
                float elapsed = Time.unscaledTime - _start;
                // For example, a 20 s move gives t = 0.25 after 5 s; the 0.1 floor keeps a zero
                // length from dividing by zero.
                float t = Mathf.Clamp01(elapsed / Mathf.Max(0.1f, _length));
                Step(t);
                // Step has already drawn the final pose at t = 1, so clearing the move afterwards
                // leaves the camera at the end point.
                if (t >= 1f) _move = Move.None;
            }
            if (_lapseLength > 0)
            {
                // Every frame of it, not a tap, so the world goes by at a steady rate.
                float elapsed = Time.unscaledTime - _lapseStart;
                float f = Mathf.Clamp01(elapsed / _lapseLength);
                double want = _lapseDays * f;
                // At 30 days over 30 s and 60 frames a second, one frame adds about 0.017 days,
                // below 0.02, so roughly every second frame pushes about 0.033 days; assigning
                // want rather than adding keeps the total from drifting.
                if (want - _lapseDone >= 0.02 || (f >= 1f && want > _lapseDone))
                {
                    SimHost.FastForward(want - _lapseDone);
                    _lapseDone = want;
                }
                if (_lapseSun && EnvMan.instance != null)
                {
                    double day = SimHost.Sim.State.Day;
                    // The fraction of the current day, from 0 to 1, is mapped onto 0.22 to 0.82 of
                    // the environment clock; half a day in gives 0.52.
                    float frac = (float)(day - System.Math.Floor(day));
                    EnvMan.instance.m_debugTimeOfDay = true;
                    EnvMan.instance.m_debugTime = 0.22f + frac * 0.6f;
                }
                if (f >= 1f) EndLapse();
            }
            if (_card != null && _card.gameObject.activeSelf && SimHost.Active)
            {
                // The day is cut to a whole number, and a title, when set, sits above it in
                // smaller rich-text size.
                string day = Core.Texts.Get("ui_day", ((int)SimHost.Sim.State.Day).ToString());
                _card.text = _cardTitle.Length > 0 ? "<size=26>" + _cardTitle + "</size>\n" + day : day;
            }
        }

        private static void Step(float t)
        {
            // Ease in and out, so it does not start and stop dead.
            float e = t * t * (3f - 2f * t);
            Vector3 pos, look;
            switch (_move)
            {
                case Move.Orbit:
                {
                    float a = Mathf.Lerp(_angleA, _angleB, e);
                    // An angle of 0 puts the camera on the +Z side of the centre and 90 degrees
                    // puts it on the +X side; Fly uses the same convention.
                    pos = _centre + new Vector3(Mathf.Sin(a) * _radius, _heightA, Mathf.Cos(a) * _radius);
                    look = _centre;
                    break;
                }
                case Move.Fly:
                {
                    float d = Mathf.Lerp(_distA, _distB, e);
                    pos = _centre + new Vector3(Mathf.Sin(_angleA) * d, Mathf.Lerp(_heightA, _heightB, e), Mathf.Cos(_angleA) * d);
                    look = _centre;
                    break;
                }
                case Move.Dolly:
                {
                    pos = Vector3.Lerp(_from, _to, e);
                    look = Vector3.Lerp(_lookFrom, _lookTo, e);
                    break;
                }
                case Move.Follow:
                {
                    // If the subject is gone the move simply ends; otherwise Follow ignores the
                    // eased value, and t only decides when it stops.
                    if (_subject == null) { _move = Move.None; return; }
                    Transform followed = _subject.transform;
                    // 3.4 behind, 1.6 to the side scaled by _side, and 1.9 up, looking at a point
                    // 2 ahead and 1.2 up.
                    Vector3 wantPos = followed.position - followed.forward * 3.4f + followed.right * 1.6f * _side + Vector3.up * 1.9f;
                    Vector3 wantLook = followed.position + followed.forward * 2f + Vector3.up * 1.2f;
                    if (_smoothPos == Vector3.zero) { _smoothPos = wantPos; _smoothLook = wantLook; }
                    // Frame rate independent, so a slow computer trails the same distance as a fast one.
                    float k = 1f - Mathf.Exp(-Time.unscaledDeltaTime * 2.5f);
                    _smoothPos = Vector3.Lerp(_smoothPos, wantPos, k);
                    _smoothLook = Vector3.Lerp(_smoothLook, wantLook, k);
                    pos = _smoothPos; look = _smoothLook;
                    break;
                }
                default: return;
            }
            // Keep above the ground, or a dolly taken overhead goes under it.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(pos, out float g))
                pos.y = Mathf.Max(pos.y, g + 1.2f);
            // Step never moves the camera itself; it only sets this target pose.
            Commands.CamPos = pos;
            Commands.CamTarget = look;
        }

        /// <summary>
        /// Uses the ground height where the zone is loaded and the generator's height otherwise,
        /// then lifts the point 2 units so the camera aims just above the ground.
        /// </summary>
        private static Vector3 Heart(Settlement s)
        {
            Vector3 p = new Vector3(s.Pos.X, 0, s.Pos.Z);
            float g;
            if (ZoneSystem.instance.GetGroundHeight(p, out g)) p.y = g; else p.y = WorldGenerator.instance.GetHeight(p.x, p.z);
            return p + Vector3.up * 2f;
        }

        /// <summary>
        /// Any argument past the end of the array falls back to the default.
        /// </summary>
        private static float F(string[] a, int i, float fallback)
        { return a.Length <= i ? fallback : float.Parse(a[i], Inv); }

        /// <summary>
        /// Reads three consecutive arguments as x, y and z.
        /// </summary>
        private static Vector3 V(string[] a, int i)
        { return new Vector3(float.Parse(a[i], Inv), float.Parse(a[i + 1], Inv), float.Parse(a[i + 2], Inv)); }

        // The title card, shown with the day.
        private static string _cardTitle = "";
        /// <summary>
        /// Built once and then only shown or hidden, never destroyed.
        /// </summary>
        private static Text _card;

        private static void MakeCard()
        {
            if (_card == null)
            {
                // If the GUI is not ready no card is made, and a later daycard call tries again.
                if (GUIManager.Instance == null || GUIManager.CustomGUIFront == null) return;
                Vector2 pivot = new Vector2(0f, 0f);
                // Anchor and pivot are both the bottom-left corner, so the 560 by 160 box sits at
                // 330, 110 from it, in gold with a black outline.
                _card = GUIManager.Instance.CreateText("", GUIManager.CustomGUIFront.transform, pivot,
                    pivot, new Vector2(330f, 110f), GUIManager.Instance.AveriaSerifBold, 48,
                    new Color(0.96f, 0.78f, 0.42f), true, Color.black, 560f, 160f, false)
                    .GetComponent<Text>();
                // Clicks pass through the card instead of being caught by it.
                _card.alignment = TextAnchor.LowerLeft; _card.raycastTarget = false;
            }
            _card.gameObject.SetActive(true);
        }
    }
}
