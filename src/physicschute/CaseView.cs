/*
 * Replaces a stock parachute's case visuals with generated meshes. The constructor picks profile
 * numbers by part name and gathers the bounding-box corners of the stock case and cap renderers,
 * skipping the canopy, in part space. From these it derives an axis frame and elliptical radii,
 * then stacks rings and fastener fans into a shell mesh under root and a cap mesh under a child
 * object. Ring, Fastener and Body share the v, uv and tri buffers and previousRing, so each body's
 * rings go bottom to top and Body must flush them before the next body starts. SetOpen hides the
 * stock renderers and toggles the cap, and Dispose restores them and destroys what was built.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
namespace physicschute {
internal sealed class CaseView : IDisposable {
/// <summary>
/// One material shared by every instance; Shared creates it on first use.
/// </summary>
static Material material;
readonly List<Renderer> originals=new List<Renderer>();
readonly List<bool> enabledBefore=new List<bool>();
readonly List<Mesh> meshes=new List<Mesh>();
readonly List<Vector3> v=new List<Vector3>(2048);
readonly List<Vector2> uv=new List<Vector2>(2048);
readonly List<int> tri=new List<int>(10000);
GameObject root,cap;
Vector3 center,axis,right,forward;
float rx,rz,h;
int segments,ports;
float shoulder,taper,openY,crown,radialSquare;
int previousRing=-1;
const float Pi=3.14159265f;
/// <summary>
/// True when t is parent or lies beneath it; false when parent is null or destroyed.
/// </summary>
static bool Descends(Transform t,Transform parent) {return parent&&(t==parent||t.IsChildOf(parent));}
/// <summary>
/// Tries shaders in order and throws when the atlas or all three shaders are missing, so the
/// constructor fails before touching the part.
/// </summary>
static Material Shared() {
if (material) return material;
Texture2D atlas=GameDatabase.Instance.GetTexture("physicschute/Textures/case",false);
Shader shader=Shader.Find("KSP/Diffuse");
if (!shader) shader=Shader.Find("Standard");
if (!shader) shader=Shader.Find("Legacy Shaders/Diffuse");
if (!atlas||!shader) throw new InvalidOperationException("physicschute case atlas or shader unavailable");
material=new Material(shader){name="physicschute hardware 4K",mainTexture=atlas};
return material;
}
public CaseView(Part part,ModuleParachute stock) {
try {
Material mat=Shared();
Transform partTransform=part.transform;
Transform canopy=part.FindModelTransform(stock.canopyName),stockCap=part.FindModelTransform(stock.capName);
if (!canopy||canopy==partTransform||stockCap==partTransform) throw new InvalidOperationException("Original case or canopy transform missing");
string id=(part.partInfo==null?part.name:part.partInfo.name)??"";
bool radial;
switch(id) {
case "parachuteLarge":
radial=false;segments=64;ports=12;shoulder=0.190f;taper=0.19f;openY=0.760f;crown=0.540f;
break;
case "parachuteDrogue":
radial=false;segments=48;ports=8;shoulder=0.250f;taper=0.34f;openY=0.730f;crown=0.48f;
break;
case "parachuteRadial":
case "radialDrogue":
// Both radial variants share 40 segments and differ in the rest; radialSquare is set only here and
// stays 0 for the axial cases, so Radial gives a plain ellipse for them.
radial=true;segments=40;ports=id=="parachuteRadial"?8:6;shoulder=id=="parachuteRadial"?0.270f:0.220f;taper=id=="parachuteRadial"?0.19f:0.26f;openY=id=="parachuteRadial"?0.760f:0.730f;crown=id=="parachuteRadial"?0.28f:0.30f;radialSquare=id=="parachuteRadial"?0.34f:0.24f;
break;
case "parachuteSingle":
radial=false;segments=48;ports=8;shoulder=0.220f;taper=0.27f;openY=0.750f;crown=0.530f;
break;
default: throw new InvalidOperationException("Unknown stock chute case "+id);
}
List<Vector3> caseP=new List<Vector3>(),capP=new List<Vector3>();
foreach(MeshRenderer r in part.FindModelComponents<MeshRenderer>()) {
if(!r||Descends(r.transform,canopy))continue;
MeshFilter f=r.GetComponent<MeshFilter>();
if(!f||!f.sharedMesh)continue;
bool isCap=Descends(r.transform,stockCap);Bounds b=f.sharedMesh.bounds;
// The three low bits of i choose the sign per axis, so i=5 gives corner (+1,-1,+1).
for(int i=0;i<8;i++){
Vector3 q=new Vector3((i&1)==0?-1:1,(i&2)==0?-1:1,(i&4)==0?-1:1);
Vector3 p=part.transform.InverseTransformPoint(r.transform.TransformPoint(b.center+Vector3.Scale(b.extents,q)));
if(isCap)capP.Add(p);else caseP.Add(p);
}
// Each non-canopy renderer is kept with its prior enabled flag so Dispose can put it back.
originals.Add(r);enabledBefore.Add(r.enabled);
}
if(caseP.Count==0)throw new InvalidOperationException("No stock case mesh");
axis=Vector3.up;
// A radial case points from the case centre towards the cap centre; if they are within 1 cm
// (sqrMagnitude 0.0001) the axis stays up.
if(radial&&capP.Count>0){Vector3 d=Box(capP).center-Box(caseP).center;if(d.sqrMagnitude>0.0001f)axis=d.normalized;}
right=Vector3.ProjectOnPlane(Vector3.right,axis);
// If the axis is nearly along x, leaving a projection shorter than 0.2, forward is projected
// instead.
if(right.sqrMagnitude<0.04f)right=Vector3.ProjectOnPlane(Vector3.forward,axis);
right.Normalize();forward=Vector3.Cross(right,axis).normalized;
caseP.AddRange(capP);
Vector3 min=new Vector3(float.PositiveInfinity,float.PositiveInfinity,float.PositiveInfinity),max=-min;
foreach(Vector3 p in caseP){
Vector3 q=new Vector3(Vector3.Dot(p,right),Vector3.Dot(p,axis),Vector3.Dot(p,forward));
min=Vector3.Min(min,q);max=Vector3.Max(max,q);
}
Vector3 cmid=(max+min)*0.5f,sz=max-min;
// Rejects thin or huge boxes: every side must exceed 0.02 and the diagonal must stay under 20.
if(!(sz.x>0.02f&&sz.y>0.02f&&sz.z>0.02f&&sz.sqrMagnitude<400f))throw new InvalidOperationException("Unsupported stock case bounds");
// The centre sits at the box bottom along the axis, so ring heights 0..1 times h span base to top.
center=right*cmid.x+axis*min.y+forward*cmid.z;
rx=sz.x*0.499f;rz=sz.z*0.499f;h=sz.y;
root=new GameObject("physicschute recovery case"){layer=originals[0].gameObject.layer};
root.transform.SetParent(part.transform,false);
// Each Ring takes (height fraction, radius fraction, texture v); the last rings turn inward and
// down to form the recessed well, ending at radius 0.025.
Ring(0,.83f,.18f);Ring(.045f,.99f,.24f);Ring(.120f,1,.32f);Ring(.200f,1,.38f);Ring(.360f,.98f,.53f);Ring(.530f,1-.32f*shoulder,.66f);Ring(.670f,1-.72f*shoulder,.72f);Ring(openY,1-shoulder,.75f);Ring(openY+.011f,1-shoulder-.025f,.79f);Ring(openY+.013f,1-shoulder-.080f,.225f);Ring(openY-.120f,1-shoulder-.085f,.12f);Ring(openY-.155f,.025f,.10f);
// Fasteners sit half a step off the seam, so with 8 ports the first is at π/8.
for(int p=0;p<ports;p++)Fastener((p+.5f)/ports*2f*Pi,1-shoulder-.045f,openY+.018f);
Body(root,"Machined recovery shell and recessed well",mat);
cap=new GameObject("physicschute fitted cap"){layer=root.layer};cap.transform.SetParent(root.transform,false);
Ring(openY+.014f,1-shoulder-.020f,.80f);Ring(openY+.033f,1-shoulder-.032f,.87f);Ring(Mathf.Lerp(openY,1,.36f),1-shoulder-taper*.22f,.91f);Ring(Mathf.Lerp(openY,1,.67f),1-shoulder-taper*.58f,.945f);Ring(Mathf.Lerp(openY,1,.88f),crown,.97f);Ring(1,crown*.79f,.993f);Ring(1,.001f,.999f);
Body(cap,"Formed low-profile jettison cap",mat);
// Starts closed, with the stock renderers hidden and the cap shown.
SetOpen(false);
} catch { Dispose(); throw; }
}
static Bounds Box(List<Vector3> p) {Bounds b=new Bounds(p[0],Vector3.zero);for(int i=1;i<p.Count;i++)b.Encapsulate(p[i]);return b;}
Vector3 Radial(float t) {
float cx=Mathf.Cos(t),sx=Mathf.Sin(t);
// Each coordinate blends cos or sin with sign·|x|^0.6, which pushes towards a square; at t=π/4,
// 0.707 becomes 0.812, and radialSquare 0.34 gives about 0.743.
return right*(rx*Mathf.Lerp(cx,Mathf.Sign(cx)*Mathf.Pow(Mathf.Abs(cx),.6f),radialSquare))+forward*(rz*Mathf.Lerp(sx,Mathf.Sign(sx)*Mathf.Pow(Mathf.Abs(sx),.6f),radialSquare));
}
void Ring(float y,float r,float map) {
int start=v.Count;
// A ring has segments+1 vertices, and the repeated seam vertex takes u=1 so the texture wraps;
// each quad to the previous ring adds two triangles.
for(int i=0;i<=segments;i++){float t=2*Pi*i/segments;v.Add(center+axis*(y*h)+Radial(t)*r);uv.Add(new Vector2((float)i/segments,map));if(i!=segments&&previousRing>=0){int k=previousRing+i,n=start+i;tri.Add(k);tri.Add(n);tri.Add(k+1);tri.Add(k+1);tri.Add(n);tri.Add(n+1);}}
previousRing=start;
}
void Fastener(float t,float r,float y) {
Vector3 c=center+axis*(y*h)+Radial(t)*r;float s=Mathf.Min(rx,rz)*0.042f;int start=v.Count;
v.Add(c+axis*(s*0.32f));uv.Add(new Vector2(0.23f,0.20f));
// A hexagonal fan of six triangles around a centre raised 0.32·s along the axis; it is not joined
// to the ring strip and leaves previousRing alone.
for(int i=0;i<6;i++){float a=2*Pi*i/6;v.Add(c+right*(s*Mathf.Cos(a))+forward*(s*Mathf.Sin(a)));uv.Add(new Vector2(0.23f,0.22f));tri.Add(start);tri.Add(start+1+(i+1)%6);tri.Add(start+1+i);}
}
void Body(GameObject o,string label,Material mat) {
Mesh m=new Mesh();meshes.Add(m);m.name=label;m.SetVertices(v);m.SetUVs(0,uv);m.SetTriangles(tri,0,true);m.RecalculateNormals();
var n=m.normals;
// Steps one ring at a time and gives both seam duplicates their averaged normal, so the shading
// shows no seam line.
for(int i=0;i<=previousRing;i+=segments+1){Vector3 q=(n[i]+n[i+segments]).normalized;n[i]=n[i+segments]=q;}
m.normals=n;
o.AddComponent<MeshFilter>().sharedMesh=m;
o.AddComponent<MeshRenderer>().sharedMaterial=mat;
v.Clear();uv.Clear();tri.Clear();previousRing=-1;
}
/// <summary>
/// Builds an inactive object that shares the cap's mesh and material; it returns null once the cap
/// or its components are gone.
/// </summary>
internal GameObject CopyLid() {
if(!cap)return null;MeshFilter f=cap.GetComponent<MeshFilter>();MeshRenderer r=cap.GetComponent<MeshRenderer>();if(!f||!r)return null;
GameObject o=new GameObject("physicschute jettisoned cover"){layer=cap.layer};o.AddComponent<MeshFilter>().sharedMesh=f.sharedMesh;o.AddComponent<MeshRenderer>().sharedMaterial=r.sharedMaterial;o.SetActive(false);return o;
}
public void SetOpen(bool open) {
// The stock renderers are disabled on every call, open or not.
for(int i=0;i<originals.Count;i++)if(originals[i])originals[i].enabled=false;
// The cap shows while closed and hides while open, toggled only on a change.
if(cap&&cap.activeSelf==open)cap.SetActive(!open);
}
public void Dispose() {
for(int i=0;i<originals.Count;i++)if(originals[i])originals[i].enabled=enabledBefore[i];
originals.Clear();enabledBefore.Clear();
if(root){root.SetActive(false);UnityEngine.Object.Destroy(root);}
foreach(Mesh m in meshes)if(m)UnityEngine.Object.Destroy(m);
meshes.Clear();root=null;cap=null;
}
}
}
