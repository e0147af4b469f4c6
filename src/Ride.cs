/*
 * Makes kerbal portrait heads lean against the active vessel's acceleration and shiver with
 * engine, air and ground vibration. Step runs once per frame: it measures the g-load and a buzz
 * level and drives a damped spring for each kerbal's nod and side angles. TurnHeads then rotates
 * the neck bones, and Upright puts them back; the two must bracket the portrait render. Camera
 * callbacks re-apply the lean when a bone was reset before the render, and briefly turn one head
 * for any other camera showing it. Static push, buzz and clock are written by Step and read by
 * Turn, ShakeCamera and Now.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace SmoothPortraits {
    internal static class Ride {
        private const float Lean = 5f;        // head lean (degrees)
        private const float Side = 4f;        // side lean (degrees)
        private const float MostBack = 2.5f;  // Limit it's tilted backward
        private const float MostForward = 15f;// Limit it's tilted forward
        private const float MostSide = 10f;   // Limit how many degree it's tilted
        /// <summary>
        /// Used as the spring's angular frequency (4π rad/s), so the stiffness term is Swing² ≈
        /// 157.9.
        /// </summary>
        private const float Swing = 12.566371f;  //About 2 beats a second
        /// <summary>
        /// Damping ratio of the spring; below 1, so a head overshoots a little before settling.
        /// </summary>
        private const float Damp = 0.3f;      //How soon it eases up
        private const float Buzz = 1.0f;     // This controls how wildly they turn
        private const float Shake = 0.25f;    // How much the portrait camera itself shakes
        /// <summary>
        /// Felt acceleration in g, in world space, pointing opposite to the vessel's perturbation.
        /// </summary>
        private static Vector3 push;
        private static float buzz;
        private static float clock;
        /// <summary>
        /// The one head turned for a camera other than the portrait being taken; singleFor is that
        /// camera.
        /// </summary>
        private static Head single;
        private static Camera singleFor;
        private static bool hooked;
        /// <summary>
        /// Portrait camera currently rendering, set by Taking and cleared by Taken; Again only
        /// re-leans the heads in leaning for this camera.
        /// </summary>
        private static Camera taking;
        private sealed class Head {    // One kerbal's head
            public Transform bone;
            public float nod, side;
            public float nodSpeed, sideSpeed;
            public float f1, f2, f3;   // jitter frequencies
            public float p1, p2, p3;   // nod phases
            public float q1, q2, q3;   // side phases
            public float c1, c2;       // camera shake frequencies
            /// <summary>
            /// was is the bone rotation before leaning, lean the added rotation, and to the result,
            /// which Again compares against to see whether something reset the bone.
            /// </summary>
            public Quaternion was, camWas, lean, to;
            public bool turned, shaken;
            public Camera cam;
        }
        /// <summary>
        /// Entries are created lazily by HeadOf; when there are more than 16, Step drops those
        /// whose kerbal now compares null.
        /// </summary>
        private static readonly Dictionary<Kerbal, Head> heads = new Dictionary<Kerbal, Head>();
        /// <summary>
        /// Heads turned by TurnHeads that Upright must restore.
        /// </summary>
        private static readonly List<Head> leaning = new List<Head>();
        /// <summary>
        /// Lets several callers invoke Step in one frame while the spring is still integrated only
        /// once.
        /// </summary>
        private static int steppedFrame = -1;
        internal static string Said = "";
        public static void Step(List<Kerbal> crew, float dt) {
            if (steppedFrame == Time.frameCount) {
                return;
            }
            steppedFrame = Time.frameCount;
            Vessel v = FlightGlobals.ActiveVessel;
            if (v == null) {
                return;
            }
            // A long frame is capped at 0.1 s, so the spring is never integrated over a huge step.
            dt = Mathf.Clamp(dt, 0f, 0.1f);
            clock += dt;
            float g = (float)PhysicsGlobals.GravitationalAcceleration;
            // Dividing by g gives g units; the sign flip makes the head swing opposite to the
            // acceleration, as inertia would.
            push = -v.perturbation / g;
            buzz = Buzzing(v, g);
            // Rotation from world space into the internal (IVA) space when it exists, otherwise
            // into the vessel's own frame.
            Quaternion world = InternalSpace.Instance != null ? InternalSpace.WorldToInternal(Quaternion.identity) : Quaternion.Inverse(v.transform.rotation);
            Vector3 pushed = world * push;
            foreach (Kerbal k in crew) {
                if (k == null) {
                    continue;
                }
                Head h = HeadOf(k);
                if (h == null || h.bone == null) {
                    continue;
                }

                Transform t = k.transform;
                // Parts of the push along the kerbal's forward and right axes drive the nod and
                // the side lean.
                float back = Vector3.Dot(pushed, t.forward);
                float sided = Vector3.Dot(pushed, t.right);
                float pull = Portraits.Of(Portraits.leanBy, 1f);
                // Example: 1 g along forward with pull 1 gives 5°; 4 g gives 20°, clamped to 15°;
                // −1 g gives −5°, clamped to −2.5°.
                float want = Mathf.Clamp(Lean * pull * back, -MostBack, MostForward);
                float turn = Mathf.Clamp(Side * pull * sided, -MostSide, MostSide);
                // Spring integrated in small substeps
                float remaining = dt;
                // Fixed 5 ms substeps (20 for a 0.1 s frame) keep the stiff spring stable. Speed
                // is updated before angle, and the 1e-5 floor stops a rounding remainder from
                // adding extra steps.
                while (remaining > 1e-5f) {
                    float step = Mathf.Min(remaining, 0.005f);
                    h.nodSpeed += (Swing * Swing * (want - h.nod) - 2f * Damp * Swing * h.nodSpeed) * step;
                    h.sideSpeed += (Swing * Swing * (turn - h.side) - 2f * Damp * Swing * h.sideSpeed) * step;
                    h.nod += h.nodSpeed * step;
                    h.side += h.sideSpeed * step;
                    remaining -= step;
                }
            }
            if (heads.Count > 16) {
                foreach (Kerbal k in new List<Kerbal>(heads.Keys)) {
                    if (k == null) {
                        heads.Remove(k);
                    }
                }
            }
        }
        /// <summary>
        /// Combines engine, aerodynamic and ground vibration into one level between 0 and 1.5.
        /// </summary>
        private static float Buzzing(Vessel v, float g) {
            float thrust = 0f;
            foreach (Part p in v.parts) {
                if (p == null) {
                    continue;
                }
                foreach (PartModule m in p.Modules) {
                    ModuleEngines e = m as ModuleEngines;
                    if (e == null || !e.EngineIgnited || e.finalThrust <= 0f) {
                        continue;
                    }
                    bool solid = false, air = false;
                    foreach (Propellant propellant in e.propellants) {
                        if (propellant.name == "SolidFuel") {
                            solid = true;
                        } else if (propellant.name == "IntakeAir") {
                            air = true;
                        }
                    }
                    // Solid rockets shake fully, air-breathers at 0.15 and other engines at 0.35
                    // of their thrust.
                    thrust += (solid ? 1f : air ? 0.15f : 0.35f) * e.finalThrust;
                }
            }
            // The 0.1 floor keeps a zero-mass vessel from dividing by zero.
            float weight = Mathf.Max(0.1f, (float)v.totalMass * g);
            // Example: a liquid engine at 3× weight gives 0.35·3/1.5 = 0.7.
            float engines = Mathf.Clamp(thrust / (1.5f * weight), 0f, 1.5f);
            float mach = (float)v.mach;
            // Gaussian bump peaking at Mach 1 with width 0.2, so aero vibration reaches 1.5×
            // around transonic speed.
            float transonic = Mathf.Exp(-((mach - 1f) / 0.2f) * ((mach - 1f) / 0.2f));
            float aero = Mathf.Clamp01((float)v.dynamicPressurekPa / 40f) * (0.5f + transonic);
            // On land or water, rolling at 30 m/s or more adds 0.5.
            float ground = (v.Landed || v.Splashed) ? Mathf.Clamp01((float)v.srfSpeed / 30f) * 0.5f : 0f;
            // Terms add like vector components: engines 0.7 and aero 0.3 give about 0.76, capped
            // at 1.5.
            return Mathf.Min(1.5f, Mathf.Sqrt(engines * engines + aero * aero + ground * ground));
        }
        private static Head HeadOf(Kerbal k) {
            Head h;
            if (heads.TryGetValue(k, out h)) {
                return h;
            }
            // Seeding with the instance ID gives each kerbal object its own repeatable frequencies
            // and phases; phases span roughly one full circle.
            h = new Head { bone = Neck(k.transform) };     // Set up once, the first time this kerbal is seen.
            System.Random luck = new System.Random(k.GetInstanceID());
            Func<float, float, float> between = delegate (float lo, float hi) { return lo + (hi - lo) * (float)luck.NextDouble(); };
            h.f1 = between(3.5f, 5f); h.f2 = between(6f, 8f); h.f3 = between(9f, 12f);
            h.p1 = between(0f, 6.3f); h.p2 = between(0f, 6.3f); h.p3 = between(0f, 6.3f);
            h.q1 = between(0f, 6.3f); h.q2 = between(0f, 6.3f); h.q3 = between(0f, 6.3f);
            h.c1 = between(11f, 15f);
            h.c2 = between(16f, 21f);
            h.cam = Portraits.CameraOf(k);
            foreach (SkinnedMeshRenderer m in k.GetComponentsInChildren<SkinnedMeshRenderer>(true)) {
                // Makes skinned meshes pick up bone rotations changed inside camera callbacks,
                // between renders.
                m.forceMatrixRecalculationPerRender = true;
            }
            heads[k] = h;
            return h;
        }
        internal static Transform NeckOf(Kerbal k) {
            if (k == null) {
                return null;
            }
            Head h;
            // Unknown kerbals are searched each time without being cached.
            return heads.TryGetValue(k, out h) ? h.bone : Neck(k.transform);
        }
        /// <summary>
        /// Returns a bone named like a neck in preference to a head match, then the shallowest one.
        /// Example: "Neck02" at depth 5 beats "bn_head" at depth 4. Ties keep the first found, and
        /// null is returned if none match.
        /// </summary>
        private static Transform Neck(Transform root) {
            Transform best = null;
            int bestDepth = int.MaxValue;
            bool bestIsNeck = false;
            foreach (Transform bone in root.GetComponentsInChildren<Transform>(true)) {
                string name = bone.name.ToLowerInvariant();
                bool neck = name.Contains("neck");
                bool head = name.Contains("headpivot") || name == "bn_head" || name.EndsWith("_head");
                if (!neck && !head) {
                    continue;
                }
                int depth = 0;
                for (Transform p = bone; p != null && p != root; p = p.parent) {
                    depth++;
                }
                if (best == null || (neck && !bestIsNeck) || (neck == bestIsNeck && depth < bestDepth)) {
                    best = bone;
                    bestDepth = depth;
                    bestIsNeck = neck;
                }
            }
            return best;
        }
        public static void TurnHeads(List<Kerbal> crew) {
            // Clears any single turn first, so no head is rotated twice.
            SingleBack();
            foreach (Kerbal k in crew) {
                Head h;
                if (k == null || !heads.TryGetValue(k, out h) || h.bone == null || h.turned) {
                    continue;
                }
                Turn(k, h);
                leaning.Add(h);
            }
        }
        private static void Turn(Kerbal k, Head h) {
            float jitter = buzz * Buzz * Portraits.Of(Portraits.buzzBy, 1.0f);
            // The three sines are weighted 0.5, 0.3 (Damp reused) and 0.2, so the jitter adds at
            // most jitter degrees; at buzz 1.5 and scale 1 that is 1.5°.
            float nod = h.nod + jitter * (0.5f * Mathf.Sin(h.f1 * 6.283f * clock + h.p1) + Damp * Mathf.Sin(h.f2 * 6.283f * clock + h.p2)  + 0.2f * Mathf.Sin(h.f3 * 6.283f * clock + h.p3));
            // Side uses 5.9, 6.7 and 6.1 instead of 2π per cycle, so it drifts out of step with
            // the nod; it is scaled by 0.7.
            float side = h.side + 0.7f * jitter * (0.5f * Mathf.Sin(h.f1 * 5.9f * clock + h.q1) + Damp * Mathf.Sin(h.f2 * 6.7f * clock + h.q2)  + 0.2f * Mathf.Sin(h.f3 * 6.1f * clock + h.q3));
            Transform t = k.transform;
            h.was = h.bone.rotation;
            // Lean is applied in world space, nodding about the kerbal's right axis and tilting
            // about its negated forward axis.
            h.lean = Quaternion.AngleAxis(nod, t.right) * Quaternion.AngleAxis(-side, t.forward);
            h.bone.rotation = h.lean * h.was;
            h.to = h.bone.rotation;
            h.turned = true;
        }
        private static void SingleBack() {
            if (single == null) {
                return;
            }
            if (single.bone != null && single.turned) {
                single.bone.rotation = single.was;
            }
            single.turned = false;
            single = null;
            singleFor = null;
        }
        public static void Hook(bool on) {
            // Repeated calls with the same value do nothing, so handlers are never added twice.
            if (on == hooked) {
                return;
            }
            hooked = on;
            if (on) {
                Camera.onPreCull += OtherPicture;
                Camera.onPreRender += Again;
                Camera.onPostRender += OtherPictureTaken;
            } else {
                Camera.onPreCull -= OtherPicture;
                Camera.onPreRender -= Again;
                Camera.onPostRender -= OtherPictureTaken;
                // Unhooking undoes a pending single turn that OtherPictureTaken would no longer
                // restore.
                SingleBack();
            }
        }
        public static void Taking(Kerbal k) {
            Head h;
            taking = (k != null && heads.TryGetValue(k, out h)) ? h.cam : null;
        }
        public static void Taken() {
            taking = null;
        }
        private static void Again(Camera cam) {
            if (cam == null) {
                return;
            }
            if (cam == taking) {
                foreach (Head h in leaning) {
                    Again(h);
                }
            }
            if (single != null && cam == singleFor) {
                Again(single);
            }
        }
        private static void Again(Head h) {
            if (!h.turned || h.bone == null) {
                return;
            }
            // Abs is needed because q and −q are the same rotation; a near-1 dot means the lean is
            // still in place.
            if (Mathf.Abs(Quaternion.Dot(h.bone.rotation, h.to)) >= 0.999999f) {
                return;
            }
            // The bone was reset, so the lean is re-applied on top of the new base.
            h.was = h.bone.rotation;
            h.bone.rotation = h.lean * h.was;
            h.to = h.bone.rotation;
        }
        /// <summary>
        /// Before another camera culls, it turns the first not-yet-turned head that uses this
        /// camera. Heads already in leaning are skipped, and only one single exists at a time.
        /// </summary>
        private static void OtherPicture(Camera cam) {
            if (cam == null || single != null || heads.Count == 0) {
                return;
            }
            foreach (KeyValuePair<Kerbal, Head> pair in heads) {
                Head h = pair.Value;
                if (h.cam != cam || pair.Key == null || h.bone == null || h.turned) {
                    continue;
                }
                Turn(pair.Key, h);
                single = h;
                singleFor = cam;
                return;
            }
        }
        private static void OtherPictureTaken(Camera cam) {
            if (single != null && cam == singleFor) {
                SingleBack();
            }
        }
        public static void Upright() {
            SingleBack();
            // Walking backward means that if one bone was turned twice, the earliest saved
            // rotation is written last.
            for (int i = leaning.Count - 1; i >= 0; i--) {
                Head h = leaning[i];
                if (h.bone != null && h.turned) {
                    h.bone.rotation = h.was;
                }
                h.turned = false;
            }
            leaning.Clear();
        }
        public static void ShakeCamera(Kerbal k) {
            Head h;
            // Below 0.01 buzz the camera is left alone, and shaken stays false.
            if (k == null || !heads.TryGetValue(k, out h) || h.cam == null || buzz <= 0.01f) {
                return;
            }
            // Example: buzz 1 with scale 1 shakes up to 0.25° in pitch and yaw; the nod and side
            // phases p2 and q1 are reused.
            float shake = buzz * Shake * Portraits.Of(Portraits.shakeBy, 1f);
            Transform t = h.cam.transform;
            h.camWas = t.localRotation;
            t.localRotation = h.camWas * Quaternion.Euler(shake * Mathf.Sin(h.c1 * 6.283f * clock + h.p2),  shake * Mathf.Sin(h.c2 * 6.283f * clock + h.q1), 0f);
            h.shaken = true;
        }
        public static void StillCamera(Kerbal k) {
            Head h;
            // Only restores a camera that ShakeCamera actually moved, so it must follow
            // ShakeCamera in the same render.
            if (k == null || !heads.TryGetValue(k, out h) || !h.shaken) {
                return;
            }
            h.shaken = false;
            if (h.cam != null) {
                h.cam.transform.localRotation = h.camWas;
            }
        }
        public static string Now(List<Kerbal> crew) {
            // Readable status of the g-load, buzz and each known kerbal's neck bone and angles.
            StringBuilder sb = new StringBuilder("push " + push.magnitude.ToString("F2") + " g, buzz " + buzz.ToString("F2"));
            foreach (Kerbal k in crew) {
                Head h;
                if (k != null && heads.TryGetValue(k, out h)) {
                    sb.Append("; ").Append(k.crewMemberName).Append(h.bone != null ? " (" + h.bone.name + ")" : " (no neck)").Append(" nod ").Append(h.nod.ToString("F1")).Append("°, side ").Append(h.side.ToString("F1")).Append('°');
                }
            }
            return sb.ToString();
        }
    }
}
