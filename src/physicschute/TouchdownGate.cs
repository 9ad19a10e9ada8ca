/*
 * Debounces touchdown: support must hold for 0.38 s of capped steps before touchdown is confirmed,
 * and confirmation is lost when the surface flag clears, support lapses for 0.16 s, or speed
 * passes 4.2.
 */
using System;
namespace physicschute {
internal sealed class TouchdownGate {
private float time;
private float lost;
public bool Confirmed{ get; private set; }
public bool Tick(float dt, bool surfaceFlag, bool nearSupport, float speed) {
if(!(dt>0))return Confirmed;
dt=Math.Min(dt,.08f);
if(surfaceFlag&&nearSupport&&speed<3.3f){
time=Math.Min(.85f,time+dt);
lost=0;
if(time>=.38f)Confirmed=true;
}else{
time=0;
lost+=dt;
if(!surfaceFlag||lost>=.16f||speed>4.2f)Confirmed=false;
}
return Confirmed;
}
public bool AllowsCut(float speed,float relaxation){return Confirmed&&speed<.65f&&relaxation>.65f;}
public void Restore(bool supported){Confirmed=supported;time=supported?.38f:0;lost=0;}
}
}
