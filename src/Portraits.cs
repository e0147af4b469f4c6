using System.Collections.Generic;
using Keystone;
using KSP.UI.Screens.Flight;
using UnityEngine;

namespace SmoothPortraits
{
  /// <summary>
  /// What the game loads in flight: the settings, made once; Ride and LastMoments hooked in for the flight; and each
  /// frame, the heads of the kerbals shown leaned while their portraits are drawn.
  /// </summary>
  [KSPAddon(KSPAddon.Startup.Flight, false)]
  public class Portraits : MonoBehaviour
  {
    internal static Slider leanBy, buzzBy, shakeBy;
    private static Mod mod;

    /// <summary>The kerbals shown this frame, which the status line also tells of.</summary>
    private static readonly List<Kerbal> shown = new List<Kerbal>();

    internal static float Of(Slider setting, float fallback) { return setting != null ? setting.Value : fallback; }

    internal static List<KerbalPortrait> Crew(KerbalPortraitGallery gallery)
    {
      var list = gallery != null ? gallery.Portraits : null;
      return list != null && list.Count > 0 ? list : null;
    }

    internal static bool Showing(KerbalPortrait portrait)
    {
      return portrait != null && portrait.isActiveAndEnabled && portrait.portrait != null && portrait.portrait.isActiveAndEnabled;
    }

    /// <summary>The camera that draws the kerbal: their seat's portrait camera if there is one, their own if not.</summary>
    internal static Camera CameraOf(Kerbal k)
    {
      var member = k.protoCrewMember;
      return member != null && member.seat != null && member.seat.portraitCamera != null ? member.seat.portraitCamera : k.kerbalCam;
    }

    /// <summary>Draws the kerbal's portrait now, with the head leaned and the camera shaken for it.</summary>
    internal static void Picture(Kerbal k)
    {
      var cam = CameraOf(k);
      if (cam == null) { return; }
      Ride.Taking(k);
      Ride.ShakeCamera(k);
      try { cam.Render(); }
      finally
      {
        Ride.StillCamera(k);
        Ride.Taken();
      }
    }

    private void Awake()
    {
      // The settings outlive the scene, so they are registered only once.
      if (mod != null) { return; }
      mod = Kit.Register("Smooth Portraits", "1.0", "Crew portraits that lean and shake with the ride, and a kerbal's last moments.");
      LastMoments.Setting = mod.Toggle("lastMoments", "Last moments", false, "Shows a lost kerbal's last picture; off is the game's own behaviour.");
      leanBy = mod.Slider("lean", "Lean", 1f, 0f, 2f, "x", 1);
      buzzBy = mod.Slider("buzz", "Buzz", 1f, 0f, 2f, "x", 1);
      shakeBy = mod.Slider("shake", "Shake", 1f, 0f, 2f, "x", 1);
      mod.Status = () => Ride.Now(shown) + "; last pictures showing: " + LastMoments.Showing;
    }

    private void Start()
    {
      Ride.Hook(true);
      LastMoments.Hook();
      StartCoroutine(LastMoments.Watch());
      StartCoroutine(LastMoments.WarmUp());
    }

    private void OnDestroy()
    {
      Ride.Hook(false);
      LastMoments.Unhook();
    }

    /// <summary>Runs after the game has moved the kerbals this frame.</summary>
    private void LateUpdate()
    {
      shown.Clear();
      var list = Crew(KerbalPortraitGallery.Instance);
      if (list != null)
      {
        foreach (var p in list)
        {
          if (Showing(p) && p.crewMember != null) { shown.Add(p.crewMember); }
        }
      }
      Ride.Step(shown, Time.deltaTime);
      Ride.TurnHeads(shown);
      foreach (var k in shown) { Picture(k); }
      Ride.Upright();
      LastMoments.Prepare();
      LastMoments.Step();
    }
  }
}
