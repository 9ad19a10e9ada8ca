/*
 * Tests points, point pairs, boxes and line segments against an axis-aligned box bounded
 * inclusively by Min and Max. It also checks skin depth against a surface and copies x, y and z to
 * and from Unity's Vector3.
 */
using UnityEngine;
namespace physicschute{
 internal struct ContactVolume{public readonly V Min,Max;internal ContactVolume(V min,V max){Min=min;Max=max;}
  internal bool Contains(V p){return p.x>=Min.x&&p.x<=Max.x&&p.y>=Min.y&&p.y<=Max.y&&p.z>=Min.z&&p.z<=Max.z;}
  /// <summary>
  /// Returns false only when both points lie beyond the same face. For example, a.x=-1 and b.x=-2
  /// with Min.x=0 is rejected.
  /// </summary>
  internal bool BoxOverlap(V a,V b){return !(a.x<Min.x&&b.x<Min.x||a.x>Max.x&&b.x>Max.x||a.y<Min.y&&b.y<Min.y||a.y>Max.y&&b.y>Max.y||a.z<Min.z&&b.z<Min.z||a.z>Max.z&&b.z>Max.z);}
  internal bool Intersects(V lo,V hi){
   return hi.x>=Min.x&&lo.x<=Max.x&&hi.y>=Min.y&&lo.y<=Max.y&&hi.z>=Min.z&&lo.z<=Max.z;}
  private static bool Slab(float a,float b,float lo,float hi,ref double enter,ref double exit){
   if(a>=lo&&a<=hi&&b>=lo&&b<=hi)return true;if(a<lo&&b<lo||a>hi&&b>hi)return false;
   // Division by zero cannot occur, because equal endpoints are already settled by the checks
   // above. For a=-1, b=3, lo=0, hi=1, this gives t0=0.25 and t1=0.5.
   double inv=1.0/((double)b-a),t0=((double)lo-a)*inv,t1=((double)hi-a)*inv;
   if(t0>t1){double t=t0;t0=t1;t1=t;}if(t0>enter)enter=t0;if(t1<exit)exit=t1;return enter<=exit;
  }
  /// <summary>
  /// Starting at 0..1 keeps hits between the endpoints. Each axis narrows the shared interval.
  /// </summary>
  internal bool Segment(V a,V b){double enter=0,exit=1;return Slab(a.x,b.x,Min.x,Max.x,ref enter,ref exit)&&Slab(a.y,b.y,Min.y,Max.y,ref enter,ref exit)&&Slab(a.z,b.z,Min.z,Max.z,ref enter,ref exit);}
  /// <summary>
  /// True when the signed distance along the normal is below skin.
  /// </summary>
  internal static bool PositiveBarrierDepth(V position,V surface,V normal,float skin){return V.Dot(position-surface,normal)<skin;}
 }
 internal static class Convert3{internal static Vector3 U(this V a){return new Vector3(a.x,a.y,a.z);}internal static V V3(this Vector3 a){return new V(a.x,a.y,a.z);}}
}
