/*
 * Reads parachute deployment data from RealChute modules through reflection and turns it into
 * validated samples for the cloth. Binding resolves the parachute list, the deployment-state enum
 * and the per-parachute fields once, and throws if a required member is missing or mistyped.
 * Geometry builds a stowed Sample from the size fields. ReadActive then derives phase-specific
 * samples from that geometry with the current area and clock. Direction spreads clustered canopies
 * around the deployment axis, and Seed mixes identifying values into a per-canopy number.
 */
using System;
using System.Collections;
using System.Reflection;
using UnityEngine;

namespace physicschute {
    internal static class RealChuteReader {
        internal const int MaxRecords = 8;
        internal const int MaxCluster = 6;
        internal const int MaxCanopies = 10;
        internal const float MinRadius = 0.25f;
        internal const float MaxRadius = 65f;

        internal enum Phase { Stowed, Reefed, Low, Full, Cut }

        internal static Vector3 Direction(Vector3 axis, Vector3 mount, int count, int index) {
            // One canopy follows the axis; a cluster is spread evenly around it.
            if (count < 2) return axis;
            Vector3 side = Vector3.ProjectOnPlane(mount, axis);
            // Falls back to a vector perpendicular to axis when the mount lies along it.
            if (side.sqrMagnitude < 0.0001f)
                side = Vector3.Cross(axis, Mathf.Abs(axis.y) > 0.8f ? Vector3.forward : Vector3.up);
            side = side.normalized;
            float angle = 2f * (float)Math.PI * index / count;
            Vector3 radial = side * (float)Math.Cos(angle)
                + Vector3.Cross(axis, side) * (float)Math.Sin(angle);
            // This is the sine of each canopy's tilt from the axis: 2 canopies give 0.49, 3 about
            // 0.57, 4 about 0.69, and 5 or more hit the 0.79 cap.
            float cone = Math.Min(0.79f, 0.49f / (float)Math.Sin(Math.PI / count));
            return (axis * (float)Math.Sqrt(1f - cone * cone)
                + radial * cone).normalized;
        }
        internal static uint Seed(uint flightId, int slot, string name, int canopy) {
            // Uses xor-then-multiply mixing by 16777619, so equal flight id, slot, name and canopy
            // always give the same seed; a null name is skipped.
            uint h = (flightId ^ (uint)slot) * 16777619u;
            if (name != null) for (int i = 0; i < name.Length; i++) h = (h ^ name[i]) * 16777619u;
            return (h ^ (uint)canopy) * 16777619u;
        }

        internal struct Sample {
            internal readonly Phase State;
            internal readonly int Count;
            internal readonly float Radius, Reef, Fill;
            internal readonly bool Drogue;
            internal readonly double Clock;
            readonly double deployedArea;

            internal Sample(Phase state, double area, float diameter, float reefDiameter, int count,
                    string material, string canopy, double clock, bool drogueHint = false) {
                // A single stack named as a triple canopy counts as three canopies.
                if (count == 1 && (canopy == "RC_triple_canopy"
                        || canopy == "RC_triple_canopy2")) count = 3;
                // Any out-of-range count, and any NaN, negative or infinite value, throws instead
                // of producing a sample.
                if (count < 1 || count > MaxCluster || !(area >= 0) || !(area < double.PositiveInfinity)
                        || !(diameter > 0) || !(diameter < float.PositiveInfinity)
                        || !(reefDiameter > 0) || !(reefDiameter < float.PositiveInfinity)
                        || !(clock >= 0) || !(clock < double.PositiveInfinity))
                    throw new InvalidOperationException("unsupported native area, time or canopy count");
                State = state; Count = count; Clock = clock;
                // The configured diameter covers the whole cluster; each member gets an equal share of its area.
                Radius = diameter / (2f * (float)Math.Sqrt(count));
                if (Radius < MinRadius || Radius > MaxRadius)
                    throw new InvalidOperationException("native canopy radius is outside supported range");
                // The reef diameter as a fraction of the full diameter, clamped to 0.005–0.999.
                Reef = Math.Max(0.005f, Math.Min(0.999f, reefDiameter / diameter));
                deployedArea = Math.PI * diameter * diameter / 4;
                // Square root of the deployed area fraction, capped at 1: a quarter of the full
                // cluster area gives 0.5.
                Fill = (float)Math.Sqrt(Math.Min(1.0, area / deployedArea));
                // Kevlar material, matched in any letter case, marks a drogue just as the hint
                // does.
                Drogue = drogueHint || string.Equals(material, "Kevlar", StringComparison.OrdinalIgnoreCase);
            }
            /// <summary>
            /// Keeps the geometry and its full-cluster area, and replaces only phase, area and
            /// clock.
            /// </summary>
            internal Sample(Sample geometry, Phase state, double area, double clock) {
                if (!(area >= 0) || !(area < double.PositiveInfinity)
                        || !(clock >= 0) || !(clock < double.PositiveInfinity))
                    throw new InvalidOperationException("invalid native area or time");
                State = state; Count = geometry.Count; Radius = geometry.Radius;
                Reef = geometry.Reef; Drogue = geometry.Drogue;
                deployedArea = geometry.deployedArea; Clock = clock;
                Fill = (float)Math.Sqrt(Math.Min(1.0, area / deployedArea));
            }
            internal bool Active { get { return State == Phase.Reefed || State == Phase.Low || State == Phase.Full; } }
        }

        internal sealed class Binding {
            const BindingFlags Public = BindingFlags.Public | BindingFlags.Instance;
            const BindingFlags Any = Public | BindingFlags.NonPublic;
            readonly FieldInfo list, current, diameter, reef, count, material, name, capName,
                baseName, clock, chuteTransform, capTransform;
            readonly PropertyInfo state;
            readonly int packed, none, reefed, low, full, cut;
            internal static bool IsRealModule(PartModule m) {
                // Matched by full type name, so the module's type is never referenced directly.
                return m && m.GetType().FullName == "RealChute.RealChuteModule";
            }
            /// <summary>
            /// An optional field that is missing gives null, but one that is present with an
            /// incompatible type still throws.
            /// </summary>
            static FieldInfo Field(Type t, string n, Type f, BindingFlags flags, bool optional = false) {
                FieldInfo x = t.GetField(n, flags);
                if (x == null && optional) return null;
                if (x == null || !f.IsAssignableFrom(x.FieldType))
                    throw new InvalidOperationException("RealChute API field " + n + " is not supported");
                return x;
            }
            /// <summary>
            /// Case-sensitive lookup; a missing enum name throws.
            /// </summary>
            static int Code(Type t, string word) { return Convert.ToInt32(Enum.Parse(t, word, false)); }
            internal Binding(PartModule module) {
                if (!IsRealModule(module)) throw new InvalidOperationException("native RealChute module not found");
                // Requires a public IList field whose single generic argument is the parachute
                // type.
                list = Field(module.GetType(), "parachutes", typeof(IList), Public);
                Type[] arguments = list.FieldType.GetGenericArguments();
                if (arguments.Length != 1 || arguments[0].FullName != "RealChute.Parachute") throw new InvalidOperationException("unsupported RealChute collection");
                Type p = arguments[0];
                // Enum codes are resolved by name here once, so ReadPhase compares plain integers.
                state = p.GetProperty("DeploymentState", Public);
                if (state == null || !state.CanRead || !state.PropertyType.IsEnum)
                    throw new InvalidOperationException("RealChute deployment state is not readable");
                Type enumType = state.PropertyType;
                // Both STOWED and NONE read as Stowed.
                packed = Code(enumType, "STOWED"); none = Code(enumType, "NONE");
                reefed = Code(enumType, "PREDEPLOYED"); low = Code(enumType, "LOWDEPLOYED");
                full = Code(enumType, "DEPLOYED"); cut = Code(enumType, "CUT");
                current = Field(p, "currentArea", typeof(double), Public);
                diameter = Field(p, "deployedDiameter", typeof(float), Public);
                reef = Field(p, "preDeployedDiameter", typeof(float), Public);
                // canopyCount and baseParachuteName are optional; a missing count means one
                // canopy.
                count = Field(p, "canopyCount", typeof(int), Public, true);
                material = Field(p, "material", typeof(string), Public);
                name = Field(p, "parachuteName", typeof(string), Public); capName = Field(p, "capName", typeof(string), Public);
                baseName = Field(p, "baseParachuteName", typeof(string), Public, true);
                clock = Field(p, "time", typeof(double), Public);
                // Optional direct references to the canopy and cap transforms.
                chuteTransform = Field(p, "parachute", typeof(Transform), Any, true);
                capTransform = Field(p, "cap", typeof(Transform), Any, true);
            }
            internal IList Records(PartModule m) { return (IList)list.GetValue(m); }
            internal string Name(object native) { return (string)name.GetValue(native); }
            // Prefer the direct transform, then the configured name, then the base name.
            internal Transform Canopy(Part part, object native) {
                Transform x = chuteTransform == null ? null : chuteTransform.GetValue(native) as Transform;
                if (x) return x;
                string target = Name(native);
                // An empty name, or one that finds no transform, falls through to the base name;
                // the result may still be null.
                x = string.IsNullOrEmpty(target) ? null : part.FindModelTransform(target);
                if (!x && baseName != null) {
                    target = (string)baseName.GetValue(native);
                    if (!string.IsNullOrEmpty(target)) x = part.FindModelTransform(target);
                }
                return x;
            }
            /// <summary>
            /// Follows the same order for the cap, without a base-name fallback.
            /// </summary>
            internal Transform Cover(Part part, object native) {
                Transform x = capTransform == null ? null : capTransform.GetValue(native) as Transform;
                if (x) return x;
                string target = (string)capName.GetValue(native);
                return string.IsNullOrEmpty(target) ? null : part.FindModelTransform(target);
            }
            internal Phase ReadPhase(object native) {
                // Values that match no resolved code throw.
                int value = Convert.ToInt32(state.GetValue(native, null));
                if (value == packed || value == none) return Phase.Stowed;
                if (value == reefed) return Phase.Reefed;
                if (value == low) return Phase.Low;
                if (value == full) return Phase.Full;
                if (value == cut) return Phase.Cut;
                throw new InvalidOperationException("unknown RealChute deployment state");
            }
            /// <summary>
            /// Builds a stowed sample with zero area and clock that serves as the geometry for
            /// later reads; bad sizes or counts throw here.
            /// </summary>
            internal Sample Geometry(object native, bool drogueHint) {
                return new Sample(Phase.Stowed, 0, (float)diameter.GetValue(native),
                    (float)reef.GetValue(native), count == null ? 1 : (int)count.GetValue(native),
                    (string)material.GetValue(native), Name(native), 0, drogueHint);
            }
            internal Sample ReadActive(object native, Sample geometry, Phase phase) {
                // A cut canopy gets zero area and clock without reading the native fields.
                if (phase == Phase.Cut) return new Sample(geometry, phase, 0, 0);
                // Area and clock must be finite and non-negative, or the copying constructor
                // throws.
                return new Sample(geometry, phase, (double)current.GetValue(native),
                    (double)clock.GetValue(native));
            }
        }
    }
}
