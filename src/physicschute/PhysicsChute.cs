/*
 * V is a small float vector. SectorFlow keeps state for 48 canopy edge sectors: each step, lag
 * eases towards fill, cross-flow eases towards a target set by inflow direction and neighbour
 * shadow, and Edge combines them into a clamped offset scaled by support. SolverKernels derives
 * speeds from position changes and integrates with damping, clamping magnitude to cap in both.
 */
using System;

namespace physicschute {
struct V {
public float x,y,z;
public V(float a,float b,float c){x=a;y=b;z=c;}
public static V operator+(V a,V b){return new V(a.x+b.x,a.y+b.y,a.z+b.z);}
public static V operator-(V a,V b){return new V(a.x-b.x,a.y-b.y,a.z-b.z);}
public static V operator*(V a,float q){return new V(a.x*q,a.y*q,a.z*q);}
public static float Dot(V a,V b){return a.x*b.x+a.y*b.y+a.z*b.z;}
public static V Cross(V a,V b){return new V(a.y*b.z-a.z*b.y,a.z*b.x-a.x*b.z,a.x*b.y-a.y*b.x);}
public float Sq{get{return x*x+y*y+z*z;}} public float Len{get{return (float)Math.Sqrt(Sq);}}
/// <summary>
/// Falls back when the length is at or below 1e-6, avoiding division by zero.
/// </summary>
public V Unit(V fallback){float l=Len;return l>1e-6f?this*(1/l):fallback;}
public V Limit(float l){float s=Sq;return s>l*l?this*(l/Len):this;}
}
sealed class SectorFlow {
const int S=48;
readonly float rate;
internal readonly float OpeningRate;
readonly float[] response=new float[S],lag=new float[S],cross=new float[S];
internal readonly float[] Edge=new float[S];
internal SectorFlow(float phase,float initial,bool drogue,uint seed,float radius){
// Knuth multiplicative hash; the top 16 bits map random into 0.96..1.04.
uint spread=seed*2654435761u;
float random=0.96f+0.08f*((spread>>16)/65535f);
// Scales by (reference/radius)^0.36, clamped to 0.86..1.12, so a main chute of radius 4.1 gets
// factor 1.
OpeningRate=random*Math.Max(0.86f,Math.Min(1.12f,(float)Math.Pow((drogue?1.8f:4.1f)/radius,0.36f)));
rate=drogue?14f:9f;
// The sinusoid amplitudes sum to 1, so m stays within -1..1 and response within
// rate·0.25..rate·1.47.
for(int i=0;i<S;i++){double a=2*Math.PI*i/S;float m=(float)(0.57*Math.Sin(3*a+phase)+0.29*Math.Sin(5*a-1.7*phase)+0.14*Math.Cos(7*a+phase));response[i]=rate*(0.86f+0.61f*m);lag[i]=initial;}
}
internal void Advance(float dt,float fill,float support,V inflow,V axis,V right,float[] cs,float[] sn,float[] shadow){
V n=inflow.Unit(axis),down=V.Cross(axis,right);
float transverse=V.Dot(n,right),along=V.Dot(n,down);
// An exponential blend fraction, which stays below 1 for any dt.
float airEnergy=1f-(float)Math.Exp(-dt*rate);
for(int i=0;i<S;i++){
float step=dt*response[i];
// step/(1+step) is below 1, so lag moves towards fill without overshooting.
lag[i]+=(fill-lag[i])*(step/(1+step));
int left=i==0?S-1:i-1,rightIndex=i==S-1?0:i+1;
// Half its own shadow and a quarter from each neighbour, wrapping at the ends.
float localShadow=0.5f*shadow[i]+0.25f*(shadow[left]+shadow[rightIndex]);
float residual=transverse*cs[i]+along*sn[i];
float targetCross=0.118f*residual-0.195f*Math.Max(0,Math.Min(1,localShadow));
cross[i]+=(targetCross-cross[i])*airEnergy;
float deficit=Math.Max(0,fill-lag[i]);
// Cross-flow scaled by fill, minus the lag deficit, clamped to -0.30..0.13.
Edge[i]=support*Math.Max(-0.30f,Math.Min(0.13f,cross[i]*fill-0.92f*deficit));
}
}
}
static class SolverKernels {
internal static void UpdateSpeeds(V[] p,V[] old,V[] v,float inverseDt,float cap){
float cap2=cap*cap;
// Velocity is the position change times inverseDt, scaled down to length cap when faster.
for(int i=0;i<p.Length;i++){V q=p[i],o=old[i];float x=(q.x-o.x)*inverseDt,y=(q.y-o.y)*inverseDt,z=(q.z-o.z)*inverseDt,m=x*x+y*y+z*z;if(m>cap2){float scale=cap/(float)Math.Sqrt(m);x*=scale;y*=scale;z*=scale;}v[i].x=x;v[i].y=y;v[i].z=z;}
}
internal static void Integrate(ref V p,ref V v,ref V a,float drag,float dt,float cap){
// Damps velocity by drag, adds acceleration, clamps to cap, then advances the position.
float x=v.x*drag+a.x*dt,y=v.y*drag+a.y*dt,z=v.z*drag+a.z*dt,m=x*x+y*y+z*z;if(m>cap*cap){float scale=cap/(float)Math.Sqrt(m);x*=scale;y*=scale;z*=scale;}p.x+=x*dt;p.y+=y*dt;p.z+=z*dt;
}
}
}
