/*
 * Packs a landed canopy's 648 cloth points, with their positions and velocities, into a fixed-size
 * base64 record written in a caller-given frame, and restores such a record onto a solver. Write
 * and Read share one byte layout: checksum, tag, id, radius in thousandths, drogue flag, scaled
 * relaxation and point count, followed by 12 bytes per point. Read rejects any mismatch before it
 * changes the solver.
 */
using System;
namespace physicschute {
internal static class SavedGround {
private const int Header = 21;
/// <summary>
/// The 21 header bytes plus six 16-bit components per point come to 7797 bytes.
/// </summary>
private const int Bytes = Header + Cloth.Count * 12;
private const int Scale = 32760;
/// <summary>
/// Requires unit axes, x perpendicular to y, and z within tolerance of x×y, so a mirrored frame
/// fails.
/// </summary>
private static bool Basis(V x, V y, V z) {
return Math.Abs(x.Sq-1)<.001f && Math.Abs(y.Sq-1)<.001f && Math.Abs(z.Sq-1)<.001f && Math.Abs(V.Dot(x,y))<.001f && V.Dot(V.Cross(x,y),z)>.999f;
}
private static void Put32(byte[] bytes, int at, uint n) {
for(int i=0;i<4;++i) bytes[at+i]=(byte)(n>>8*i);
}
private static uint Get32(byte[] bytes, int at) {
uint n=0;
for(int i=0;i<4;++i) n|=((uint)bytes[at+i])<<8*i;
return n;
}
private static uint Checksum(byte[] b) {
uint h=2166136261U;
// FNV-1a runs over everything after the checksum slot, so the stored checksum is not part of its
// own hash.
for(int i=4;i<b.Length;++i)h=(h^b[i])*16777619U;
return h;
}
private static void Put16(byte[] b, ref int at, float v) {
int n=(int)Math.Round(v);
b[at++]=(byte)n;
b[at++]=(byte)(n>>8);
}
private static int Get16(byte[] b, ref int at) {
return (short)(b[at++]|(b[at++]<<8));
}
private static void Pack(byte[] b, ref int at, V value, float unit, V x, V y, V z) {
Put16(b,ref at,V.Dot(value,x)*unit);
Put16(b,ref at,V.Dot(value,y)*unit);
Put16(b,ref at,V.Dot(value,z)*unit);
}
private static V Expand(byte[] b, ref int at, float unit, V x, V y, V z) {
return x*(Get16(b,ref at)*unit)+y*(Get16(b,ref at)*unit)+z*(Get16(b,ref at)*unit);
}
internal static string Write(IChutePhysics c, uint id, V x, V y, V z, bool allowPartial=false) {
if(c==null||!allowPartial&&c.Lines<.999f||!(c.Relaxed>0)||!(c.Relaxed<=1)||!Basis(x,y,z)) return null;
V[] p=c.P, v=((ILandedPose)c).Velocities;
byte[] b=new byte[Bytes];
Put32(b,4,0x38335741U);
Put32(b,8,id);
Put32(b,12,(uint)Math.Round(c.Radius*1000));
b[16]=c is DrogueSolver?(byte)1:(byte)0;
int at=17;
Put16(b,ref at,c.Relaxed*Scale);
Put16(b,ref at,Cloth.Count);
// For example, radius 5 gives extent 32 and speed 72, and a 16-unit offset along x packs to 16380.
float extent=6*c.Radius+2;
float speed=Math.Max(72,13*c.Radius);
for(int i=0;i<Cloth.Count;++i) {
// The strict bound keeps each component under Scale, inside the signed 16-bit range, and NaN also
// fails here.
if(!(p[i].Sq<extent*extent)||!(v[i].Sq<speed*speed)) return null;
Pack(b,ref at,p[i],Scale/extent,x,y,z);
Pack(b,ref at,v[i],Scale/speed,x,y,z);
}
Put32(b,0,Checksum(b));
return Convert.ToBase64String(b);
}
internal static bool Read(IChutePhysics c, string data, uint id, V x, V y, V z, bool allowPartial=false) {
// Only a string exactly as long as an encoded 7797-byte record goes on to be decoded.
if(c==null||!allowPartial&&c.Lines<.999f||c.Relaxed<=0||data==null||data.Length!=Convert.ToBase64String(new byte[Bytes]).Length||!Basis(x,y,z)) return false;
byte[] b;
try{ b=Convert.FromBase64String(data); }catch(FormatException){ return false; }
if(b.Length!=Bytes||Get32(b,4)!=0x38335741U||Get32(b,8)!=id||Get32(b,12)!=(uint)Math.Round(c.Radius*1000)||b[16]!=(c is DrogueSolver?1:0)||Get32(b,0)!=Checksum(b)) return false;
int at=17;
float s=Get16(b,ref at)/(float)Scale;
if(s<=0||s>1||Get16(b,ref at)!=Cloth.Count) return false;
float extent=6*c.Radius+2, speed=Math.Max(72,13*c.Radius);
V[] p=new V[Cloth.Count], v=new V[Cloth.Count];
for(int i=0;i<Cloth.Count;++i) {
p[i]=Expand(b,ref at,extent/Scale,x,y,z);
v[i]=Expand(b,ref at,speed/Scale,x,y,z);
if(!(p[i].Sq<extent*extent)||!(v[i].Sq<speed*speed)) return false;
}
ILandedPose l=(ILandedPose)c;
// Copying happens only after every point has passed, and P and Prev both receive the decoded
// positions.
Array.Copy(p,c.P,p.Length);
Array.Copy(p,c.Prev,p.Length);
Array.Copy(v,l.Velocities,v.Length);
l.Settled=s;
return true;
}
}
}
