/*
 * Keeps the parachute's simulated points, rope segments and cloth triangles out of nearby
 * colliders, and turns each accepted contact into a capped impulse on the body that was hit.
 * Prepare runs first each step. It bounds all 648 points, gathers colliders from one overlap box
 * plus a cached set of the vessel's own hull colliders, and records the skins, owner speed and
 * reaction allowance. Resolve, ResolveSpan, ResolvePanels and ProtectVisual then test only those
 * candidates, trying swept rays before penetration queries. Each query calls Spend, and each
 * reaction is applied at once, held in a validated substep, or queued until CommitDrogueReactions.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
namespace physicschute
{
    /// <summary>
    /// The overlap and candidates scratch arrays grow in place and are reused. The seen set stops a
    /// collider that is found by both the overlap and the hull cache from becoming two candidates.
    /// </summary>
    internal sealed class Contacts:ICableContact,IContact,IFabricContact,IContactFrame,IContactTransaction,IDisposable{Collider[]overlap=new Collider[24];Candidate[]candidates=new Candidate[24];readonly HashSet<Collider>seen=new HashSet<Collider>();
/// <summary>
/// In drogue mode, Prepare throws once 257 overlap slots fill or 96 candidates exist. In main mode
/// the overlap buffer doubles from 24 up to 1536, at most 384 candidates are kept, and 120000 work
/// units are allowed between resets of mainWork.
/// </summary>
const int DrogueOverlapCapacity=257,DrogueCandidateLimit=96,MainOverlapCapacity=1536,MainCandidateLimit=384,MainQueryBudget=120000;
/// <summary>
/// While limitedDrogue is set, Spend charges the slice, overlap growth throws, and reactions queue
/// in deferred, with entries 0 to pending.Count-1 in use.
/// </summary>
int mainWork;bool limitedDrogue;DrogueWorkSlice limit;DrogueDeferredCounter pending;DeferredImpulse[]deferred;
readonly List<TentativeImpulse>substepImpulses=new List<TentativeImpulse>(16);
/// <summary>
/// Reaction impulse already spent on each body since Prepare. It is passed to
/// CableContactMath.Budget so repeated hits on one body share a limit.
/// </summary>
readonly Dictionary<Rigidbody,float>reactiveBodyUsage=new Dictionary<Rigidbody,float>(8);
readonly List<Collider>hullCache=new List<Collider>(32),partScan=new List<Collider>(32);
/// <summary>
/// Colliders of the mount part itself. Candidates built from them get Socket set, so points close
/// to the anchor ignore them.
/// </summary>
readonly HashSet<Collider>mountHull=new HashSet<Collider>();
/// <summary>
/// Indices into candidates whose padded bounds reach the cloth box. ResolvePanels and ProtectVisual
/// look only at these.
/// </summary>
readonly List<int>panelHull=new List<int>(16);
readonly List<Candidate>visualHull=new List<Candidate>(16);
Vector3[]visualStart=Array.Empty<Vector3>();
bool validatingSubstep,react;int contactCountAtStart,count;
/// <summary>
/// allowance is the total impulse magnitude still available for reactions this step; each reaction
/// subtracts its own magnitude.
/// </summary>
Vector3 origin,ownerSpeed,stepTravel;Vessel contactVessel;Rigidbody contactBody;float allowance,skin,ropeSkin,anchorClearanceSq;
/// <summary>
/// hullRefresh counts down by dt. The hull cache is rebuilt when it runs out or when the mount,
/// parent or root part changes.
/// </summary>
Part hullMount,hullParent,hullRoot;float hullRefresh;GameObject probeObject;SphereCollider probe;
/// <summary>
/// Virtual mass Resolve uses for points at index 480 and above; cloth points use a larger literal.
/// </summary>
const float RopeNodeMass=1.8e-5f;
/// <summary>
/// Fractions along the segment from a to b. The far end is tested first, then the quarter, middle
/// and three-quarter points.
/// </summary>
static readonly float[]SpanProbes={1f,.25f,.5f,.75f};
static readonly Vector3[]HullAxes={Vector3.right,Vector3.left,Vector3.up,Vector3.down,Vector3.forward,Vector3.back};
/// <summary>
/// Barycentric weights for the three edge midpoints and the centroid of a triangle.
/// </summary>
static readonly float[,]PanelProbes={{.5f,.5f,0f},{.5f,0f,.5f},{0f,.5f,.5f},{1f/3,1f/3,1f/3}};
internal int CandidateCount=>count;internal int RayQueries{get;private set;}internal int PenetrationQueries{get;private set;}
internal int ClosestQueries{get;private set;}
internal int AcceptedContacts{get;private set;}
/// <summary>
/// True once any contact has been accepted since BeginValidatedSubstep recorded the count.
/// </summary>
public bool HadCorrections=>AcceptedContacts!=contactCountAtStart;
/// <summary>
/// Only one substep can be open, because it uses a single impulse list and a single start count.
/// </summary>
public void BeginValidatedSubstep(){if(validatingSubstep)throw new InvalidOperationException("nested contact validation");
substepImpulses.Clear();contactCountAtStart=AcceptedContacts;validatingSubstep=true;}
/// <summary>
/// Kept impulses are published in the order recorded. Rejected ones are undone newest first, so a
/// body hit twice ends with the usage it had before its first tentative hit.
/// </summary>
public void EndValidatedSubstep(bool keep){validatingSubstep=false;try{if(keep)for(int i=0;i<substepImpulses.Count;i++){TentativeImpulse item
=substepImpulses[i];PublishReaction(item.Impulse,item.Spent);}
// Rejected work returns only the spending it added; earlier usage per body is restored.
else for(int i=substepImpulses.Count-1;i>=0;i--){TentativeImpulse item=substepImpulses[i];allowance+=item.Spent;
if(item.PreviouslyUsed>0)reactiveBodyUsage[item.Impulse.Body]=item.PreviouslyUsed;else reactiveBodyUsage.Remove(item.Impulse.Body);}}finally{substepImpulses.Clear();}}
/// <summary>
/// Grows the overlap buffer once to 257 slots. Since a full buffer throws, at most 256 colliders
/// come back per query. Any leftover queued impulses are cleared.
/// </summary>
internal void BeginDrogueTick(DrogueWorkSlice work){limitedDrogue=true;limit=work;
if(overlap.Length<DrogueOverlapCapacity)Array.Resize(ref overlap,DrogueOverlapCapacity);
if(deferred==null)deferred=new DeferredImpulse[256];
if(pending.Count!=0)Array.Clear(deferred,0,pending.Count);pending=default(DrogueDeferredCounter);}
internal void SetDrogueVisualBudget(DrogueWorkSlice work){limit=work;}
/// <summary>
/// Applies queued impulses and skips bodies that were destroyed or became kinematic. The queue is
/// cleared even if applying throws.
/// </summary>
internal void CommitDrogueReactions(){if(!limitedDrogue)return;int n=pending.Count;try{
for(int i=0;i<n;i++){DeferredImpulse d=deferred[i];if(d.Body&&!d.Body.isKinematic)d.Body.AddForceAtPosition(d.Impulse,d.Point,ForceMode.Impulse);}}
finally{Array.Clear(deferred,0,n);pending=default(DrogueDeferredCounter);}}
/// <summary>
/// In main mode the check happens before adding, so mainWork cannot go past 120000.
/// </summary>
internal void BeginMainVisualFrame(){mainWork=0;}void Spend(int units){if(limitedDrogue){limit.Charge(units);return;}
if(units>MainQueryBudget-mainWork)throw new InvalidOperationException("main-fallback/collision query budget");mainWork+=units;}
/// <summary>
/// Example: with Radius 4, skin is 0.036 and ropeSkin is 0.014. Clearance would be 0.1, so it is
/// clamped to 0.12, giving anchorClearanceSq 0.0144. A body of mass 0.1 allows 0.055 of impulse;
/// from about 0.27 upward the cap of 0.15 applies.
/// </summary>
public void Prepare(IChutePhysics c, Vector3 anchor, Rigidbody rb, float dt, bool transfer,Vector3 travel, Part mountPart, bool onGround){mainWork=0;origin=anchor;react=transfer;ownerSpeed=rb?rb.GetPointVelocity(anchor):Vector3.zero;RayQueries=PenetrationQueries=ClosestQueries=AcceptedContacts=0;contactVessel=mountPart?mountPart.vessel:null;contactBody=rb;allowance=rb?Mathf.Min(.15f,Mathf.Max(0,rb.mass*.55f)):.04f;reactiveBodyUsage.Clear();skin=Mathf.Clamp(c.Radius*.009f,.015f,.065f);ropeSkin=Mathf.Clamp(c.Radius*.0035f,.012f,.028f);
float clearance=Mathf.Clamp(c.Radius*.025f,.12f,.24f);anchorClearanceSq=clearance*clearance;
// total covers all 648 points; fluid covers only the first 480, which are the cloth points.
Bounds total=new Bounds(anchor,Vector3.zero),fluid=new Bounds(anchor+Convert3.U(c.P[0]),Vector3.zero);var p=c.P;
for(int i=0;i<Cloth.Count;i++){
var w=anchor+Convert3.U(p[i]);total.Encapsulate(w);if(i<Cloth.N)fluid.Encapsulate(w);}
// Each box also covers its copy shifted back by travel, so the start of every sweep lies inside.
// Then it is padded. With dt 0.02 and Radius 4, the travel term is min(8, 0.96) × 2 = 1.92, plus
// five skins.
var trail=new Bounds(fluid.center-travel,fluid.size);fluid.Encapsulate(trail);fluid.Expand(skin*5+Mathf.Min(8,dt*c.Radius*12)*2);
var hull=new Bounds(total.center-travel,total.size);total.Encapsulate(hull);total.Expand(skin*4+Mathf.Min(8,dt*c.Radius*12)*2);
RefreshHullCache(mountPart,dt);Array.Clear(candidates,0,count);count=0;seen.Clear();panelHull.Clear();activeHull.Clear();visualHull.Clear();
// A result that fills the buffer may be cut short, so the buffer grows and the query is run again.
// Hull cache colliders are added afterwards so vessel parts count even when the overlap misses
// them.
for(;;){Spend(6);int n=Physics.OverlapBoxNonAlloc(total.center,total.extents,overlap,Quaternion.identity,~0,QueryTriggerInteraction.Ignore);
if(n<overlap.Length){for(int i=0;i<n;i++)AppendCandidate(overlap[i],total,fluid);
Array.Clear(overlap,0,n);for(int i=0;i<hullCache.Count;i++)AppendCandidate(hullCache[i],total,fluid);break;}
// Never resize the overlap scratch past its bounded drogue or main capacity.
if(limitedDrogue)throw new InvalidOperationException("drogue-fallback/overlap buffer saturation");
if(overlap.Length>=MainOverlapCapacity)throw new InvalidOperationException("main-fallback/overlap buffer saturation");
Array.Resize(ref overlap,Math.Min(MainOverlapCapacity,overlap.Length*2));}}
/// <summary>
/// The work is charged before the usable and duplicate checks, so rejected colliders still count
/// against the budget.
/// </summary>
void AppendCandidate(Collider c,Bounds total,Bounds fluid){Spend(2);if(!Usable(c)||!seen.Add(c))return;bool isHull=hullSet.Contains(c);
var b=c.bounds;b.Expand((isHull?3f:2f)*skin+.0004f);if(!total.Intersects(b))return;
if(limitedDrogue&&count>=DrogueCandidateLimit)throw new InvalidOperationException("drogue-fallback/local solid candidate budget");
if(!limitedDrogue&&count>=MainCandidateLimit)throw new InvalidOperationException("main-fallback/local solid candidate budget");
// Convex shapes can use ClosestPoint and the six axis rays in TryPenetration; other shapes rely on
// ComputePenetration alone.
if(count==candidates.Length)Array.Resize(ref candidates,candidates.Length*2);var t=c.transform;var body=c.attachedRigidbody;var mesh=c as MeshCollider;
bool convex=c is BoxCollider||c is SphereCollider||c is CapsuleCollider||(mesh&&mesh.convex);
// The pose is captured here and passed to ComputePenetration, so later tests use the collider pose
// as it was at Prepare.
candidates[count]=new Candidate{Collider=c,Body=body,Bounds=b,Volume=new ContactVolume(Convert3.V3(b.min),Convert3.V3(b.max)),Position=t.position,Rotation=t.rotation,Shared=SharesFrame(c,body),Socket=mountHull.Contains(c),Convex=convex};
if(isHull)activeHull.Add(c);if(fluid.Intersects(b))panelHull.Add(count);count++;}
public void SetStepTravel(V travel){stepTravel=Convert3.U(travel);}
/// <summary>
/// A shared collider moves with the owner, either because it is on the same rigidbody or on a part
/// of the same vessel. Terrain is never shared.
/// </summary>
bool SharesFrame(Collider c,Rigidbody body){if(!contactVessel||!c||c is TerrainCollider)return false;
if(contactBody&&body==contactBody)return true;Part p = c.GetComponentInParent<Part>();return p&&p.vessel==contactVessel;}
Vector3 ContactTravel(bool shared,Vector3 travel){return shared?travel:Vector3.zero;}
/// <summary>
/// Example: the owner and the other body are at rest and v is (2,-3,0) against an upward normal.
/// Then gap is 3, the tangent part is clamped to 0.78, imp is (-0.78,3,0) and v becomes (1.22,0,0).
/// </summary>
public void Resolve(int index,V previous,ref V p,ref V speed){if(count==0)return;Vector3 w=origin+Convert3.U(p),old=origin+Convert3.U(previous),v=Convert3.U(speed);bool changed=false;
bool socket=index>=Cloth.N;Vector3 lineTravel=old+stepTravel;V fat=Convert3.V3(lineTravel),thin=Convert3.V3(old),mw=Convert3.V3(w);
// Shared colliders moved with the owner during the step, so the start point is shifted by
// stepTravel before the box and sweep tests.
for(int i=0;i<count;i++){ref Candidate c=ref candidates[i];if(!c.Volume.BoxOverlap(mw,c.Shared?fat:thin)) continue;if(socket&&InSocket(ref c,w))continue;Vector3 From=c.Shared?lineTravel:old,n,q;
// A swept hit is used only when it leaves positive barrier depth. The point is then placed one
// skin off the surface.
RaycastHit h;if(Sweep(ref c,From,w,skin,out h)&&
ContactVolume.PositiveBarrierDepth(Convert3.V3(w),Convert3.V3(h.point),Convert3.V3(h.normal),skin)){n=h.normal;q=h.point+n*skin;}else{
if(!TryPenetration(ref c,w,skin,out n,out q))continue;}
// The socket test is repeated at the corrected point, because the push-out may move a rope node
// into the anchor clearance.
if(socket&&InSocket(ref c,q))continue;Rigidbody other=c.Body;Vector3 otherSpeed=other?other.GetPointVelocity(q):Vector3.zero,ca=otherSpeed-ownerSpeed;
float gap=Mathf.Max(0,Vector3.Dot(ca-v,n));Vector3 tan=Vector3.ProjectOnPlane(v-ca,n),imp=n*gap-Vector3.ClampMagnitude(tan,.26f*gap);
// Later candidates are tested from the corrected point, and the resulting speed is capped at 65.
changed=true;AcceptedContacts++;w=q;v=Vector3.ClampMagnitude(v+imp,65);mw=Convert3.V3(w);ReactContact(other,q,imp,c.Shared,socket?RopeNodeMass:4.7e-5f);}
if(changed){p=Convert3.V3(w-origin);speed=Convert3.V3(v);}}
// Rays are charged only after the linear segment filter passes.
bool Ray(ref Candidate c,Ray ray,float length,out RaycastHit hit){Spend(1);RayQueries++;return c.Collider.Raycast(ray,out hit,length);}
/// <summary>
/// Rays are cast only for moves longer than 1e-5 whose segment touches the candidate volume. The
/// ray runs one radius past the end point so a surface just beyond it still counts.
/// </summary>
bool Sweep(ref Candidate c,Vector3 from,Vector3 to,float radius,out RaycastHit hit){var v=to-from;float lsq=v.sqrMagnitude;if(lsq>1e-10f&&c.Volume.Segment(Convert3.V3(from),Convert3.V3(to))){float l=Mathf.Sqrt(lsq);return Ray(ref c,new Ray(from,v/l),l+radius,out hit);}hit=default(RaycastHit);return false;}
bool InSocket(ref Candidate c,Vector3 p){return c.Socket&&(p-origin).sqrMagnitude<anchorClearanceSq;}
        /// <summary>
        /// A negative a means only end b is moved; pA and vA are left as they were.
        /// </summary>
        public void ResolveSpan(int span,int a,int b,V oldA,V oldB,ref V pA,ref V pB,ref V vA,ref V vB){if(count==0||b<0)return;Vector3 oa=origin+Convert3.U(oldA),ob=origin+Convert3.U(oldB),a0=origin+Convert3.U(pA),b0=origin+Convert3.U(pB);
Vector3 va=Convert3.U(vA),vb=Convert3.U(vB);bool changed=false;Vector3 oldLo=Vector3.Min(a0,b0),oldHi=Vector3.Max(a0,b0);
SweepBounds disp=new SweepBounds(),stat=new SweepBounds();
// Each kind of swept box is built lazily, once per candidate loop, and is marked invalid after a
// correction moves the ends.
for(int ci=0;ci<count;ci++){ref Candidate c=ref candidates[ci];Vector3 A,B;if(c.Shared){if(!disp.Valid)disp.ForCable(oa,ob,stepTravel,oldLo,oldHi);if(!c.Volume.Intersects(disp.Low,disp.High))continue;A=disp.A;B=disp.B;}else{if(!stat.Valid)stat.ForCable(oa,ob,Vector3.zero,oldLo,oldHi);if(!c.Volume.Intersects(stat.Low,stat.High))continue;A=stat.A;B=stat.B;}
Vector3 bn=Vector3.zero,bp=Vector3.zero;float best=0,bw=1;
// Each probe sweeps from its interpolated earlier position to its current one. Only the deepest
// penetration across the probes is kept.
for(int pi=0;pi<SpanProbes.Length;pi++){float probeWeight=SpanProbes[pi];Vector3 p=Vector3.LerpUnclamped(a0,b0,probeWeight),old=Vector3.LerpUnclamped(A,B,probeWeight);
if(c.Volume.BoxOverlap(Convert3.V3(p),Convert3.V3(old))&&!InSocket(ref c,p)){
RaycastHit hit;if(Sweep(ref c,old,p,ropeSkin,out hit)&&!InSocket(ref c,hit.point)){var d=ropeSkin-Vector3.Dot(p-hit.point,hit.normal);if(d>best){best=d;bn=hit.normal;bp=hit.point;bw=probeWeight;}}else{Vector3 n,q;if(TryPenetration(ref c,p,ropeSkin,out n,out q)){var d=Vector3.Dot(q-p,n);if(d>best){best=d;bn=n;bp=q-n*ropeSkin;bw=probeWeight;}}}
}}
// If no probe found depth but the segment still crosses the box, rays along the segment in both
// directions catch a solid lying between the probes.
if(best<=0&&c.Volume.BoxOverlap(Convert3.V3(a0),Convert3.V3(b0))){bool hit=Sweep(ref c,a0,b0,0,out var h)&&
!InSocket(ref c,h.point);
if(!hit)hit=Sweep(ref c,b0,a0,0,out h)&&!InSocket(ref c,h.point);
if(hit){Vector3 lineDirection=b0-a0;float weight=lineDirection.sqrMagnitude>1.0e-9f?Mathf.Clamp01(
Vector3.Dot(h.point-a0,lineDirection)/lineDirection.sqrMagnitude):.5f;
float penetrationA=ropeSkin-Vector3.Dot(a0-h.point,h.normal),penetrationB=ropeSkin-
Vector3.Dot(b0-h.point,h.normal);
// Example: a hit at the middle gives weight 0.5. If end a is deeper, the weight becomes max(0.12,
// 0.25) = 0.25; otherwise it becomes min(1, 0.75) = 0.75.
weight=a>=0&&penetrationA>penetrationB?Mathf.Max(.12f,weight*.5f):Mathf.Min(1,.5f+.5f*weight);
best=ropeSkin-Vector3.Dot(Vector3.LerpUnclamped(a0,b0,weight)-h.point,h.normal);
if(best>0){bn=h.normal;bp=h.point;bw=weight;}}}
// A zero normal means nothing was found.
if(best<=0||bn.sqrMagnitude<.5f)continue;
if(!CableContactMath.Weights(bw,a<0,out CableContactWeights lineWeights))continue;
// The shift is capped at 4. The bounds grow to include the moved ends so later candidates test the
// corrected segment.
Vector3 delta=bn*Mathf.Min(best,4);a0+=delta*lineWeights.A;b0+=delta*lineWeights.B;oldLo=Vector3.Min(oldLo,Vector3.Min(a0,b0));oldHi=Vector3.Max(oldHi,Vector3.Max(a0,b0));disp.Valid=stat.Valid=false;AcceptedContacts++;changed=true;Rigidbody other=c.Body;Vector3 otherSpeed=other?other.GetPointVelocity(bp):Vector3.zero;
            Vector3 ca=Vector3.LerpUnclamped(va,vb,bw)+ownerSpeed-otherSpeed;
            float push=Mathf.Max(0,-Vector3.Dot(ca,bn));
            Vector3 tan=Vector3.ProjectOnPlane(ca,bn),
            endpointImp=bn*push-Vector3.ClampMagnitude(tan,.36f*push);
            va+=endpointImp*lineWeights.A;vb+=endpointImp*lineWeights.B;
ReactContact(other,bp,endpointImp,c.Shared,RopeNodeMass*lineWeights.InvMass);}
if(!changed)return;if(a>=0){pA=Convert3.V3(a0-origin);vA=Convert3.V3(va);}
pB=Convert3.V3(b0-origin);vB=Convert3.V3(vb);}
/// <summary>
/// In drogue mode, shared contacts produce no reaction. The impulse points against the velocity
/// change, scaled by the virtual mass and clamped to this body's budget.
/// </summary>
void ReactContact(Rigidbody other,Vector3 point,Vector3 change,bool shared,float virtualMass){
if(!react||allowance<=0||!other||other.isKinematic||change.sqrMagnitude<1.0e-7f||limitedDrogue&&shared)
return;
float previous;
reactiveBodyUsage.TryGetValue(other,out previous);
float bodyAllowance=CableContactMath.Budget(allowance,other.mass,previous);
if(bodyAllowance<=0)return;
Vector3 impulse=Vector3.ClampMagnitude(-change*virtualMass,bodyAllowance);
float spent=impulse.magnitude;
// Written as negated comparisons so NaN or infinite values also return early.
if(!(point.sqrMagnitude<1e16f)||!(impulse.sqrMagnitude<1f)||!(spent>0))return;
allowance-=spent;reactiveBodyUsage[other]=previous+spent;
DeferredImpulse item=new DeferredImpulse{Body=other,Point=point,Impulse=impulse};
if(validatingSubstep)
substepImpulses.Add(new TentativeImpulse{Impulse=item,PreviouslyUsed=previous,Spent=spent});
else PublishReaction(item,spent);}
/// <summary>
/// In drogue mode, the impulse is queued and its spend is counted by pending; otherwise it is
/// applied now.
/// </summary>
void PublishReaction(DeferredImpulse item,float spent){if(limitedDrogue){int n=pending.Count;pending.Add(spent);deferred[n]=item;}
else if(item.Body && ! item.Body.isKinematic)item.Body.AddForceAtPosition(item.Impulse,item.Point,ForceMode.Impulse);}
static bool Usable(Collider c){return c&&c.enabled&&!c.isTrigger&&c.gameObject.activeInHierarchy;}

        public int HullCandidateCount=>activeHull.Count;public int PanelCandidateCount=>panelHull.Count;
        public void Dispose(){if(probeObject) UnityEngine.Object.Destroy(probeObject);probeObject=null;probe=null;
        hullCache.Clear();hullSet.Clear();activeHull.Clear();mountHull.Clear();panelHull.Clear();visualHull.Clear();}
        /// <summary>
        /// Rebuilds at most every 0.35 s unless the mount, parent or root changes. Reads origin, so
        /// Prepare sets it before calling this.
        /// </summary>
        void RefreshHullCache(Part mount,float dt){Part parent=mount?mount.parent:null,root=mount&&mount.vessel? mount.vessel.rootPart:null;
        hullRefresh-=dt;
if(hullRefresh>0 && mount==hullMount && parent==hullParent && root==hullRoot)return;
        hullMount=mount;hullParent=parent;hullRoot=root;hullRefresh=.35f;
        hullCache.Clear();hullSet.Clear();mountHull.Clear();AddPartHull(mount);AddPartHull(parent);
        if(parent) AddPartHull(parent.parent);AddPartHull(root);
        // Only in main mode: parts within 6 m of the anchor that list ModuleCommand are added too.
        if(!limitedDrogue&&mount&&mount.vessel) foreach(Part p in mount.vessel.parts)
        if(p&&(p.transform.position-origin).sqrMagnitude<36&&p.Modules.Contains("ModuleCommand")) AddPartHull(p);}
        /// <summary>
        /// Charges one unit per child collider. It keeps only colliders whose nearest Part is p
        /// itself, so colliders of child parts are left out.
        /// </summary>
        void AddPartHull(Part p){if(!p)return;partScan.Clear();p.GetComponentsInChildren(false,partScan);Spend(Math.Max(1,partScan.Count));
foreach(Collider c in partScan)if(Usable(c)&&!(c is TerrainCollider)&&!(c is WheelCollider)&&!hullSet.Contains(c)&&c.GetComponentInParent<Part>()==p)
{hullSet.Add(c);hullCache.Add(c);if(p==hullMount)mountHull.Add(c);}}
/// <summary>
/// Points outside the padded volume return false at once. For convex shapes, a point within radius
/// of the surface is pushed to radius + 0.002 from the closest point; one farther out is not
/// touching.
/// </summary>
bool TryPenetration(ref Candidate c,Vector3 p,float radius,out Vector3 normal,out Vector3 corrected){normal=default(Vector3);corrected=p;if(!c.Volume.Contains(Convert3.V3(p)))return false;
float d;if(c.Convex){Spend(1);ClosestQueries++;Vector3 cp=c.Collider.ClosestPoint(p),v=p-cp;float l=v.sqrMagnitude;if(l>1e-10f){if(l>=radius*radius)return false;normal=v/Mathf.Sqrt(l);corrected=cp+normal*(radius+.002f);return true;}}
        // The query sphere is created lazily, hidden and disabled, so it only serves
        // ComputePenetration.
        if(!probe){probeObject=new GameObject("physicschute query shape");probeObject.hideFlags=HideFlags.HideAndDontSave;probe=probeObject.AddComponent<SphereCollider>();probe.enabled=false;}
        if(probe.radius!=radius)probe.radius=radius;
        // Accepts depths between 1e-6 and 12 with a usable normal, and moves the point out by that
        // depth plus 0.002.
        Spend(2);PenetrationQueries++;if(Physics.ComputePenetration(probe,p,Quaternion.identity,c.Collider,c.Position,c.Rotation,out normal,out d)&&d>1e-6f&&d<12&&normal.sqrMagnitude>.5f){corrected=p+normal*(d+.002f);return true;}
        if(!c.Convex)return false;
        // diag puts every ray origin outside the padded bounds. The nearest exit found among the
        // six axis rays wins.
        float diag=2*c.Bounds.extents.magnitude+radius+.2f,best=float.PositiveInfinity;
        for(int a=0;a<6;a++){Vector3 dir=HullAxes[a];RaycastHit h;if(Ray(ref c,new Ray(p+dir*diag,-dir),diag+radius,out h)){float v=(h.point+h.normal*radius-p).sqrMagnitude;if(v<best){best=v;normal=h.normal;corrected=h.point+normal*(radius+.002f);}}}
        return best<float.PositiveInfinity;}
        /// <summary>
        /// Rows 1 to 9 and 48 columns that wrap around give two triangles per cell with the row
        /// below, 864 in all, indexing points 0 to 479.
        /// </summary>
        public void ResolvePanels(V[]p,V[]old,V[]velocity,V travel){if(panelHull.Count==0)return;Vector3 owner=Convert3.U(travel);
        for(int row=1;row<10;row++)for(int column=0;column<48;column++){
        int i=row*48+column,j=row*48+(column+1)%48,k=i-48;
        Panel(p,old,velocity,owner,i,j,k);Panel(p,old,velocity,owner,j,j-48,k);}}
/// <summary>
/// Refreshes the panel candidates with current collider poses. It moves a vertex only if the result
/// stays within hardSeparation of where the vertex started; with skin 0.036 that distance is 0.224.
/// </summary>
internal void ProtectVisual(Vector3[]vertices,int clothCount,Vector3 anchor){if(panelHull.Count==0||clothCount==0)return;if(visualStart.Length<clothCount)visualStart=new Vector3[clothCount];
Array.Copy(vertices,visualStart,clothCount);float hardSeparation=.08f+4*skin,locality=hardSeparation*hardSeparation;Vector3 packetLo=vertices[0]+anchor,packetHi=packetLo;
for(int i=1;i<clothCount;i++){Vector3 v=vertices[i]+anchor;packetLo=Vector3.Min(packetLo,v);packetHi=Vector3.Max(packetHi,v);}
// The Candidate is copied, so the refreshed bounds and pose go into visualHull without changing
// the candidates array.
visualHull.Clear();for(int slot=0;slot<panelHull.Count;slot++){Candidate c=candidates[panelHull[slot]];Spend(2);if(!Usable(c.Collider))continue;var b=c.Collider.bounds;b.Expand(2*skin+.0004f);c.Volume=new ContactVolume(Convert3.V3(b.min),Convert3.V3(b.max));c.Bounds=b;var t=c.Collider.transform;c.Position=t.position;c.Rotation=t.rotation;visualHull.Add(c);}
for(int slot=0;slot<visualHull.Count;slot++){Candidate c=visualHull[slot];if(!c.Volume.Intersects(Convert3.V3(packetLo),Convert3.V3(packetHi)))continue;
for(int i=0;i<clothCount;i++){Vector3 w=anchor+vertices[i];
        if(TryPenetration(ref c,w,skin,out Vector3 normal,out Vector3 q)){Vector3 candidate=q-anchor;if((candidate-visualStart[i]).sqrMagnitude<=locality){vertices[i]=candidate;packetLo=Vector3.Min(packetLo,q);packetHi=Vector3.Max(packetHi,q);}}}}}
/// <summary>
/// True when all three current and all three shifted old coordinates lie on the same side of the
/// slab, so no motion between them can cross it.
/// </summary>
static bool MissSlab(float a,float b,float c,float da,float db,float dc,float delta,float lo,float hi)
{if(a<lo&&b<lo&&c<lo)return da+delta<lo&&db+delta<lo&&dc+delta<lo;
if(a>hi&&b>hi&&c>hi)return da+delta>hi&&db+delta>hi&&dc+delta>hi;return false;}
/// <summary>
/// Old positions are shifted back by travel to match the origin of this step.
/// </summary>
void Panel(V[]p,V[]old,V[]v,Vector3 travel,int a,int b,int c){Vector3 x=origin+Convert3.U(p[a]),y=origin+Convert3.U(p[b]),z=origin+Convert3.U(p[c]),ox=origin+Convert3.U(old[a])-travel,oy=origin+Convert3.U(old[b])-travel,oz=origin+Convert3.U(old[c])-travel;
// With a single candidate, a cheap slab test on each axis can reject the triangle before any sweep
// bounds are built.
if(panelHull.Count==1){ref Candidate one=ref candidates[panelHull[0]];Vector3 fixedOffset=ContactTravel(one.Shared,travel);
V mn=one.Volume.Min,mx=one.Volume.Max;if(MissSlab(x.x,y.x,z.x,ox.x,oy.x,oz.x,fixedOffset.x,mn.x,mx.x)||
MissSlab(x.y,y.y,z.y,ox.y,oy.y,oz.y,fixedOffset.y,mn.y,mx.y)||MissSlab(x.z,y.z,z.z,ox.z,oy.z,oz.z,fixedOffset.z,mn.z,mx.z))return;}
Vector3 oldLo=Vector3.Min(Vector3.Min(ox,oy),oz),oldHi=Vector3.Max(Vector3.Max(ox,oy),oz),
newLo=Vector3.Min(Vector3.Min(x,y),z),newHi=Vector3.Max(Vector3.Max(x,y),z);
SweepBounds disp=new SweepBounds(),stat=new SweepBounds();
for(int slot=0;slot<panelHull.Count;slot++){ref Candidate solid=ref candidates[panelHull[slot]];
        Vector3 travelOffset=ContactTravel(solid.Shared,travel);
        if(solid.Shared){if(!disp.Valid)disp.ForPanel(oldLo,oldHi,travelOffset,newLo,newHi);
        if(!solid.Volume.Intersects(disp.Low,disp.High))continue;}else{
        if(!stat.Valid)stat.ForPanel(oldLo,oldHi,travelOffset,newLo,newHi);
        if(!solid.Volume.Intersects(stat.Low,stat.High))continue;}
float best=0,ba=0,bb=0,bc=0;
Vector3 bn=Vector3.zero,bw=default(Vector3);
for(int probe=0;probe<4;probe++){float a1=PanelProbes[probe,0],a2=PanelProbes[probe,1],a3=PanelProbes[probe,2];
Vector3 oldP=ox*a1+oy*a2+oz*a3+travelOffset,p0=x*a1+y*a2+z*a3;
if(!solid.Volume.BoxOverlap(Convert3.V3(oldP),Convert3.V3(p0)))continue;
        RaycastHit h;Vector3 normal,point;
        if(Sweep(ref solid,oldP,p0,skin,out h)&&ContactVolume.PositiveBarrierDepth(Convert3.V3(p0),Convert3.V3(h.point),Convert3.V3(h.normal),skin))
        {normal=h.normal;point=h.point+normal*skin;}else if(!TryPenetration(ref solid,p0,skin,out normal,out point))continue;
        float depth=Vector3.Dot(point-p0,normal);
if(depth>best){best=depth;bn=normal;bw=point;ba=a1;bb=a2;bc=a3;}}
if(best<=0)continue;AcceptedContacts++;
// Later panel samples must follow the earlier solid correction.
float inv=1/(ba*ba+bb*bb+bc*bc);Vector3 impulse=bn*(Mathf.Min(best,.55f)*inv);V ws=Convert3.V3(impulse),wn=Convert3.V3(bn);p[a]=p[a]+ws*ba;p[b]=p[b]+ws*bb;p[c]=p[c]+ws*bc;
x=origin+Convert3.U(p[a]);y=origin+Convert3.U(p[b]);z=origin+Convert3.U(p[c]);newLo=Vector3.Min(Vector3.Min(x,y),z);newHi=Vector3.Max(Vector3.Max(x,y),z);
// Only the weighted approach speed along the normal, relative to the solid, is removed. Separating
// motion is left as it is.
disp.Valid=stat.Valid=false;Vector3 otherSpeed=ownerSpeed-(solid.Body?solid.Body.GetPointVelocity(bw):Vector3.zero);float into=V.Dot(v[a]*ba+v[b]*bb+v[c]*bc+Convert3.V3(otherSpeed),wn);if(into<0){V dv=wn*(-into*inv);v[a]=v[a]+dv*ba;v[b]=v[b]+dv*bb;v[c]=v[c]+dv*bc;}}}
        /// <summary>
        /// Swept box for one candidate loop. ForCable also stores the shifted segment ends used as
        /// sweep starts.
        /// </summary>
        struct SweepBounds{internal bool Valid;internal V Low,High;internal Vector3 A,B;internal void ForCable(Vector3 a,Vector3 b,Vector3 delta,Vector3 lo,Vector3 hi)
{A=a+delta;B=b+delta;Low=Convert3.V3(Vector3.Min(lo,Vector3.Min(A,B)));High=Convert3.V3(Vector3.Max(hi,Vector3.Max(A,B)));Valid=true;}
internal void ForPanel(Vector3 a,Vector3 b,Vector3 delta,Vector3 lo,Vector3 hi){Low=Convert3.V3(Vector3.Min(lo,a+delta));High=Convert3.V3(Vector3.Max(hi,b+delta));Valid=true;}}
/// <summary>
/// Snapshot of one collider for this step, with padded bounds, pose, body, and shared, socket and
/// convex flags.
/// </summary>
struct Candidate{internal Collider Collider;internal Rigidbody Body;internal Bounds Bounds;internal ContactVolume Volume;
internal Vector3 Position;internal Quaternion Rotation;internal bool Shared,Socket,Convex;}
struct DeferredImpulse{internal Rigidbody Body;internal Vector3 Point,Impulse;}
struct TentativeImpulse{internal DeferredImpulse Impulse;internal float PreviouslyUsed,Spent;}
/// <summary>
/// hullSet holds every cached hull collider; activeHull holds those that became candidates in the
/// latest Prepare.
/// </summary>
readonly HashSet<Collider>hullSet=new HashSet<Collider>(),activeHull=new HashSet<Collider>();
}}
