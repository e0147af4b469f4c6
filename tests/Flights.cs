/*
 * Flies the SmoothPortraits plug-in through scripted flights and checks what it does to the
 * portraits. Each test sets the ship's push, engines, danger or part losses and advances frames
 * with Loop. It then reads back Jeb's neck and portrait-camera angles, how many portraits were
 * drawn, the copies still on screen, the captured console output and mod.Status(). Camera hooks
 * are added for a single frame or render and removed right after, so no hook carries into later
 * frames or tests.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Keystone;
using KSP.UI.Screens.Flight;
using SmoothPortraits;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// The plug-in keeps its state in statics, as the game lets it, so flights run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Each test flies the plug-in as the game loads it, in the stand-in's loop: Jeb in the pod, Bill in the cabin.</summary>
public sealed class Flights : IDisposable
{
    const float G = 9.80665f;
    /// <summary>
    /// The real console is kept so Dispose can restore it; otherwise later tests would keep writing
    /// into this test's log.
    /// </summary>
    readonly TextWriter console = Console.Out;
    readonly StringWriter log = new StringWriter();
    readonly Vessel ship;
    readonly Part pod, cabin;
    readonly KerbalPortrait jeb, bill;
    readonly MonoBehaviour plugin;
    readonly Mod mod;

    public Flights()
    {
        // Output is redirected before the plug-in loads, so its load-time messages also land in
        // log.
        Console.SetOut(log);
        ship = Game.Flight();
        pod = Game.AddPart(ship, "pod");
        cabin = Game.AddPart(ship, "cabin");
        jeb = Game.Seat(pod, "Jeb");
        bill = Game.Seat(cabin, "Bill");
        // Single() throws unless the assembly yields exactly one loaded behaviour, so a test fails
        // early if the plug-in is missing or doubled.
        plugin = Game.Load(typeof(Portraits).Assembly).Single();
        mod = Kit.Mods.Single();
        // Every flight starts with last moments on and lean, buzz and shake at full strength, then
        // runs 0.1 s so the plug-in has settled before the test begins.
        On(true);
        foreach (var key in new[] { "lean", "buzz", "shake" }) Slide(key, 1f);
        Loop.Run(0.1f);
    }

    public void Dispose()
    {
        Game.End();
        Console.SetOut(console);
    }

    /// <summary>
    /// The cast throws if the setting has a different type, which makes a renamed or retyped
    /// setting fail loudly.
    /// </summary>
    void On(bool on) => ((Toggle)mod.Settings["lastMoments"]).Value = on;
    void Slide(string key, float value) => ((Slider)mod.Settings[key]).Value = value;
    /// <summary>
    /// The path is relative to the kerbal, so renaming either bone (as the neck-bone test does)
    /// makes this return null.
    /// </summary>
    static Transform Neck(KerbalPortrait p) => p.crewMember.transform.Find("bn_spine01/bn_neck01");
    /// <summary>
    /// A half turn about y; the portrait camera's local rotation is measured against this pose to
    /// read its sway.
    /// </summary>
    static readonly Quaternion Facing = Quaternion.AngleAxis(180f, Vector3.up);

    static float Angle(Quaternion a, Quaternion b)
    {
        // Takes the relative rotation d, then uses 2·atan2(|vector part|, |w|) in degrees. Using
        // |w| picks the shorter of d and −d, so the result lies in 0..180. Example: identity
        // against 10° about x gives d = (sin 5°, 0, 0, cos 5°), atan2 gives 5°, and doubling gives
        // 10.
        var d = Quaternion.Inverse(a) * b;
        return 2f * (float)Math.Atan2(Math.Sqrt(d.x * d.x + d.y * d.y + d.z * d.z), Math.Abs(d.w)) * 57.29578f;
    }

    /// <summary>How far Jeb's neck and camera are turned while the plug-in draws his portrait in the next frame.</summary>
    (float neck, float cam) Drawn()
    {
        // −1 marks "not rendered", so any assertion expecting a small angle fails if Jeb's camera
        // never drew.
        float neck = -1f, cam = -1f;
        Camera.CameraCallback look = c =>
        {
            // Only the first pre-render of Jeb's own camera in the frame is recorded; other
            // cameras and any repeat renders are ignored.
            if (c != jeb.crewMember.kerbalCam || neck >= 0f) { return; }
            neck = Angle(Neck(jeb).rotation, Quaternion.identity);
            cam = Angle(c.transform.localRotation, Facing);
        };
        Camera.onPreRender += look;
        Loop.Frame(0.02f);
        Camera.onPreRender -= look;
        return (neck, cam);
    }

    /// <summary>
    /// This is read outside any render, so it passes only if the plug-in puts the neck and camera
    /// back after drawing. The tolerance is 0.001°.
    /// </summary>
    bool Upright => Angle(Neck(jeb).rotation, Quaternion.identity) < 1e-3f && Angle(jeb.crewMember.kerbalCam.transform.localRotation, Facing) < 1e-3f;

    /// <summary>The copies shown on the screen, each found by its fade.</summary>
    CanvasGroup[] Copies => jeb.portrait.canvas.rootCanvas.GetComponentsInChildren<CanvasGroup>(true).Where(c => c.alpha > 0f).ToArray();

    static int Drawings(Action during)
    {
        // Counts post-render callbacks from every camera while the action runs.
        int drawn = 0;
        Camera.CameraCallback count = c => drawn++;
        Camera.onPostRender += count;
        during();
        Camera.onPostRender -= count;
        return drawn;
    }

    /// <summary>Portraits drawn beyond the plug-in's own pass: the pictures kept ready.</summary>
    int Kept(float seconds)
    {
        // The plug-in's own pass draws each crewed portrait once per 0.02 s frame, and those draws
        // are subtracted. Example: two crew over 1 s is 50 frames, so 100 expected draws; anything
        // above that counts as kept.
        int shown = KerbalPortraitGallery.Instance.Portraits.Count(p => p.crewMember != null);
        return Drawings(() => Loop.Run(seconds)) - shown * (int)Math.Round(seconds / 0.02f);
    }

    ModuleEngines Burn(string propellant, float thrust)
    {
        // Each call adds a new engine part, so repeated Burns add more engines rather than
        // changing the first one.
        var e = Game.AddModule<ModuleEngines>(Game.AddPart(ship, "engine"));
        e.propellants.Add(new Propellant { name = propellant });
        e.EngineIgnited = true;
        e.finalThrust = thrust;
        return e;
    }

    [Fact]
    public void Lean_HeadLeansAgainstTheAccelerationWhileDrawnAndStandsUpAfter()
    {
        // A push of −G along z; the two-second run lets the lean settle before the neck is read.
        ship.perturbation = new Vector3(0f, 0f, -G);
        Loop.Run(2f);
        Assert.InRange(Drawn().neck, 4.9f, 5.1f);
        Assert.True(Upright);
    }

    [Fact]
    public void Buzz_BurningEngineJittersHeadsByTheBuzzSetting()
    {
        Burn("LiquidFuel", 200f);
        Loop.Run(0.5f);
        // Two frames in a row must differ, which shows jitter rather than a steady lean.
        float a = Drawn().neck, b = Drawn().neck;
        Assert.True(a > 0.01f && Math.Abs(a - b) > 1e-3f);
        Slide("buzz", 0f);
        Assert.True(Drawn().neck < 1e-3f);
    }

    [Fact]
    public void Shake_PortraitCameraSwaysWithTheBuzzAndIsPutBack()
    {
        Burn("SolidFuel", 200f);
        Loop.Run(0.5f);
        Assert.True(Drawn().cam > 1e-3f);
        Assert.True(Upright);
        Slide("shake", 0f);
        Assert.True(Drawn().cam < 1e-3f);
    }

    [Fact]
    public void OtherCameras_HeadLeansForAnOutsidePictureAgainAfterAReset()
    {
        ship.perturbation = new Vector3(0f, 0f, -G);
        Loop.Run(2f);
        float seen = 0f;
        // The neck is zeroed at cull time, so the 5° read at pre-render shows the plug-in
        // re-applying the lean for a render outside its own pass.
        Camera.CameraCallback reset = c => Neck(jeb).rotation = Quaternion.identity;
        Camera.CameraCallback look = c => seen = Angle(Neck(jeb).rotation, Quaternion.identity);
        Camera.onPreCull += reset;
        Camera.onPreRender += look;
        jeb.crewMember.kerbalCam.Render();
        Camera.onPreCull -= reset;
        Camera.onPreRender -= look;
        Assert.InRange(seen, 4.9f, 5.1f);
        Assert.True(Upright);
    }

    [Fact]
    public void Status_TellsPushBuzzEachKerbalAndTheLastPictures()
    {
        ship.perturbation = new Vector3(0f, 0f, -G);
        Loop.Run(2f);
        // The pattern is anchored at both ends: 1 g of push, no engine so buzz is 0, both kerbals
        // at 5°, and no copies yet.
        Assert.Matches(@"^push 1.00 g, buzz 0.00; Jeb \(bn_neck01\) nod 5.0°, side 0.0°; Bill \(bn_neck01\) nod 5.0°, side 0.0°; last pictures showing: 0$", mod.Status());
        Game.Lose(cabin, true);
        Loop.Frame(0.02f);
        Assert.EndsWith("last pictures showing: 1", mod.Status());
    }

    [Fact]
    public void Settings_OffKeepsTheGamesOwnLossAndNoStrengthStillsEverything()
    {
        // Turning the feature off and every strength down must leave the pose still. The loss must
        // also be left to the game: no copy, Bill's portrait still active, and nothing logged.
        On(false);
        foreach (var key in new[] { "lean", "buzz", "shake" }) Slide(key, 0f);
        ship.perturbation = new Vector3(0f, 0f, -G);
        Burn("SolidFuel", 200f);
        Loop.Run(1f);
        var (neck, cam) = Drawn();
        Assert.True(neck < 1e-3f && cam < 1e-3f);
        Game.Lose(cabin, true);
        Loop.Frame(0.02f);
        Assert.Empty(Copies);
        Assert.True(bill.gameObject.activeSelf);
        Assert.DoesNotContain("last picture", log.ToString());
    }

    [Fact]
    public void LastPicture_LostCrewGetABurningCopyThatTurnsToStaticAndFades()
    {
        Game.Lose(cabin, true);
        Loop.Frame(0.02f);
        // The copy's timeline: static shows by 1.5 s, the copy is part-faded at 2 s, and it is
        // destroyed by 2.5 s.
        var copy = Assert.Single(Copies);
        Assert.False(bill.gameObject.activeSelf);
        Assert.True(jeb.gameObject.activeSelf);
        Assert.Contains("1 last picture for cabin, fire", log.ToString());
        Loop.Run(1.5f);
        Assert.True(copy.GetComponentsInChildren<RawImage>(true).Single(r => r.name == "static").color.a > 0f);
        Loop.Run(0.5f);
        Assert.InRange(copy.alpha, 0.01f, 0.9f);
        Loop.Run(0.5f);
        // Unity's bool conversion on the copy turns false once the object is destroyed.
        Assert.False(copy);
    }

    [Fact]
    public void KilledOrNot_TheKilledRunToTheEndAndTheSpareGetTheirPortraitBack()
    {
        // The pod is only announced as dying, not lost. Jeb is spared and keeps his portrait,
        // while Bill's copy runs to its end and his portrait stays hidden.
        GameEvents.onPartWillDie.Fire(pod);
        Game.Lose(cabin, true);
        Loop.Run(0.5f);
        Assert.True(jeb.gameObject.activeSelf);
        Assert.False(bill.gameObject.activeSelf);
        Assert.Single(Copies);
        Loop.Run(2.5f);
        Assert.Empty(Copies);
        Assert.False(bill.gameObject.activeSelf);
    }

    [Fact]
    public void ReadyInDanger_PicturesKeptWhileInDangerAreUsedAtTheLoss()
    {
        // At 50 m/s and 60 m radar altitude the ship counts as in danger. The loss must then draw
        // nothing new, because the copy is built from a picture already kept.
        ship.srfSpeed = 50;
        ship.radarAltitude = 60;
        Assert.True(Kept(1f) > 0);
        Assert.Equal(0, Drawings(() => Game.Lose(cabin, true)));
        Assert.Single(Copies);
    }

    [Fact]
    public void BlastWatch_AQueuedBlastIsRecordedAfterThePhysicsStep()
    {
        // The blast is 5 m to the side of the cabin with power 0.6. It is recorded only after the
        // frame, yet it still marks the later loss as fire.
        FXMonger.Explode(pod, cabin.transform.position + new Vector3(5f, 0f, 0f), 0.6);
        Loop.Frame(0.02f);
        Game.Lose(cabin, false);
        Assert.Contains("1 last picture for cabin, fire (blast 0.60", log.ToString());
    }

    [Fact]
    public void WarmUp_OneHiddenLastPictureIsLaidAndTakenDownInTheFirstMinute()
    {
        var screen = jeb.portrait.canvas.rootCanvas;
        int hidden = 0;
        // 250 frames of 0.02 s is 5 s. Summing the hidden copies per frame to exactly 1 means one
        // hidden copy existed during one frame only, and none remain afterwards.
        for (int i = 0; i < 250; i++)
        {
            Loop.Frame(0.02f);
            hidden += screen.GetComponentsInChildren<CanvasGroup>(true).Count(c => c.alpha == 0f);
        }
        Assert.Equal(1, hidden);
        Assert.Empty(screen.GetComponentsInChildren<CanvasGroup>(true));
        Assert.True(jeb.gameObject.activeSelf);
    }

    [Fact]
    public void Eva_ALostKerbalOnEvaGetsACopyOfThePresentPictureWithoutFire()
    {
        var eva = Game.AddPart(ship, "Val");
        // A KerbalEVA module on the part makes Val a kerbal on EVA. His copy shows no smoke and is
        // gone within 1.4 s.
        Game.AddModule<KerbalEVA>(eva);
        var val = Game.Seat(eva, "Val");
        Game.Lose(eva, true);
        Loop.Run(0.5f);
        var copy = Assert.Single(Copies);
        Assert.False(val.gameObject.activeSelf);
        Assert.Equal(0f, copy.GetComponentsInChildren<RawImage>(true).Single(r => r.name == "smoke").color.a);
        Loop.Run(0.9f);
        Assert.Empty(Copies);
    }

    [Fact]
    public void SceneEnd_StopsListeningAndGivesBackPortraitsButTheDeadAndMissing()
    {
        var lab = Game.AddPart(ship, "lab");
        var bob = Game.Seat(lab, "Bob");
        Loop.Frame(0.02f);
        GameEvents.onPartWillDie.Fire(pod);
        GameEvents.onPartWillDie.Fire(lab);
        // Bob is marked Missing before the loss. When the plug-in is destroyed, only Jeb
        // (announced but never lost) gets his portrait back, and Bill and Bob stay hidden.
        bob.crewPcm.rosterStatus = ProtoCrewMember.RosterStatus.Missing;
        Game.Lose(cabin, true);
        Assert.Equal(3, Copies.Length);
        UnityEngine.Object.Destroy(plugin.gameObject);
        Assert.Empty(Copies);
        Assert.True(jeb.gameObject.activeSelf);
        Assert.False(bill.gameObject.activeSelf);
        Assert.False(bob.gameObject.activeSelf);
        // The log length is compared before and after a further loss; it must not grow, which
        // proves the plug-in stopped listening.
        int said = log.ToString().Length;
        Game.Lose(pod, true);
        Assert.Equal(said, log.ToString().Length);
    }

    [Fact]
    public void LeanIsHeldWithin15Forward2AndAHalfBackAnd10AsideAndScaledByTheSetting()
    {
        (float nod, float side) Settle(Vector3 push)
        {
            // push is given in g and the sign is flipped, so +z here is a push of −G·z on the
            // ship. Three seconds of running lets the lean settle.
            ship.perturbation = push * -G;
            Loop.Run(3f);
            var m = Regex.Match(mod.Status(), @"Jeb \(bn_neck01\) nod ([-\d.]+)°, side ([-\d.]+)°");
            return (float.Parse(m.Groups[1].Value), float.Parse(m.Groups[2].Value));
        }
        // At 4 g the lean is clamped: 15° forward, −2.5° back, ±10° aside. At full strength 1 g
        // gives 5°, so setting lean to 0.5 halves that to 2.5°.
        Assert.Equal((15f, 0f), Settle(new Vector3(0f, 0f, 4f)));
        Assert.Equal((-2.5f, 0f), Settle(new Vector3(0f, 0f, -4f)));
        Assert.Equal((0f, 10f), Settle(new Vector3(4f, 0f, 0f)));
        Assert.Equal((0f, -10f), Settle(new Vector3(-4f, 0f, 0f)));
        Slide("lean", 0.5f);
        Assert.Equal((2.5f, 0f), Settle(new Vector3(0f, 0f, 1f)));
    }

    [Fact]
    public void BuzzIsSolidOverLiquidOverAirNoneUnlitAndComesWithMachOneAndRolling()
    {
        float Buzz()
        {
            // Buzz is read from the status after one frame, so each engine change takes effect at
            // once.
            Loop.Frame(0.02f);
            return float.Parse(Regex.Match(mod.Status(), @"buzz ([\d.]+)").Groups[1].Value);
        }
        var engine = Burn("SolidFuel", 50f);
        float solid = Buzz();
        engine.propellants[0].name = "LiquidFuel";
        float liquid = Buzz();
        engine.propellants[0].name = "IntakeAir";
        float air = Buzz();
        Assert.True(solid > liquid && liquid > air && air > 0f);
        engine.EngineIgnited = false;
        Assert.Equal(0f, Buzz());
        // With 40 kPa of dynamic pressure and no burning engine, buzz is 1.5 at Mach 1 and 0.5 at
        // Mach 2. Rolling at 30 m/s on the ground also gives 0.5.
        ship.dynamicPressurekPa = 40;
        ship.mach = 1;
        Assert.Equal(1.5f, Buzz());
        ship.mach = 2;
        Assert.Equal(0.5f, Buzz());
        ship.dynamicPressurekPa = 0;
        ship.Landed = true;
        ship.srfSpeed = 30;
        Assert.Equal(0.5f, Buzz());
    }

    [Fact]
    public void NeckBoneBeatsAHeadBoneAndAKerbalWithNeitherIsSkipped()
    {
        var val = Game.Seat(pod, "Val");
        // Val's spine is renamed, yet bn_neck01 is still found below it. Bob's neck is renamed, so
        // bn_head is used instead. Every bone of Tim's is renamed, so he shows "no neck" and 0°.
        val.crewMember.transform.Find("bn_spine01").name = "bn_chest_head";
        var bob = Game.Seat(pod, "Bob");
        bob.crewMember.transform.Find("bn_spine01/bn_neck01").name = "bn_throat";
        var tim = Game.Seat(pod, "Tim");
        foreach (var t in tim.crewMember.GetComponentsInChildren<Transform>(true)) { if (t.name.StartsWith("bn_")) { t.name = "bone"; } }
        ship.perturbation = new Vector3(0f, 0f, -G);
        Loop.Run(2f);
        var status = mod.Status();
        Assert.Contains("Val (bn_neck01) nod 5", status);
        Assert.Contains("Bob (bn_head) nod 5", status);
        Assert.Contains("Tim (no neck) nod 0.0°", status);
    }

    [Fact]
    public void PartBurnsWithABlastInReachOrFiveKilogramsThatCanBurn()
    {
        string Lost(string name, double kg, float blastAway = -1f, double power = 0.5)
        {
            // Each case first waits 1.6 s. The first "for <name>" in the log is taken, which works
            // because every case uses its own part name.
            Loop.Run(1.6f);
            var p = Game.AddPart(ship, name);
            Game.Seat(p, name);
            // amount is kg / 5 at a density of 0.005 per unit. Example: 5 kg gives an amount of 1,
            // which weighs 0.005.
            p.Resources.Add(new PartResource { resourceName = name, amount = kg / 5.0, info = new PartResourceDefinition { density = 0.005 } });
            if (blastAway >= 0f) { FXMonger.Explode(p, p.transform.position + new Vector3(blastAway, 0f, 0f), power); }
            Game.Lose(p, false);
            return Regex.Match(log.ToString(), "for " + name + ", (fire|no fire)").Groups[1].Value;
        }
        // A blast of power 0.5 sets fire at 25 m but not at 35 m. Power 0.1 sets none even at 0 m.
        // Without a blast, 5 kg of liquid fuel burns, 4.9 kg of oxidizer does not, and none of the
        // listed resources burn even at 500 kg.
        Assert.Equal("fire", Lost("near", 0, 25f));
        Assert.Equal("no fire", Lost("far", 0, 35f));
        Assert.Equal("no fire", Lost("weak", 0, 0f, 0.1));
        Assert.Equal("fire", Lost("LiquidFuel", 5));
        Assert.Equal("no fire", Lost("Oxidizer", 4.9));
        foreach (var name in new[] { "ElectricCharge", "Ablator", "IntakeAir", "Ore", "XenonGas", "FreshWater" }) { Assert.Equal("no fire", Lost(name, 500)); }
    }

    [Fact]
    public void OffKeepsNothingReadyEvenInDanger()
    {
        On(false);
        ship.srfSpeed = 50;
        ship.radarAltitude = 60;
        Assert.Equal(0, Kept(1f));
    }

    [Fact]
    public void DangerIsFastNearTheGroundAVesselClosingFasterThan8OrHeat()
    {
        // Each case runs 5.5 s first, and then kept pictures are counted over 1 s.
        Loop.Run(5.5f);
        var other = new GameObject("other").AddComponent<Vessel>();
        other.CoMD = new Vector3d(0, 0, 60);
        other.obt_velocity = new Vector3d(0, 0, -8);
        FlightGlobals.VesselsLoaded.Add(other);
        // Skin heat past skinMaxTemp does not count as danger, and neither does closing at 8 m/s.
        // So at 20 m/s and 95 m nothing is kept, while 85 m is low enough.
        pod.skinMaxTemp = 0;
        pod.skinTemperature = 5000;
        ship.srfSpeed = 20;
        ship.radarAltitude = 95;
        Assert.Equal(0, Kept(1f));
        ship.radarAltitude = 85;
        Assert.True(Kept(1f) > 0);
        ship.radarAltitude = 1000;
        Loop.Run(5.5f);
        // Closing at 9 m/s, faster than 8, counts as danger.
        other.obt_velocity = new Vector3d(0, 0, -9);
        Assert.True(Kept(1f) > 0);
        other.obt_velocity = new Vector3d(0, 0, 0);
        Loop.Run(5.5f);
        // A pod at 90% of maxTemp counts as danger. Cooling it to 300 with everything else calm
        // keeps nothing.
        pod.temperature = 0.9 * pod.maxTemp;
        Assert.True(Kept(1f) > 0);
        pod.temperature = 300;
        Loop.Run(5.5f);
        Assert.Equal(0, Kept(1f));
    }
}
