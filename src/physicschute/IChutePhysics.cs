/*
 * Declares the cloth solver contract that the landed-pose save code reads, contact interfaces that
 * correct particle positions and velocities by reference, and flight-stage and cloth-mode enums.
 */
namespace physicschute {
internal interface IChutePhysics {
/// <summary>
/// SavedGround copies 648 points into P and Prev, so both need at least that length.
/// </summary>
V[] P { get; }
V[] Prev { get; }
float Radius { get; }
float Reef { get; }
float[] Shade { get; }
V Axis { get; }
V EjectionAxis { get; set; }
V MountSide { get; set; }
bool LidReleased { get; }
bool PayloadVisible { get; }
bool TiesReleased { get; }
bool IsPacked { get; }
float TiesElapsed { get; }
float LidElapsed { get; }
float Relaxed { get; }
float Area { get; }
float Fill { get; }
float Lines { get; }
float EjectAge { get; }
int RejectedContactSteps { get; }
V Anchor(int rope);
void Step(float dt, V flow, float density, V gravity, bool full, IContact contact, bool landed, GroundPlane ground, V travel);
void RestorePose(float age, bool landed);
void Weights(out float stowed, out float semi, out float deployed);
}
internal interface IContact {
/// <summary>
/// Takes a point index and its previous position, and may adjust the position and velocity in
/// place.
/// </summary>
void Resolve(int i, V previous, ref V p, ref V velocity);
}
internal interface IContactFrame:IContact {
void SetStepTravel(V travel);
}
internal interface IContactTransaction:IContact {
bool HadCorrections { get; }
void BeginValidatedSubstep();
void EndValidatedSubstep(bool keep);
}
internal interface IFabricContact:IContact {
void ResolvePanels(V[] p, V[] old, V[] velocity, V travel);
}
internal interface ICableContact:IContact {
void ResolveSpan(int span, int a, int b, V oldA, V oldB, ref V pA, ref V pB, ref V vA, ref V vB);
}
/// <summary>
/// Solvers passed to SavedGround must also implement this, because it casts to this interface
/// without checking.
/// </summary>
internal interface ILandedPose {
V[] Velocities { get; }
float Settled { set; }
}
internal enum FlightStage { Stowed, Active, Semi, Full, Cut }
internal enum ClothMode { Remove, Hold, Reefed, Full, Ground }
}
