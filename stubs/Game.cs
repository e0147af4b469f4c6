// Stand-in for the game: the vessel, parts, crew, portraits and events that the plug-in reads, and in Game what
// the game itself does with them, shared by the example and the tests. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using KSP.UI.Screens.Flight;
using UnityEngine;
using UnityEngine.UI;

[AttributeUsage(AttributeTargets.Class)]
public sealed class KSPAddon : Attribute {
    public enum Startup { Flight }
    public readonly Startup startup;
    /// <summary>
    /// The once argument is ignored, so every call of Game.Load adds a new object for each marked
    /// class; in the game, once keeps an add-on from being made again.
    /// </summary>
    public KSPAddon(Startup startup, bool once) { this.startup = startup; }
}

public struct Vector3d {
    public double x, y, z;
    public Vector3d(double x, double y, double z) { this.x = x; this.y = y; this.z = z; }
    public double magnitude => Math.Sqrt(x * x + y * y + z * z);
    public Vector3d normalized => magnitude > 0 ? this * (1.0 / magnitude) : this;
    public static Vector3d operator +(Vector3d a, Vector3d b) => new Vector3d(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3d operator -(Vector3d a, Vector3d b) => new Vector3d(a.x - b.x, a.y - b.y, a.z - b.z);
    public static Vector3d operator *(Vector3d a, double f) => new Vector3d(a.x * f, a.y * f, a.z * f);
    public static implicit operator Vector3d(Vector3 v) => new Vector3d(v.x, v.y, v.z);
    public static explicit operator Vector3(Vector3d v) => new Vector3((float)v.x, (float)v.y, (float)v.z);
}

public static class PhysicsGlobals {
    public static double GravitationalAcceleration = 9.80665;
}

/// <summary>A planet as a sphere: latitude, longitude and altitude of a world point, and back.</summary>
public sealed class CelestialBody {
    public Vector3d position;
    public double Radius = 600000;
    /// <summary>
    /// The body never turns here, so latitude and longitude come from fixed world axes and
    /// lateUpdate is ignored, while the game's bodies rotate.
    /// </summary>
    public double GetLatitude(Vector3d at, bool lateUpdate) { var r = at - position; return Math.Asin(r.y / r.magnitude) * 180.0 / Math.PI; }
    public double GetLongitude(Vector3d at, bool lateUpdate) { var r = at - position; return Math.Atan2(r.z, r.x) * 180.0 / Math.PI; }
    public double GetAltitude(Vector3d at) => (at - position).magnitude - Radius;
    public Vector3d GetWorldSurfacePosition(double lat, double lon, double alt) {
        double a = lat * Math.PI / 180.0, o = lon * Math.PI / 180.0;
        return position + new Vector3d(Math.Cos(a) * Math.Cos(o), Math.Sin(a), Math.Cos(a) * Math.Sin(o)) * (Radius + alt);
    }
}

public static class FlightGlobals {
    public static Vessel ActiveVessel;
    public static CelestialBody currentMainBody;
    public static readonly List<Vessel> VesselsLoaded = new List<Vessel>();
    public static Vector3d getUpAxis(Vector3d at) => (at - currentMainBody.position).normalized;
}

/// <summary>Where the kerbals sit, turned with the active vessel.</summary>
public sealed class InternalSpace : MonoBehaviour {
    public static InternalSpace Instance;
    public static Quaternion WorldToInternal(Quaternion world) => Quaternion.Inverse(FlightGlobals.ActiveVessel.transform.rotation) * world;
}

/// <summary>What the flight reads of a vessel; the example and the tests set it as the flight goes.</summary>
public sealed class Vessel : MonoBehaviour {
    public readonly List<Part> parts = new List<Part>();
    public Vector3 perturbation;
    public Vector3d obt_velocity, CoMD;
    public double totalMass = 5, mach, dynamicPressurekPa, srfSpeed, radarAltitude = 1000;
    public bool Landed, Splashed, packed;
    public int GetCrewCount() => parts.Sum(p => p.protoModuleCrew.Count);
}

public sealed class AvailablePart { public string title; }
public sealed class PartResourceDefinition { public double density; }
public sealed class PartResource {
    public string resourceName;
    public double amount;
    public PartResourceDefinition info;
}

public sealed class Part : MonoBehaviour {
    public Vessel vessel;
    public AvailablePart partInfo;
    public readonly List<PartModule> Modules = new List<PartModule>();
    public readonly List<PartResource> Resources = new List<PartResource>();
    public readonly List<ProtoCrewMember> protoModuleCrew = new List<ProtoCrewMember>();
    public double temperature = 300, maxTemp = 2000, skinTemperature = 300, skinMaxTemp = 2400;
}

public class PartModule : MonoBehaviour { public Part part; }
public sealed class Propellant { public string name; }
public sealed class ModuleEngines : PartModule {
    public bool EngineIgnited;
    public float finalThrust;
    public List<Propellant> propellants = new List<Propellant>();
}
public sealed class KerbalEVA : PartModule { }

public sealed class InternalSeat { public Camera portraitCamera; }
public sealed class ProtoCrewMember {
    public enum RosterStatus { Available, Assigned, Dead, Missing }
    public string name;
    public InternalSeat seat;
    public RosterStatus rosterStatus = RosterStatus.Assigned;
}

/// <summary>A kerbal's figure inside the vessel, with its own camera drawing into its portrait's texture.</summary>
public sealed class Kerbal : MonoBehaviour {
    public ProtoCrewMember protoCrewMember;
    public string crewMemberName;
    public Camera kerbalCam;
    public RenderTexture avatarTexture;
    public Part InPart;
    public Transform headTransform;
}

public sealed class IVASun : MonoBehaviour { }

/// <summary>Queues the blasts of exploding parts and sets them off once a frame.</summary>
public sealed class FXMonger : MonoBehaviour {
    private sealed class ProtoExplosion {
        public Vector3d position;
        public double power;
    }
    private static FXMonger fetch;
    private readonly List<ProtoExplosion> queuedExplosions = new List<ProtoExplosion>();
    private void Awake() => fetch = this;
    /// <summary>
    /// Queued blasts are dropped each LateUpdate with no effect here, where the game sets them off.
    /// </summary>
    private void LateUpdate() => queuedExplosions.Clear();
    public static void Explode(Part part, Vector3d position, double power) {
        if (fetch) fetch.queuedExplosions.Add(new ProtoExplosion { position = position, power = power });
    }
}

public sealed class EventReport { public string sender; }
public sealed class EventData<T> {
    public delegate void OnEvent(T data);
    private readonly List<OnEvent> heard = new List<OnEvent>();
    public void Add(OnEvent e) => heard.Add(e);
    public void Remove(OnEvent e) => heard.Remove(e);
    public void Fire(T data) { foreach (var e in heard.ToArray()) e(data); }
}
public static class GameEvents {
    public static readonly EventData<Part> onPartWillDie = new EventData<Part>();
    public static readonly EventData<EventReport> onCrewKilled = new EventData<EventReport>();
}

namespace KSP.UI.Screens.Flight {
    public sealed class KerbalPortraitGallery : MonoBehaviour {
        public static KerbalPortraitGallery Instance;
        public readonly List<KerbalPortrait> Portraits = new List<KerbalPortrait>();
        private void Awake() => Instance = this;
    }
    public sealed class KerbalPortrait : MonoBehaviour {
        public Kerbal crewMember;
        public KerbalEVA crewEVAMember;
        public ProtoCrewMember crewPcm;
        public RawImage portrait;
        public Texture overlayImg;
        public Text nameField;
    }
}

/// <summary>What the game does in flight, in one place for the example and the tests.</summary>
public static class Game {
    private static readonly List<MonoBehaviour> addons = new List<MonoBehaviour>();

    /// <summary>A new flight: the planet, one vessel 1 km up, the portrait gallery on its canvas, the IVA sun and the blast queue.</summary>
    public static Vessel Flight() {
        End();
        FlightGlobals.currentMainBody = new CelestialBody();
        FlightGlobals.currentMainBody.position = new Vector3d(0, -FlightGlobals.currentMainBody.Radius - 1000, 0);
        var v = new GameObject("vessel").AddComponent<Vessel>();
        FlightGlobals.ActiveVessel = v;
        FlightGlobals.VesselsLoaded.Clear();
        FlightGlobals.VesselsLoaded.Add(v);
        var screen = new GameObject("screen", typeof(RectTransform), typeof(Canvas));
        ((RectTransform)screen.transform).sizeDelta = new Vector2(1280f, 720f);
        var gallery = new GameObject("portraits", typeof(RectTransform), typeof(KerbalPortraitGallery));
        gallery.transform.SetParent(screen.transform, false);
        new GameObject("IVA sun", typeof(Light), typeof(IVASun));
        new GameObject("fx", typeof(FXMonger));
        InternalSpace.Instance = new GameObject("internal space").AddComponent<InternalSpace>();
        return v;
    }

    public static Part AddPart(Vessel v, string title) {
        var p = new GameObject(title).AddComponent<Part>();
        p.partInfo = new AvailablePart { title = title };
        p.vessel = v;
        p.transform.SetParent(v.transform, false);
        p.transform.localPosition = new Vector3(0f, 2f * v.parts.Count, 0f);
        v.parts.Add(p);
        return p;
    }

    public static T AddModule<T>(Part p) where T : PartModule {
        var m = p.gameObject.AddComponent<T>();
        m.part = p;
        p.Modules.Add(m);
        return m;
    }

    /// <summary>Seats a crew member: their kerbal in the part (none on EVA) and their portrait in the gallery.</summary>
    public static KerbalPortrait Seat(Part part, string name) {
        var member = new ProtoCrewMember { name = name, seat = new InternalSeat() };
        part.protoModuleCrew.Add(member);
        var face = new RenderTexture(128, 128, 24, RenderTextureFormat.ARGB32) { name = name };
        var card = new GameObject(name, typeof(RectTransform)).AddComponent<KerbalPortrait>();
        ((RectTransform)card.transform).sizeDelta = new Vector2(120f, 140f);
        card.transform.SetParent(KerbalPortraitGallery.Instance.transform, false);
        card.crewPcm = member;
        card.overlayImg = new Texture2D(64, 64, TextureFormat.RGBA32, false) { name = "static" };
        var mask = new GameObject("mask", typeof(RectTransform), typeof(RawImage), typeof(Mask));
        mask.transform.SetParent(card.transform, false);
        card.portrait = new GameObject("portrait", typeof(RectTransform)).AddComponent<RawImage>();
        card.portrait.transform.SetParent(mask.transform, false);
        card.portrait.texture = face;
        card.nameField = new GameObject("name", typeof(RectTransform)).AddComponent<Text>();
        card.nameField.transform.SetParent(card.transform, false);
        card.nameField.text = name;
        KerbalPortraitGallery.Instance.Portraits.Add(card);
        card.crewEVAMember = part.Modules.OfType<KerbalEVA>().FirstOrDefault();
        if (card.crewEVAMember) return card;

        var k = new GameObject(name, typeof(SkinnedMeshRenderer)).AddComponent<Kerbal>();
        k.transform.SetParent(InternalSpace.Instance.transform, false);
        k.transform.localPosition = part.transform.localPosition;
        k.protoCrewMember = member;
        k.crewMemberName = name;
        k.InPart = part;
        k.avatarTexture = face;
        Transform at = k.transform;
        foreach (var bone in new[] { "bn_spine01", "bn_neck01", "bn_head" }) {
            var t = new GameObject(bone).transform;
            t.SetParent(at, false);
            t.localPosition = new Vector3(0f, 0.3f, 0f);
            at = t;
        }
        k.headTransform = at;
        k.kerbalCam = new GameObject(name + " camera").AddComponent<Camera>();
        k.kerbalCam.transform.SetParent(k.transform, false);
        k.kerbalCam.transform.localPosition = new Vector3(0f, 0.9f, 0.6f);
        k.kerbalCam.transform.localRotation = Quaternion.AngleAxis(180f, Vector3.up);
        k.kerbalCam.targetTexture = face;
        card.crewMember = k;
        return card;
    }

    /// <summary>Loses a part: its blast is queued if it explodes, the part is said to die, its crew are killed, and then
    /// it is removed with its kerbals.</summary>
    public static void Lose(Part part, bool explode) {
        if (explode) FXMonger.Explode(part, part.transform.position, 0.8);
        GameEvents.onPartWillDie.Fire(part);
        foreach (var member in part.protoModuleCrew) {
            member.rosterStatus = ProtoCrewMember.RosterStatus.Dead;
            GameEvents.onCrewKilled.Fire(new EventReport { sender = member.name });
        }
        if (part.vessel) part.vessel.parts.Remove(part);
        foreach (var k in InternalSpace.Instance.GetComponentsInChildren<Kerbal>(true)) if (k.InPart == part) UnityEngine.Object.Destroy(k.gameObject);
        UnityEngine.Object.Destroy(part.gameObject);
    }

    /// <summary>Loads each plug-in class marked to start in flight, as the game does, on an object of its own.</summary>
    public static List<MonoBehaviour> Load(Assembly plugin) {
        foreach (var type in plugin.GetTypes()) {
            var mark = (KSPAddon)Attribute.GetCustomAttribute(type, typeof(KSPAddon));
            if (mark != null && mark.startup == KSPAddon.Startup.Flight) addons.Add((MonoBehaviour)new GameObject(type.Name).AddComponent(type));
        }
        return addons;
    }

    /// <summary>Ends the flight: the plug-ins go first, then the rest of the scene.</summary>
    public static void End() {
        foreach (var a in addons) UnityEngine.Object.Destroy(a.gameObject);
        addons.Clear();
        foreach (var g in GameObject.all.ToArray()) UnityEngine.Object.Destroy(g);
    }
}
