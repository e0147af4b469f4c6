using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using Keystone;
using KSP.UI.Screens.Flight;
using UnityEngine;
using UnityEngine.UI;

namespace SmoothPortraits
{
  /// <summary>
  /// The last moments of a kerbal: the instant a part with crew in it is lost, the picture of their
  /// portrait - taken again at that instant, or held from a second before - stays where it was, and then
  /// comes apart: it flashes or burns, tears open, and static rolls up over it until it is gone.
  ///
  /// Every kerbal in the crew is watched, so the loss of their part is seen whether that part splits
  /// apart, burns, explodes or is cut loose. If a blast is on the way - one queued in the game, still
  /// carrying its place and its power - the kerbal whose part it is burns; otherwise it is only static.
  /// While this is off, the original behaviour stays.
  /// </summary>
  public static class LastMoments
  {
    /// <summary>Set from the settings; left off is the original behaviour.</summary>
    internal static Keystone.Toggle Setting;

    // Found once. Reaching a private thing in the game is never trusted to be there.
    private static bool looked;
    private static bool hooked;
    private static FieldInfo monger;
    private static FieldInfo queue;
    private static FieldInfo queuePlace;
    private static FieldInfo queuePower;

    // What a blast asks of parts is asked once a frame. This holds them back: the same queued blast seen
    // again in the same frame is the same one, not two.
    private static readonly List<Ghost> ghosts = new List<Ghost>();
    private static readonly List<Blast> blasts = new List<Blast>();
    private static readonly HashSet<object> seenThisFrame = new HashSet<object>();
    private static int seenFrame = -1;

    /// <summary>What was done, for the log.</summary>
    internal static string Said = "";
    internal static string Split = "";
    internal static string CopySplit = "";

    private struct Blast { public CelestialBody body; public double lat, lon, alt, power; public float at; }

    private sealed class Hooks
    {
      public void WillDie(Part p) { LastMoments.WillDie(p); }
      public void Killed(EventReport report) { LastMoments.Killed(report); }
    }

    private static readonly Hooks hooks = new Hooks();
    private static Texture2D white;

    internal static Texture2D White
    {
      get
      {
        if (white == null)
        {
          white = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = "SmoothPortraits white" };
          white.SetPixels32(new[]
          {
            new Color32(255, 255, 255, 255), new Color32(255, 255, 255, 255),
            new Color32(255, 255, 255, 255), new Color32(255, 255, 255, 255)
          });
          white.Apply();
        }
        return white;
      }
    }

    /// <summary>
    /// The game's own IVA sun. Looked for again only every few seconds so that a new scene loses the old
    /// light, without doing a search every shot.
    /// </summary>
    private static Light ivaSun; private static float sunLooked = -100f;
    private static Light Sun()
    {
      // While no light is found, the search repeats at most every 5 s. A light that is destroyed
      // compares equal to null, so it is looked for again.
      if (ivaSun != null || Time.unscaledTime - sunLooked < 5f) { return ivaSun; }
      sunLooked = Time.unscaledTime;
      var it = UnityEngine.Object.FindObjectOfType<IVASun>();
      return ivaSun = it != null ? it.GetComponent<Light>() : null;
    }

    /// <summary>To test: soft shadows from the fire light.</summary>
    public static bool TestShadows;
    /// <summary>To test: every moment counts as dangerous.</summary>
    public static bool TestDanger = false;
    /// <summary>And this makes the last pictures hide, as if the portraits were hidden.</summary>
    public static bool TestHidden = false;

    /// <summary>Turns the last moments on: listens for parts dying and crew killed, and finds the game's blast queue.</summary>
    public static void Hook()
    {
      if (hooked) { return; }
      hooked = true;
      // A light cached in an earlier scene is forgotten, and a search is made at once.
      ivaSun = null;
      sunLooked = -100f;
      Sun();
      // Unhook can remove these only because they are built from the same hooks instance and
      // method each time.
      GameEvents.onPartWillDie.Add(new EventData<Part>.OnEvent(hooks.WillDie));
      GameEvents.onCrewKilled.Add(new EventData<EventReport>.OnEvent(hooks.Killed));
      // Reflection lookups happen once, even across later hooks.
      if (!looked)
      {
        looked = true;
        monger = Reach.Field(typeof(FXMonger), "fetch");
        queue = Reach.Field(typeof(FXMonger), "queuedExplosions");
        var proto = typeof(FXMonger).GetNestedType("ProtoExplosion", BindingFlags.Public | BindingFlags.NonPublic);
        if (proto != null)
        {
          queuePlace = proto.GetField("position", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
          queuePower = proto.GetField("power", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        }
      }
    }

    /// <summary>Turns them off again, and puts every portrait back.</summary>
    public static void Unhook()
    {
      if (!hooked) { return; }
      hooked = false;
      GameEvents.onPartWillDie.Remove(new EventData<Part>.OnEvent(hooks.WillDie));
      GameEvents.onCrewKilled.Remove(new EventData<EventReport>.OnEvent(hooks.Killed));
      foreach (var g in ghosts) { g.Gone(); }
      ghosts.Clear();
      blasts.Clear();
      Unready();
    }

    /// <summary>Looks at the blast queue after every physics step.</summary>
    public static IEnumerator Watch()
    {
      var step = new WaitForFixedUpdate();
      while (true)
      {
        yield return step;
        // An uncaught exception would end the coroutine, and with it every later look.
        try { Look(); }
        catch (Exception) { }
      }
    }

    /// <summary>
    /// A white picture down its length - clear at the bottom half, opaque at the top - so the smoke has
    /// a soft end.
    /// </summary>
    private static Texture2D ceiling;
    internal static Texture2D Ceiling
    {
      get
      {
        if (ceiling != null) { return ceiling; }
        const int H = 128;
        ceiling = new Texture2D(4, H, TextureFormat.RGBA32, false) { name = "SmoothPortraits smoke", wrapMode = TextureWrapMode.Clamp };
        var px = new Color32[4 * H];
        for (int y = 0; y < H; y++)
        {
          float a = y / (float)(H - 1);
          // The bottom half is clear and the top opaque. Example: row 96 gives a ≈ 0.756, eased
          // 0.512 → 0.518, alpha ≈ 132.
          float op = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((a - 0.5f) / 0.5f));
          for (int x = 0; x < 4; x++) { px[y * 4 + x] = new Color32(255, 255, 255, (byte)(op * 255f)); }
        }
        ceiling.SetPixels32(px);
        ceiling.Apply();
        return ceiling;
      }
    }

    /// <summary>Who the last moments are going to be taken from, if someone dies soon.</summary>
    private static readonly Dictionary<Kerbal, Shots> ready = new Dictionary<Kerbal, Shots>();
    private static readonly List<Kerbal> readyGone = new List<Kerbal>();

    /// <summary>When danger is next looked for, and until when it holds.</summary>
    private static float dangerLooked = -100f, dangerUntil = -100f;

    /// <summary>Records each blast the game has queued: place, power, and when.</summary>
    private static void Look()
    {
      if (monger == null || queue == null || queuePlace == null || queuePower == null) { return; }
      var mg = monger.GetValue(null);
      if (mg == null) { return; }
      var q = queue.GetValue(mg) as IList;
      if (q == null || q.Count == 0) { return; }
      // Look runs after each physics step and again from WillDieNow. Within one frame, a queued
      // blast object that has already been recorded is skipped.
      if (seenFrame != Time.frameCount) { seenFrame = Time.frameCount; seenThisFrame.Clear(); }
      var body = FlightGlobals.currentMainBody;
      if (body == null) { return; }
      foreach (var pe in q)
      {
        if (pe == null || !seenThisFrame.Add(pe)) { continue; }
        // These unboxing casts need the fields to hold a Vector3d and a double. Anything else
        // throws, and both callers catch that.
        var place = (Vector3d)queuePlace.GetValue(pe);
        // This keeps at most 24 blasts, dropping the oldest first.
        if (blasts.Count >= 24) { blasts.RemoveAt(0); }
        blasts.Add(new Blast
        {
          body = body, lat = body.GetLatitude(place, false), lon = body.GetLongitude(place, false), alt = body.GetAltitude(place),
          power = (double)queuePower.GetValue(pe), at = Time.time
        });
      }
    }

    /// <summary>The strongest blast recently in reach: how hard it was, and where it was.</summary>
    private static double NearestBlast(Vector3 place, float reach, out Vector3 at)
    {
      at = place;
      double best = 0;
      float now = Time.time;
      foreach (var b in blasts)
      {
        // Only blasts from the last 1.5 s, on the current main body, count.
        if (now - b.at > 1.5f || b.body != FlightGlobals.currentMainBody) { continue; }
        var where = (Vector3)b.body.GetWorldSurfacePosition(b.lat, b.lon, b.alt);
        // The strongest blast in reach wins, not the nearest. On equal power, the first one found
        // is kept.
        if ((where - place).sqrMagnitude > reach * reach || b.power <= best) { continue; }
        best = b.power;
        at = where;
      }
      return best;
    }

    /// <summary>
    /// How much can burn in the part: electricity, ablator, intake air, ore, xenon and water do not count.
    /// Mass in kilograms, read as it is now.
    /// </summary>
    private static double Burnable(Part p)
    {
      double kilograms = 0;
      if (p == null || p.Resources == null) { return 0; }
      foreach (PartResource r in p.Resources)
      {
        if (r == null || r.info == null || r.amount <= 0) { continue; }
        var name = r.resourceName;
        // Any resource whose name contains "Water", in any case, is left out.
        if (name == "ElectricCharge" || name == "Ablator" || name == "IntakeAir" || name == "Ore"
          || name == "XenonGas" || name.IndexOf("Water", StringComparison.OrdinalIgnoreCase) >= 0) { continue; }
        // Density is in tonnes per unit. Example: 100 units at 0.005 t each is 500 kg.
        kilograms += r.amount * r.info.density * 1000.0;
      }
      return kilograms;
    }

    /// <summary>
    /// Keeps each kerbal's pictures ready while there is danger: one kerbal per call, the one whose kept
    /// pictures are oldest, and none taken again within a quarter of a second. Without danger for a few
    /// seconds, what is kept is given back. Off, nothing is kept.
    /// </summary>
    public static void Prepare()
    {
      if (Setting == null || !Setting.Value) { Unready(); return; }
      float now = Time.unscaledTime;
      if (now >= dangerLooked)
      {
        // Danger is checked at most every 0.2 s, and once found it holds for 2 s.
        dangerLooked = now + 0.2f;
        if (TestDanger || Danger()) { dangerUntil = now + 2f; }
      }
      // Pictures are kept 3 s past the end of danger, 5 s after it was last seen.
      if (now > dangerUntil) { if (ready.Count > 0 && now > dangerUntil + 3f) { Unready(); } return; }
      var gallery = KerbalPortraitGallery.Instance;
      if (gallery == null || !gallery.isActiveAndEnabled) { return; }
      var list = Portraits.Crew(gallery);
      if (list == null) { return; }
      // The kerbal shown whose kept pictures are oldest goes next.
      Kerbal key = null; float best = float.MaxValue;
      foreach (var p in list)
      {
        var k = p != null ? p.crewMember : null;
        if (k == null || !k.isActiveAndEnabled || k.InPart == null || !Portraits.Showing(p)) { continue; }
        // A kerbal with no pictures yet counts as taken at -100 s, so they go first.
        var had = ready.TryGetValue(k, out var shot) ? shot.at : -100f;
        if (had < best) { best = had; key = k; }
      }
      // A picture less than a quarter of a second old is not taken again.
      if (key == null || now - best < 0.25f) { return; }
      var part = key.InPart;
      // The blast is placed below the part and a little to one side.
      var midship = part.transform.position;
      Vector3 up = (Vector3)FlightGlobals.getUpAxis(midship), aside = Vector3.ProjectOnPlane(UnityEngine.Random.onUnitSphere, up);
      // The source is 0.6 m below and 0.8 m to one side. A random direction almost along up would
      // normalize badly, so it is dropped.
      var from = midship - up * 0.6f + (aside.sqrMagnitude > 0.001f ? aside.normalized : Vector3.zero) * 0.8f;
      if (!ready.TryGetValue(key, out var shots))
      {
        ready[key] = shots = new Shots();
      }
      // Timed, for the log.
      var started = Stopwatch.GetTimestamp();
      // Prepare always shoots with fire, so the set has the four frames that Fresh requires,
      // whether or not the loss later burns.
      shots.Take(key, part, true, from, up);
      PreparedTicks += Stopwatch.GetTimestamp() - started;
      Prepared++;
      // Someone who has gone keeps nothing: their pictures are given back.
      readyGone.Clear();
      // Keys are collected first, since the dictionary cannot change while it is enumerated.
      foreach (var k in ready.Keys)
      {
        if (k == null || !k.isActiveAndEnabled) { readyGone.Add(k); }
      }
      foreach (var k in readyGone)
      {
        ready[k].Free();
        ready.Remove(k);
      }
    }

    /// <summary>The cost of <see cref="Prepare"/> in Stopwatch ticks, and how many shots it took.</summary>
    internal static long PreparedTicks;
    internal static int Prepared;

    /// <summary>
    /// For the first minute, once a kerbal is shown, lays one hidden last picture and takes it down
    /// again, so that the first real loss does not pay for what is loaded the first time.
    /// </summary>
    public static IEnumerator WarmUp()
    {
      float until = Time.unscaledTime + 60f;
      while (Time.unscaledTime < until)
      {
        yield return new WaitForSeconds(1f);
        var gallery = KerbalPortraitGallery.Instance;
        if (Setting == null || !Setting.Value || gallery == null || !gallery.isActiveAndEnabled) { continue; }
        var list = Portraits.Crew(gallery);
        if (list == null) { continue; }
        // First is a Unity object, so after the wait it is checked again: a destroyed portrait
        // compares equal to null.
        var first = list.Find(k => k != null && k.crewMember != null && Portraits.Showing(k));
        if (first == null || first.crewMember.InPart == null) { continue; }
        yield return new WaitForSeconds(2f);
        if (first == null || first.crewMember == null || first.crewMember.InPart == null) { continue; }
        Ghost ghost = null;
        try
        {
          var part = first.crewMember.InPart;
          Vector3 up = (Vector3)FlightGlobals.getUpAxis(part.transform.position);
          var shots = new Shots();
          shots.Copy(first.crewMember.avatarTexture, 0);
          shots.Copy(first.crewMember.avatarTexture, 1);
          shots.Copy(first.crewMember.avatarTexture, 2);
          shots.Copy(first.crewMember.avatarTexture, 3);
          // Not for real: the original stays shown and the copy is invisible. Hide then marks it
          // dead, so the 0.3 s rule does not end it.
          ghost = Ghost.Make(first, "", part, true, part.transform.position - up, up, shots, false);
          if (ghost != null) { ghost.Hide(); }
        }
        catch (Exception) { }
        yield return null;
        if (ghost != null)
        {
          // One half-second step runs the per-frame path once before the copy is removed.
          try { ghost.Step(0.5f); }
          catch (Exception) { }
          ghost.Gone();
        }
        // Only one warm-up is done.
        yield break;
      }
    }

    /// <summary>
    /// The copy taken a fraction of a second before, while the kerbal was still being pictured. Never if
    /// it is not whole and current.
    /// </summary>
    private static Shots Fresh(Kerbal k)
    {
      if (k == null || !ready.TryGetValue(k, out var shots)) { return null; }
      ready.Remove(k);
      // The entry is removed from ready either way, so the set now belongs to the caller or is
      // freed here. It needs all four frames and must be less than 0.8 s old.
      if (shots.count >= 4 && Time.unscaledTime - shots.at < 0.8f) { return shots; }
      shots.Free();
      return null;
    }

    /// <summary>Gives back what is kept.</summary>
    private static void Unready()
    {
      foreach (var s in ready.Values) { s.Free(); }
      ready.Clear();
    }

    /// <summary>Something about to come upon the active vessel: fast near the ground, another vessel closing in, or a part near its heat limit.</summary>
    private static bool Danger()
    {
      var v = FlightGlobals.ActiveVessel;
      if (v == null || v.packed || v.GetCrewCount() == 0) { return false; }
      float speed = (float)v.srfSpeed;
      // Example: at 20 m/s, danger is a radar altitude under 90 m (20 × 2.5 + 40).
      if (speed > 12f && v.radarAltitude < speed * 2.5f + 40f) { return true; }
      foreach (var other in FlightGlobals.VesselsLoaded)
      {
        if (other == null || other == v || other.packed) { continue; }
        float rel = (float)(v.obt_velocity - other.obt_velocity).magnitude;
        // Vessels closing at 8 m/s or less are ignored. At 20 m/s they count within 90 m.
        if (rel <= 8) { continue; }
        if ((other.CoMD - v.CoMD).magnitude < rel * 2.5f + 40f) { return true; }
      }
      foreach (Part p in v.parts)
      {
        if (p == null) { continue; }
        // Skin temperature counts only when the part has a positive skin limit.
        if (p.temperature > 0.85 * p.maxTemp || (p.skinMaxTemp > 0 && p.skinTemperature > 0.85 * p.skinMaxTemp)) { return true; }
      }
      return false;
    }

    /// <summary>A part is about to be lost: the last pictures of the kerbals in it who are shown.</summary>
    private static void WillDie(Part p)
    {
      try { WillDieNow(p); }
      catch (Exception x)
      {
        // WillDie runs inside the game's own losing of a part: a failure here must never break that.
        Kit.Log("Smooth Portraits", "a last picture could not be taken: " + x.Message);
      }
    }

    private static void WillDieNow(Part p)
    {
      if (p == null || Setting == null || !Setting.Value || p.protoModuleCrew == null || p.protoModuleCrew.Count == 0) { return; }
      var started = Stopwatch.GetTimestamp();
      var gallery = KerbalPortraitGallery.Instance;
      if (gallery == null || !gallery.isActiveAndEnabled) { return; }
      var list = Portraits.Crew(gallery);
      if (list == null) { return; }
      // Look is called again here because the queue may hold a blast added since the last
      // physics-step look.
      Look();

      var place = p.transform.position;
      // How hard a blast comes to this part, and where it is.
      double power = NearestBlast(place, 30f, out var blastAt);
      // Example: a part with no blast nearby but 5 kg or more of burnable resource still burns.
      bool afire = power >= 0.2 || Burnable(p) >= 5;
      Vector3 up = (Vector3)FlightGlobals.getUpAxis(place);
      // No blast of its own: one is placed below the part.
      if ((blastAt - place).sqrMagnitude < 0.25f) { blastAt = place - up * 0.6f + UnityEngine.Random.onUnitSphere * 0.4f; }
      int n = 0;
      foreach (var member in p.protoModuleCrew)
      {
        if (member == null) { continue; }
        foreach (var portrait in list)
        {
          if (portrait == null || portrait.portrait == null || !portrait.gameObject.activeInHierarchy) { continue; }
          // A kerbal inside a part is matched by crew record. An EVA portrait has no crewMember
          // and is matched when its EVA part is the one lost.
          bool same = portrait.crewMember != null ? portrait.crewMember.protoCrewMember == member : portrait.crewEVAMember != null && portrait.crewEVAMember.part == p;
          if (!same || !Portraits.Showing(portrait)) { continue; }
          var ghost = Ghost.Make(portrait, member.name, p, afire, blastAt, up, Fresh(portrait.crewMember));
          if (ghost == null) { break; }
          ghosts.Add(ghost);
          n++;
          // One copy per crew member at most. If Make fails, no other portrait is tried for that
          // kerbal.
          break;
        }
      }
      if (n == 0) { return; }
      // Timed, for the log.
      var ms = (Stopwatch.GetTimestamp() - started) * 1000.0 / Stopwatch.Frequency;
      Said = Time.time.ToString("F2") + ": " + n + " last picture" + (n == 1 ? "" : "s") + " for "
        + (p.partInfo != null ? p.partInfo.title : p.name)
        + (afire ? ", fire (blast " + power.ToString("F2") + ", " + Burnable(p).ToString("F0") + " kg in it)" : ", no fire")
        + ", taken in " + ms.ToString("F1") + " ms";
      Kit.Log("Smooth Portraits", Said);
    }

    /// <summary>A kerbal who is really killed lets their last picture run to its end.</summary>
    private static void Killed(EventReport report)
    {
      if (report == null) { return; }
      // Warm-up copies have an empty name and are already marked dead.
      foreach (var g in ghosts) { if (g.name == report.sender) { g.dead = true; } }
    }

    /// <summary>Each lost kerbal's own last pictures, each to its own speed.</summary>
    public static void Step()
    {
      // Going backwards lets RemoveAt run without skipping the next ghost.
      for (int i = ghosts.Count - 1; i >= 0; i--)
      {
        var g = ghosts[i];
        bool alive;
        try { alive = g.Step(Time.deltaTime); }
        catch (Exception x) { Kit.Log("Smooth Portraits", "a last picture stopped: " + x.Message); alive = false; }
        if (!alive) { g.Gone(); ghosts.RemoveAt(i); }
      }
    }

    /// <summary>Kerbals whose last picture is being shown at the moment, for the display to say.</summary>
    public static int Showing { get { return ghosts.Count; } }

    /// <summary>
    /// Up to four pictures of one kerbal's face, for one loss: as they are, in the flash, and twice in the
    /// fire - or, without fire, as they are and turned away.
    /// </summary>
    private sealed class Shots
    {
      internal readonly RenderTexture[] frames = new RenderTexture[4];
      internal int count;
      internal float at;
      private RenderTexture Frame(int i, Texture like)
      {
        if (frames[i] != null) { return frames[i]; }
        int w = like != null ? like.width : 256, h = like != null ? like.height : 256;
        // Frames are at least 64 px on a side, and 256 when there is no picture to match.
        var t = new RenderTexture(Mathf.Max(64, w), Mathf.Max(64, h), 0, RenderTextureFormat.ARGB32)
        { name = "SmoothPortraits last picture " + i, wrapMode = TextureWrapMode.Repeat, filterMode = FilterMode.Bilinear };
        t.Create();
        return frames[i] = t;
      }
      public void Copy(Texture picture, int i)
      {
        // Blit changes the active render texture, so it is put back afterwards.
        var was = RenderTexture.active;
        Graphics.Blit(picture, Frame(i, picture));
        RenderTexture.active = was;
        // Count is the highest slot filled plus one, not the number of slots filled.
        count = Mathf.Max(count, i + 1);
      }
      public void Take(Kerbal k, Part part, bool fire, Vector3 from, Vector3 up)
      {
        var picture = k.avatarTexture;
        if (picture == null || !k.isActiveAndEnabled || part == null) { return; }
        // The game's own portrait is kept, and put back afterwards.
        var was = RenderTexture.active;
        // The avatar texture is copied aside and blitted back in finally, so the live portrait
        // shows what it showed before the shots.
        var saved = RenderTexture.GetTemporary(picture.width, picture.height, 0, RenderTextureFormat.ARGB32);
        Graphics.Blit(picture, saved);

        // Which way the lost part is and which way is down, in IVA space; and which way the head is thrown.
        var ivaWas = InternalSpace.Instance != null ? InternalSpace.WorldToInternal(Quaternion.identity) : Quaternion.identity;
        var toLost = ivaWas * (from - part.transform.position).normalized;
        var under = ivaWas * -up;
        var neck = Ride.NeckOf(k);
        var neckWas = neck != null ? neck.rotation : Quaternion.identity;
        var head = k.headTransform != null ? k.headTransform.position : (neck != null ? neck.position : k.transform.position);
        // The head is thrown away from the side the lost part is on.
        float turn = Vector3.Dot(Vector3.ProjectOnPlane(toLost, k.transform.up), k.transform.right) >= 0 ? -1f : 1f;
        var throwAxis = (0.8f * turn * k.transform.forward + 0.35f * k.transform.right).normalized;

        // Skins are recalculated for each render, so each picture shows the neck as it is turned then.
        foreach (var r in k.GetComponentsInChildren<SkinnedMeshRenderer>(true)) { r.forceMatrixRecalculationPerRender = true; }
        var sun = Sun(); float sunWas = sun != null ? sun.intensity : 0f;
        var lightWas = RenderSettings.ambientLight;
        var portraitCam = Portraits.CameraOf(k);
        var glow = new GameObject("SmoothPortraits fire light").AddComponent<Light>();
        glow.type = LightType.Point; glow.renderMode = LightRenderMode.ForcePixel;
        glow.shadows = TestShadows ? LightShadows.Soft : LightShadows.None;
        glow.shadowStrength = 0.85f;
        // Lights everything the seat's camera and the kerbal's own camera draw.
        glow.cullingMask = portraitCam != null ? (portraitCam.cullingMask | k.kerbalCam.cullingMask) : k.kerbalCam.cullingMask;
        // The light stays off for the first picture, so frame 0 is lit as the portrait normally
        // is.
        glow.enabled = false;
        try
        {
          Shoot(k, neck, neckWas, throwAxis, 7f, picture, 0);

          if (fire)
          {
            // The way from the head to the camera, and the ways across it towards the blast and down.
            var toCamera = (portraitCam != null ? portraitCam.transform.position : head + k.transform.forward * 0.6f) - head;
            // Example: a camera 0.6 m away puts the flash 0.33 m in front of the face (0.55 ×
            // 0.6). The 0.2 m floor keeps the division below from blowing up.
            float range = Mathf.Max(0.2f, toCamera.magnitude);
            toCamera /= range;
            var towardBlast = Vector3.ProjectOnPlane(toLost, toCamera);
            // When the blast lies along the camera axis, downward is used instead.
            if (towardBlast.sqrMagnitude < 0.001f) { towardBlast = Vector3.ProjectOnPlane(under, toCamera); }
            towardBlast.Normalize();
            var downward = Vector3.ProjectOnPlane(under, toCamera).normalized;

            // The flash: just in front of the face, from the side of the blast.
            var at = head + toCamera * Mathf.Min(0.4f, 0.55f * range);
            glow.enabled = true;
            glow.transform.position = at + towardBlast * 0.35f;
            glow.color = new Color(1f, 0.93f, 0.8f); glow.intensity = 7.5f; glow.range = 3f;
            Shoot(k, neck, neckWas, throwAxis, 10f, picture, 1);

            // In the orange fire, with the sun and the ambient light dimmed.
            if (sun != null) { sun.intensity = sunWas * 0.35f; }
            RenderSettings.ambientLight = lightWas * 0.45f;
            glow.transform.position = head + towardBlast * 0.34f + toCamera * 0.26f + downward * 0.3f;
            glow.color = new Color(1f, 0.5f, 0.18f); glow.intensity = 3.3f; glow.range = 2.2f;
            Shoot(k, neck, neckWas, throwAxis, 12f, picture, 2);

            // Darker still, the fire moved a little to one side.
            if (sun != null) { sun.intensity = sunWas * 0.18f; }
            RenderSettings.ambientLight = lightWas * 0.3f;
            // The light is swung 25 to 40 degrees around the camera axis, to a random side.
            glow.transform.position = head + Quaternion.AngleAxis(UnityEngine.Random.Range(25f, 40f) * (UnityEngine.Random.value < 0.5f ? -1f : 1f), toCamera) * towardBlast * 0.36f + toCamera * 0.2f + downward * 0.4f;
            glow.color = new Color(1f, 0.4f, 0.12f); glow.intensity = 2.3f; glow.range = 2.2f;
            Shoot(k, neck, neckWas, throwAxis, 12f, picture, 3);
          }
          else
          {
            // No fire: the head turned further, as the second picture.
            Shoot(k, neck, neckWas, throwAxis, 12f, picture, 1);
          }
        }
        finally
        {
          if (neck != null) { neck.rotation = neckWas; }
          if (sun != null) { sun.intensity = sunWas; }
          RenderSettings.ambientLight = lightWas;
          UnityEngine.Object.Destroy(glow.gameObject);
          Graphics.Blit(saved, picture);
          RenderTexture.ReleaseTemporary(saved);
          RenderTexture.active = was;
        }
        // Reached only after a full set of shots; an early return leaves the time unchanged.
        at = Time.unscaledTime;
      }
      private void Shoot(Kerbal k, Transform neck, Quaternion neckWas, Vector3 axis, float thrown, RenderTexture picture, int i)
      {
        if (neck != null) { neck.rotation = Quaternion.AngleAxis(thrown, axis) * neckWas; }
        Portraits.Picture(k);
        Graphics.Blit(picture, Frame(i, picture));
        count = Mathf.Max(count, i + 1);
      }
      public void Free()
      {
        for (int i = 0; i < frames.Length; i++)
        {
          if (frames[i] == null) { continue; }
          frames[i].Release(); UnityEngine.Object.Destroy(frames[i]); frames[i] = null;
        }
        count = 0;
      }
    }

    /// <summary>
    /// One kerbal's last moments: a copy of their portrait showing their pictures, flashing or burning,
    /// torn along bands, and then as static, until it fades.
    /// </summary>
    private sealed class Ghost
    {
      public string name;
      public bool dead;
      GameObject original;
      ProtoCrewMember member;
      bool fire;
      float age, length;
      Shots shots;
      GameObject copy;
      CanvasGroup fade;
      RawImage wholeA, wholeB;
      RawImage[] lower, upper;                     // Each of sixteen bands, twice: the picture and the one over it.
      RectTransform area;
      int bands;                                   // How many of sixteen bands are laid down so far.
      RawImage veil;                               // The flash over it.
      RawImage snow, smoke;
      RenderTexture[] frames { get { return shots.frames; } }
      int count { get { return shots.count; } }
      Texture staticImage;
      float seed, rollFrom;                        // The roll rolls up from its own start, not from the start of the picture.
      const int Bands = 16;                        // More of them is a smoother tear.
      Vector2 snowAt;                              // Where in the static picture the snow is taken from, this frame.
      int snowFrame = -1;
      const float FlashFor = 0.07f, FireFor = 1.25f;
      const float TearFrom = 0.55f, SnowFrom = 1.15f, FadeFrom = 1.75f, End = 2.2f;
      const float TearFromCold = 0.06f, SnowFromCold = 0.35f, FadeFromCold = 0.85f, EndCold = 1.25f;
      Vector2 size;
      bool hidden;

      public static Ghost Make(KerbalPortrait portrait, string name, Part part, bool fire, Vector3 from, Vector3 up, Shots prepared, bool forReal = true)
      {
        var g = new Ghost { name = name, seed = UnityEngine.Random.value * 100f, staticImage = portrait.overlayImg };
        var k = portrait.crewMember;
        g.fire = fire;
        g.length = fire ? End : EndCold;
        // A prepared set always has four frames. Without fire only two are kept: the prepared
        // frame 0 is copied over slot 1, the live avatar goes into slot 0, and count is set back
        // to 2.
        if (k != null && prepared != null && prepared.count >= 4) { g.shots = prepared; if (!fire) { prepared.Copy(prepared.frames[0], 1); prepared.Copy(k.avatarTexture, 0); prepared.count = 2; } }
        else if (k != null) { g.shots = new Shots(); g.shots.Take(k, part, fire, from, up); }
        else
        {
          // Without a kerbal only the present picture is kept, so there is never fire.
          var picture = portrait.portrait.texture as RenderTexture;
          if (picture != null) { g.fire = false; g.length = EndCold; g.shots = new Shots(); g.shots.Copy(picture, 0); }
        }
        // A ghost with no frames is dropped, freeing its set. From here on the ghost owns the
        // shots, and Gone frees them.
        if (g.shots == null || g.count == 0) { if (g.shots != null) { g.shots.Free(); } return null; }
        if (!g.Lay(portrait, forReal)) { g.Gone(); return null; }
        return g;
      }

      /// <summary>Copies the visible picture and what is drawn with it, and hides the original.</summary>
      bool Lay(KerbalPortrait portrait, bool forReal)
      {
        var image = portrait.portrait;
        var rootCanvas = image.canvas != null ? image.canvas.rootCanvas : null;
        if (rootCanvas == null) { return false; }

        // The copy is built under an inactive holder first, and only then put in the portrait's place on
        // the root canvas, with its world place and scale.
        var scratch = new GameObject("SmoothPortraits last picture holder");
        // Copies made under an inactive parent are inactive in the hierarchy, so their behaviours
        // do not wake or enable before Strip removes them.
        scratch.SetActive(false);
        try
        {
          var guide = (RectTransform)portrait.transform;
          var made = new GameObject("SmoothPortraits last picture", typeof(RectTransform)) { layer = portrait.gameObject.layer };
          var root = (RectTransform)made.transform;
          root.SetParent(scratch.transform, false);
          root.pivot = guide.pivot;
          root.anchorMin = root.anchorMax = new Vector2(0.5f, 0.5f);
          root.sizeDelta = guide.rect.size;

          // The face - with its masking parent, if it has one - and the name are copied, each placed where
          // it is in the portrait.
          var face = portrait.portrait.transform.parent != null && portrait.portrait.transform.parent != guide
            && portrait.portrait.transform.parent.GetComponent<Mask>() != null
            ? portrait.portrait.transform.parent : portrait.portrait.transform;
          var label = portrait.nameField != null ? portrait.nameField.transform.parent : null;
          if (label == guide || label == null) { label = portrait.nameField != null ? portrait.nameField.transform : null; }
          RawImage copiedImage = null;
          foreach (var source in new[] { face, label })
          {
            if (source == null) { continue; }
            var clone = UnityEngine.Object.Instantiate(source.gameObject, root, false);
            clone.name = source.name;
            var cloneRect = (RectTransform)clone.transform;
            if (source.parent != guide)
            {
              var sourceRect = (RectTransform)source;
              cloneRect.anchorMin = cloneRect.anchorMax = new Vector2(0.5f, 0.5f);
              cloneRect.sizeDelta = sourceRect.rect.size; cloneRect.pivot = sourceRect.pivot;
              // The anchors sit at the portrait's centre, so the local point is moved from the
              // portrait's pivot to its centre. Example: pivot (0,0) on a 100×120 portrait gives
              // an offset of (-50,-60).
              cloneRect.anchoredPosition = (Vector2)guide.InverseTransformPoint(sourceRect.position) + Vector2.Scale(guide.pivot - new Vector2(0.5f, 0.5f), guide.rect.size);
            }
            Strip(clone);
            if (source == face) { copiedImage = face == portrait.portrait.transform ? clone.GetComponent<RawImage>() : clone.transform.Find(portrait.portrait.name) != null ? clone.transform.Find(portrait.portrait.name).GetComponent<RawImage>() : clone.GetComponentInChildren<RawImage>(true); }
            // The masking parent keeps its clip, but its own graphic is not shown; what is left of it is black.
            if (source == face && face != portrait.portrait.transform)
            {
              var mask = clone.GetComponent<Mask>();
              if (mask != null && mask.enabled) { mask.showMaskGraphic = false; }
              else { var g = clone.GetComponent<Graphic>(); if (g != null) { g.enabled = false; } }
              var back = clone.GetComponent<Graphic>(); if (back != null) { back.color = Color.black; }
            }
          }
          if (copiedImage == null) { UnityEngine.Object.Destroy(made); return false; }

          // Placed where the portrait is on the screen, with the size it has there.
          var pos = guide.position; var scale = guide.lossyScale; var rot = guide.rotation;
          root.SetParent(rootCanvas.transform, false);
          var canvasScale = rootCanvas.transform.lossyScale;
          // Dividing by the root canvas's own scale gives the copy the same world scale as the
          // portrait. Max keeps a zero scale from dividing by zero.
          root.localScale = new Vector3(scale.x / Mathf.Max(1e-6f, canvasScale.x), scale.y / Mathf.Max(1e-6f, canvasScale.y), 1f);
          root.position = pos; root.rotation = rot;
          root.SetAsLastSibling();          // Over anything that is drawn before it.
          // This keeps a layout group on the root canvas from moving the copy.
          made.AddComponent<LayoutElement>().ignoreLayout = true;

          made.AddComponent<Canvas>();

          fade = made.AddComponent<CanvasGroup>();
          fade.blocksRaycasts = false; fade.interactable = false; fade.alpha = 1f;

          copy = made;
          if (forReal)
          {
          // The original is hidden while the copy is shown; a copy not for real is never seen.
          original = portrait.gameObject; member = portrait.crewPcm;
          // The member is kept so that Gone can decide whether the portrait comes back.
          original.SetActive(false);
          }
          else {fade.alpha = 0f;}
          Feed(copiedImage);
          return true;
        }
        catch (Exception x) { Kit.Log("Smooth Portraits", "the portrait could not be copied: " + x.Message); return false; }
        finally { UnityEngine.Object.Destroy(scratch); }
      }

      private static string PathTo(Transform root, Transform t)
      {
        if (t == root) { return ""; }
        var parts = new List<string>();
        for (var at = t; at != null; at = at.parent)
        {
          if (at == root) { parts.Reverse(); return string.Join("/", parts.ToArray()); }
          parts.Add(at.name);
        }
        return null;
      }
      /// <summary>
      /// Keeps a copied portrait's graphics, sizes and clips, and takes everything else off it (three passes,
      /// since a component can depend on another being gone first); nothing in it reacts to the mouse.
      /// </summary>
      private static void Strip(GameObject made)
      {
        // A component another one depends on cannot be destroyed first, so later passes retry it.
        // One that still refuses is disabled instead.
        for (int pass = 0; pass < 3; pass++)
        {
          foreach (var c in made.GetComponentsInChildren<MonoBehaviour>(true))
          {
            if (c == null) { continue; }
            if (c is Graphic || c is Mask || c is RectMask2D || c is LayoutElement || c is LayoutGroup
              || c is ContentSizeFitter || c is AspectRatioFitter || c is CanvasScaler || c is BaseMeshEffect) { continue; }
            try { UnityEngine.Object.DestroyImmediate(c); }
            catch (Exception) { c.enabled = false; }
          }
        }
        foreach (var g in made.GetComponentsInChildren<Graphic>(true)) { g.raycastTarget = false; }
      }

      /// <summary>
      /// The copied picture is switched off, and layers are laid over its place: black, the picture twice,
      /// smoke, flash and static.
      /// </summary>
      void Feed(RawImage image)
      {
        image.enabled = false;
        var clip = new GameObject("feed", typeof(RectTransform)) { layer = image.gameObject.layer };
        area = (RectTransform)clip.transform;
        area.SetParent(image.transform, false);
        area.anchorMin = Vector2.zero; area.anchorMax = Vector2.one;
        area.offsetMin = area.offsetMax = Vector2.zero;
        // A rectangular clip keeps every layer inside the picture.
        clip.AddComponent<RectMask2D>();
        size = ((RectTransform)image.transform).rect.size;
        lower = new RawImage[Bands]; upper = new RawImage[Bands];
        Layer(area, "black", LastMoments.White).color = Color.black;
        wholeA = Layer(area, "picture", LastMoments.White);
        wholeB = Layer(area, "picture over", LastMoments.White);
        smoke = Layer(area, "smoke", LastMoments.Ceiling);
        smoke.color = new Color(0.11f, 0.095f, 0.085f, 0f);
        veil = Layer(area, "flash", LastMoments.White);
        veil.color = new Color(1f, 0.95f, 0.86f, 0f);
        // The static the portraits already have when a kerbal cannot be seen - the game's own picture.
        snow = Layer(area, "static", staticImage != null ? staticImage : LastMoments.White);
        snow.color = new Color(1f, 1f, 1f, 0f);
        Show(0f);
      }
      /// <summary>One band over the clip area, a sixteenth of its height, counted from the bottom.</summary>
      static RawImage Band(RectTransform area, int b, string what)
      {
        var made = new GameObject(what + " " + b, typeof(RectTransform)) { layer = area.gameObject.layer };
        var r = (RectTransform)made.transform;
        r.SetParent(area, false);
        r.anchorMin = new Vector2(0, (float)b / Bands);
        r.anchorMax = new Vector2(1, (float)(b + 1) / Bands);
        r.offsetMin = r.offsetMax = Vector2.zero;
        var image = made.AddComponent<RawImage>(); image.raycastTarget = false;

        return image;
      }
      static RawImage Layer(RectTransform area, string what, Texture texture)
      {
        var made = new GameObject(what, typeof(RectTransform)) { layer = area.gameObject.layer };
        var r = (RectTransform)made.transform;
        r.SetParent(area, false);
        r.anchorMin = Vector2.zero; r.anchorMax = Vector2.one;
        r.offsetMin = r.offsetMax = Vector2.zero;
        var image = made.AddComponent<RawImage>(); image.texture = texture; image.raycastTarget = false;

        return image;
      }

      /// <summary>
      /// Advances the last picture; the bands are laid a few per frame. False once it is over, or when the
      /// kerbal was not killed soon after the loss.
      /// </summary>
      public bool Step(float dt)
      {
        if (copy == null) { return false; }
        age += Mathf.Max(0f, dt);
        // Every real loss must be confirmed by onCrewKilled within 0.3 s, or the copy ends and the
        // portrait comes back; Hide sets dead so a warm-up copy is not cut short here.
        if (!dead && age > 0.3f) { return false; }           // Not killed within 0.3 s: the portrait goes back.
        int laid = 0;
        // At six bands per frame, all sixteen are laid after three frames (6, 6, 4).
        while (laid < 6 && bands < Bands)
        {
          lower[bands] = Band(area, bands, "band");
          upper[bands] = Band(area, bands, "band over");
          // Laid just under the picture over it.
          lower[bands].transform.SetSiblingIndex(wholeB.transform.GetSiblingIndex());
          upper[bands].transform.SetSiblingIndex(wholeB.transform.GetSiblingIndex());
          lower[bands].enabled = upper[bands].enabled = false;
          laid++;
          bands++;
        }
        bool seen = !hidden && !LastMoments.TestHidden && (KerbalPortraitGallery.Instance == null || KerbalPortraitGallery.Instance.gameObject.activeInHierarchy);
        fade.alpha = seen ? Fade() : 0;
        Show(age);
        return age < length;
      }
      /// <summary>Whole until the fade begins, then down to nothing at the end.</summary>
      float Fade()
      {
        float from = fire ? FadeFrom : FadeFromCold;
        // Example with fire: the fade runs from 1.75 s to 2.2 s, so at 2.0 s the alpha is 1 −
        // 0.25/0.45 ≈ 0.44.
        return age < from ? 1f : Mathf.Clamp01(1f - (age - from) / Mathf.Max(0.05f, length - from));
      }
      void Show(float t)
      {
        if (wholeA == null) { return; }
        float w = size.x, h = size.y;
        // One jolt per loss, with a slower rumble when there is fire.
        float energy = 0.075f * Mathf.Exp(-t / 0.12f) + (fire ? 0.012f * Mathf.Exp(-t / 0.9f) : 0f);
        float dx = energy * w * Wobble(t * 31f, 1), dy = energy * h * Wobble(t * 27f, 2);
        Texture img;
        Texture other = null;                          // Shown over it: the flash fading, or the second fire picture.
        float amount = 0f;                             // How much of the other is let through.
        float brightness = 1f;                         // How bright the pictures are.
        float flash = 0f;                              // How much of the flash veil is shown.
        if (!fire || count < 4)
        {
          img = frames[t < 0.05f || count < 2 ? 0 : 1];   // The game's own one first.
        }
        else if (t < 0.035f) { img = frames[0]; }
        else if (t < FlashFor) { img = frames[1]; flash = 0.55f; }
        else
        {
          float since = t - FlashFor;
          float flicker = 0.55f * Mathf.PerlinNoise(t * 9f, seed) + 0.45f * Mathf.PerlinNoise(t * 23f, seed + 3f);
          img = frames[2];
          other = frames[3];
          // The flicker's 0.3 to 0.7 is mapped to 0 to 1 of the second fire picture.
          amount = Mathf.Clamp01((flicker - 0.3f) / 0.4f);
          flash = 0.55f * Mathf.Exp(-since / 0.09f);
          // For the first 0.12 s after the flash, the flash picture fades out over the fire
          // picture.
          if (since < 0.12f)
          {
            other = frames[1];
            amount = 1f - since / 0.12f;
          }
          // Brightness falls from 1 to 0.55 over 1.25 s, scaled by a noise factor between 0.75 and
          // 1.25.
          brightness = Mathf.Lerp(1f, 0.55f, Mathf.Clamp01(since / 1.25f)) * (0.75f + 0.5f * Mathf.PerlinNoise(t * 13f, seed + 7f));
        }
        float tearFrom = fire ? TearFrom : TearFromCold;
        float snowFrom = fire ? SnowFrom : SnowFromCold;
        // With fire, the tear grows from 0.55 s to 1.6 s and is squared. At t = 1.075 s it is 0.5,
        // squared to 0.25.
        float grow = Mathf.Clamp01((t - tearFrom) / (snowFrom + 0.45f - tearFrom)); grow *= grow;
        float rolled = 0f;                                  // How far the picture has rolled.
        if (t > snowFrom - 0.2f)
        {
          // Zero means not yet started. The roll always starts after t has passed snowFrom - 0.2,
          // which is at least 0.15 s.
          if (rollFrom <= 0f) { rollFrom = t; }
          // The roll speeds up as it goes: 0.5 s after it starts it has moved 0.9 × 0.25 = 0.225
          // of the picture's height.
          rolled = 0.9f * (t - rollFrom) * (t - rollFrom);
        }
        float snowAlpha = Mathf.Clamp01((t - snowFrom) / 0.3f);
        // Bands are used only once all sixteen exist; until then the whole pictures are shown.
        if ((grow > 0f || rolled > 0f) && bands == Bands)
        {
          // A null texture disables the image, so the whole pictures are switched off while the
          // bands show the frames.
          Place(wholeA, null, 0, 0, 0, 1, 1, 1);
          Place(wholeB, null, 0, 0, 0, 1, 1, 0);
          for (int i = 0; i < Bands; i++)
          {
            // Each band is pushed sideways on its own, some of them jolted harder, and all of them rolled.
            float shift = grow * (0.35f * Wobble(t * 18f + i * 0.35f, 5) + (Mathf.PerlinNoise(i * 0.9f + seed, t * 6f) > 0.72f ? 0.5f * Wobble(t * 40f, i) : 0f));
            // The frames wrap with Repeat, so a row pushed past the top by the roll comes back in
            // from the bottom.
            float row = i / (float)Bands + rolled;         // Which row of the picture it shows.
            Place(lower[i], img, dx + shift * w, dy, row, 1f / Bands, brightness, 1f);
            Place(upper[i], other, dx + shift * w, dy, row, 1f / Bands, brightness, other != null ? amount : 0f);
          }
        }
        else
        {
          Place(wholeA, img, dx, dy, 0f, 1f, brightness, 1f);
          Place(wholeB, other, dx, dy, 0f, 1f, brightness, other != null ? amount : 0f);
        }
        veil.color = new Color(1f, 0.95f, 0.86f, Mathf.Clamp01(flash));
        if (fire && count >= 4 && t > FlashFor)
        {
          // The smoke rises up the picture, thickening as it goes.
          float f = Mathf.Clamp01((t - 0.2f) / 1.3f);
          // The smoke's bottom edge slides from 0.55 below the picture up to 0.15, and the texture
          // is clamped outside that range.
          smoke.uvRect = new Rect(0, Mathf.Lerp(-0.55f, 0.15f, f) + 0.03f * Wobble(t * 2f, 9), 1f, 1f);
          smoke.color = new Color(0.11f, 0.095f, 0.085f, FadeFromCold * Mathf.Sqrt(f));
        }
        else {smoke.color = new Color(0.11f, 0.095f, 0.085f, 0f); }
        if (snow.texture != null && snowAlpha > 0)
        {
          // One random spot per frame: with 0.66 plus a 0.3334 window, the window stays inside the
          // texture.
          if (Time.frameCount != snowFrame) { snowFrame = Time.frameCount; snowAt = new Vector2(UnityEngine.Random.value * 0.66f, UnityEngine.Random.value * 0.66f); }
          snow.uvRect = staticImage != null ? new Rect(snowAt.x, snowAt.y, 0.3334f, 0.3334f) : new Rect(0, 0, 1, 1);
          snow.color = new Color(1f, 1f, 1f, snowAlpha);
        }
        else {snow.color = new Color(1f, 1f, 1f, 0f); }
      }
      /// <summary>Where one picture of it is, which part of the texture it shows, and how bright.</summary>
      static void Place(RawImage band, Texture tex, float x, float y, float v, float tall, float bright, float alpha)
      {
        if (band == null) { return; }
        // A nearly transparent image is switched off rather than drawn.
        if (tex == null || alpha <= 0.002f)
        {
          if (band.enabled) { band.enabled = false; }
          return;
        }
        if (!band.enabled) { band.enabled = true; }
        if (band.texture != tex) { band.texture = tex; }
        band.uvRect = new Rect(0, v, 1, tall);
        band.color = new Color(bright, bright, bright, alpha);
        band.rectTransform.anchoredPosition = new Vector2(x, y);
      }

      /// <summary>A pseudo-random value in [-1, 1], without the Random class's shared state.</summary>
      float Wobble(float x, float which) { return Mathf.PerlinNoise(x, seed + which * 13.7f) * 2f - 1f; }

      /// <summary>Never shown, and runs as if the kerbal were killed.</summary>
      public void Hide() { if (fade != null) { fade.alpha = 0f; } dead = true; hidden = true; }

      /// <summary>The copy is destroyed and the original put back.</summary>
      public void Gone()
      {
        if (copy != null) { UnityEngine.Object.Destroy(copy); }
        copy = null;
        if (original != null)
        {
          // A kerbal who is dead or missing gets no portrait back.
          if (member == null || (member.rosterStatus != ProtoCrewMember.RosterStatus.Dead && member.rosterStatus != ProtoCrewMember.RosterStatus.Missing))
          {
            original.SetActive(true);
          }
        }
        original = null;
        if (shots != null) { shots.Free(); }
      }
    }
  }
}
