/*
 * Advances a cloth-and-cord model of a parachute: Step checks its inputs, cuts the frame into
 * substeps of about 10 ms and runs Advance for each one. Advance filters the airflow, moves the
 * ejection, line and fill timers forward, rebuilds per-node targets through Shape, and integrates
 * forces on every node. It then runs the ring, cord and panel-area constraint passes. Step adds
 * optional contact and ground handling, whose results can be rejected, and finally eases Area
 * toward the projected skirt area. Shape also writes the rest lengths; once the material is locked
 * they stay frozen, so the restore methods must call Shape and then copy target into P.
 */
using System;
namespace physicschute{ internal sealed class Cloth:IChutePhysics,ILandedPose {
    /// <summary>
    /// Canopy node row*S+column has row 0 as the small apex ring and row R-1 as the skirt. Cord
    /// nodes follow at N+rope*Interior+j, so Count is 480+24*7=648.
    /// </summary>
    public const int S=48,R=10,N=S*R,Cords=24,Interior=7,Count=N+Cords*Interior;
    public readonly float Radius,Reef;
    /// <summary>
    /// Prev is copied from P once at the start of each Step call, not once per substep.
    /// </summary>
    public readonly V[] P=new V[Count],Prev=new V[Count];
    /// <summary>
    /// Written per sector by sectors.Advance; Advance uses it to scale each sector's local flow by
    /// 1-.6*Shade.
    /// </summary>
    public readonly float[] Shade=new float[S];
    /// <summary>
    /// Lines and Fill are progress values kept in 0..1. EjectAge only counts up to EjectTime while
    /// the pack is closed.
    /// </summary>
    public V MountSide,Axis,EjectionAxis; public float EjectAge,Area,Fill,Lines;
    /// <summary>
    /// Shape moves the stowed bundle apart between PayloadDelay and EjectTime; IsPacked holds until
    /// EjectTime.
    /// </summary>
    public const float LidDelay=.09f,PayloadDelay=.26f,EjectTime=.57f;
    /// <summary>
    /// A negative value means no override; a value of 0 or more replaces the full-or-reef fill
    /// target in Advance.
    /// </summary>
    internal float ExternalFill = -1f;
    readonly float[] uRing=new float[R],profileRing=new float[R],crownRing=new float[R],payoutRatio=new float[Interior];
    readonly int[] neighbourNext=new int[Count],neighbourPrev=new int[Count],rowStart=new int[R];
    readonly V[] localFlowBySector=new V[S];
    readonly V[] mounts=new V[Cords],coilDirection=new V[Cords],velocity=new V[Count],target=new V[Count],old=new V[Count],radial=new V[S];
    readonly float[] cosine=new float[S],sine=new float[S],bulge=new float[S],pulse=new float[S],rr=new float[R],h=new float[R],
        radialLen=new float[R],hoop=new float[R],diag=new float[R],bend=new float[R],areaInner=new float[R],areaOuter=new float[R];
    /// <summary>
    /// Recomputed by every Shape call from the current payout; CableLink and SolveCable read them.
    /// </summary>
    ContactEnvelope envelope; float cableMin,cableMinSquared,cableMaxSquared,maximumReach;
    V right;
    readonly SectorFlow sectors; bool materialLocked;
    /// <summary>
    /// slackAge grows toward 1 only while Lines is at full payout and drops to 0 whenever it is
    /// not.
    /// </summary>
    float clock,lineStep,pressure,phase,slackAge,relaxed,releaseAge,lidAge,reportedArea; bool haveFlow; V filteredFlow,apparent;
    float filteredQ,localSupport; readonly V[] drift=new V[S]; const float Arc=.13080625f;
    /// <summary>
    /// The setter stores the value unclamped; Advance clamps relaxed on its next update.
    /// </summary>
    V[] ILandedPose.Velocities=>velocity; float ILandedPose.Settled{set{relaxed=value;}}
    V[] IChutePhysics.P=>P;V[] IChutePhysics.Prev=>Prev;float IChutePhysics.Radius=>Radius;float IChutePhysics.Reef=>Reef;float[] IChutePhysics.Shade=>Shade;
    V IChutePhysics.Axis=>Axis;V IChutePhysics.EjectionAxis{get=>EjectionAxis;set=>EjectionAxis=value;}V IChutePhysics.MountSide{get=>MountSide;set=>MountSide=value;}
    float IChutePhysics.Area=>Area;float IChutePhysics.Fill=>Fill;float IChutePhysics.Lines=>Lines;float IChutePhysics.EjectAge=>EjectAge;
    public float CableSegmentLength=>lineStep;
    /// <summary>
    /// Adds one hoop, one radial and one diagonal rest length per ring, not one per edge. Ring 0
    /// adds only its hoop, because radial and diagonal lengths are set only for rows above 0.
    /// </summary>
    public float FabricRestMeasure{get{float total=0f;for(int row=0;row<R;row++)total+=hoop[row]+radialLen[row]+diag[row];return total;}}
    public V NodeVelocity(int i)=>velocity[i];
    /// <summary>
    /// areaInner and areaOuter hold twice each triangle's rest area, so the sum times S*.5 is the
    /// rest area of every quad in rings 1..R-1.
    /// </summary>
    public float NominalFabricArea {
        get { float total = 0f; for (int row = 1; row < R; row++) total += areaInner[row] + areaOuter[row]; return total * S * .5f; }
    }
    /// <summary>
    /// Splits each quad into the same two triangles that KeepPanelArea constrains, and measures
    /// them at the current positions.
    /// </summary>
    public float LiveFabricArea() {
        float total = 0f;
        for (int row = 1; row < R; row++) for (int column = 0; column < S; column++) {
            int a = row * S + column, b = row * S + (column + 1) % S;
            total += V.Cross(P[b] - P[a], P[a - S] - P[a]).Len + V.Cross(P[b - S] - P[b], P[a - S] - P[b]).Len;
        }
        return total * .5f;
    }
    public V Anchor(int rope) => mounts[rope];
    public bool LidReleased=>EjectAge>=LidDelay;
    public bool PayloadVisible=>EjectAge>=PayloadDelay;
    public bool TiesReleased=>slackAge>=.015f;
    /// <summary>
    /// Reports -1 until the ties release; releaseAge is capped at 5.
    /// </summary>
    public float TiesElapsed=>TiesReleased?releaseAge:-1;
    public float LidElapsed=>LidReleased?lidAge:-1;
    public float Relaxed=>relaxed;
    public bool IsPacked=>EjectAge<EjectTime;
    /// <summary>
    /// Counts substeps whose contact result was rejected; it is never reset.
    /// </summary>
    public int RejectedContactSteps { get; private set; }
    /// <summary>
    /// The highest Fill reached while airborne. Rest lengths are rebuilt only while Fill is at or
    /// above it.
    /// </summary>
    public float PaidMaterialFill { get; private set; }
    static readonly V up=new V(0,1,0),xAxis=new V(1,0,0),zAxis=new V(0,0,1);
    static float Sat(float x)=>x<0?0:x>1?1:x;
    /// <summary>
    /// Smoothstep on the clamped input, e.g. Smooth(.25)=.0625*2.5=.15625.
    /// </summary>
    static float Smooth(float x){x=Sat(x);return x*x*(3-2*x);}
    static float Sqrt(float x)=>(float)Math.Sqrt(x);
    /// <summary>
    /// Cords attach to every second skirt column, e.g. rope 3 goes to node 9*48+6=438.
    /// </summary>
    public static int Skirt(int rope)=>(R-1)*S+rope*2;
    /// <summary>
    /// Interior j runs 0..6, e.g. Link(2,0)=480+14=494. j==Interior stands for the cord's skirt
    /// end.
    /// </summary>
    public static int Link(int rope,int j)=>j==Interior?Skirt(rope):N+rope*Interior+j;
    public Cloth(float r,float f,uint seed,V axis,float outLine,float inflated):this(r,f,seed,axis,outLine,inflated,false){}
    /// <summary>
    /// The clamps are Radius to [.75,20] and Reef to [.08,.6], or the wider native ranges. Any
    /// nonzero starting Lines or Fill counts as already ejected.
    /// </summary>
    internal Cloth(float r,float f,uint seed,V axis,float outLine,float inflated,bool nativeSize) {
        Radius=Math.Max(nativeSize?.25f:.75f,Math.Min(nativeSize?65f:20f,r));Reef=Math.Max(nativeSize?.005f:.08f,Math.Min(nativeSize?.999f:.6f,f));
        // When Axis is nearly vertical the cross product uses z instead of up, so right cannot
        // collapse to zero length.
        Axis=axis.Unit(up);EjectionAxis=Axis;right=V.Cross(Axis,Math.Abs(Axis.y)<.86?up:zAxis).Unit(xAxis);MountSide=right;
        Lines=Sat(outLine);Fill=Sat(inflated);
        EjectAge=Lines>0||Fill>0?EjectTime:0; slackAge=Lines>=.999f&&Fill>.0001f?1:0;
        releaseAge=slackAge>0?3:0; lidAge=Lines>0?3:0;phase=(seed%1009u)*.0062f;
        PaidMaterialFill=Fill;
        sectors=new SectorFlow(phase,Fill,false,seed,Radius);
        // bulge makes five lobes around the ring, shifted by the seed phase.
        for(int i=0;i<S;i++){double a=2*Math.PI*i/S;cosine[i]=(float)Math.Cos(a);sine[i]=(float)Math.Sin(a);bulge[i]=(float)Math.Sin(5*a+phase);}
        // profile is .22 at the apex and skirt and 1 at q=.5; crown falls from 1 at the apex to 0
        // at the skirt.
        for(int row=0;row<R;row++){float q=row/(float)(R-1);rowStart[row]=row*S;uRing[row]=q;profileRing[row]=.22f+.78f*Sqrt(Math.Max(0f,1-(2*q-1)*(2*q-1)));
            crownRing[row]=Sqrt(1-q*q);for(int column=0;column<S;column++){int node=row*S+column;neighbourNext[node]=column==S-1?node-S+1:node+1;neighbourPrev[node]=column==0?node+S-1:node-1;}}
        for(int j=0;j<Interior;j++)payoutRatio[j]=(j+1)/(float)(Interior+1);
        // The first pose is built from targets with P and Prev identical, and Area is set without
        // easing.
        Shape(true,0,true);Array.Copy(target,P,Count);Array.Copy(P,Prev,Count);Project();Area=reportedArea;
    }
    /// <summary>
    /// Builds target positions for every node. When resize is set and the material is not locked,
    /// it also rewrites the rest lengths and areas that Solve and KeepPanelArea use.
    /// </summary>
    void Shape(bool seedRopes=false,float flutterLoad=0,bool resize=true){
        // deployedLine runs from stowedDiameter/(2.25*Radius) at Lines=0 to 1 at full payout.
        float stow=Sat((EjectAge-PayloadDelay)/(EjectTime-PayloadDelay)),stowedDiameter=Math.Max(.25f,Math.Min(1.15f,Radius*.225f)),
            stowedSeparated=stowedDiameter*Smooth(stow),deployedLine=stowedDiameter/(Radius*2.25f)+(1-stowedDiameter/(Radius*2.25f))*Lines;
        float lineBlend=Smooth(Lines/.55f);
        V lineAxis=EjectionAxis*(1-lineBlend)+Axis*lineBlend;float axisDot=V.Dot(EjectionAxis,Axis);
        // When the ejection axis nearly opposes Axis, the blend is pushed sideways mid-way, so the
        // blended axis does not pass through zero length.
        if(axisDot<-.75f)lineAxis+=right*(4*lineBlend*(1-lineBlend)*(-.75f-axisDot)*2);
        V shapeAxis=lineAxis.Unit(Axis);right=(right-shapeAxis*V.Dot(shapeAxis,right)).Unit(V.Cross(shapeAxis,Math.Abs(shapeAxis.y)<.86?up:zAxis).Unit(xAxis));
        V width=V.Cross(shapeAxis,right);float parachuteRadius=Radius*(.024f+.976f*Fill)*deployedLine;
        // farH is the skirt height that lets a cord of length farR reach the skirt radius, e.g.
        // Radius 5 and full lines and fill: farR=11.25, farH=sqrt(126.56-25)≈10.08.
        float rigR=Radius*2.25f,farR=IsPacked?stowedSeparated:stowedDiameter+(rigR-stowedDiameter)*Lines,farH=Sqrt(Math.Max(0,farR*farR-parachuteRadius*parachuteRadius));
        // Each cord has 8 segments, e.g. farR 11.25 gives lineStep≈1.406 and maximumReach≈11.32. A
        // minimum length exists only near full payout.
        lineStep=farR/(Interior+1);cableMin=Lines>.936f?lineStep*.977f:0;cableMinSquared=cableMin*cableMin;cableMaxSquared=lineStep*lineStep;maximumReach=lineStep*(Interior+1)*1.006f;
        // Once landed-locked and fully relaxed, only the mounts and coil directions are refreshed;
        // targets keep their previous values.
        if(!seedRopes&&materialLocked&&relaxed>=1&&Lines>=.995f){V side=MountSide.Unit(right);for(int c=0;c<Cords;c++){int i=c*2;mounts[c]=side*(c<Cords/2?-.052f:.052f);coilDirection[c]=right*cosine[i]+width*sine[i];}return;}
        float canopySlack=Math.Max(1-Smooth(Lines/.78f),(1-Smooth((slackAge-.02f)/.22f))*.78f);
        // tailSlack pulls rings toward a narrow bundle of width diameter*profile; it is 0 when
        // fully filled.
        float tailSlack=(1-Fill)*canopySlack;
        float breathing=.009f*Fill*(float)Math.Sin(3.7*clock+phase),panel=.008f+.055f*(1-Fill)*localSupport,
            unkink=1-Smooth(relaxed),diameter=Math.Max(.065f,Math.Min(.185f,Radius*.047f)),relaxedDiameter=diameter*2.45f;
        float modeP=(float)Math.Sin(clock*5.1f+phase),modeQ=(float)Math.Cos(clock*5.1f+phase);
        for(int i=0;i<S;i++){radial[i]=right*cosine[i]+width*sine[i];int panelSign=i%4==2?1:i%4==0?-1:0;
            // Per-sector radius factor. Columns with i%4==0 shrink and columns with i%4==2 grow by
            // .026*Fill; odd columns get no offset.
            pulse[i]=1+breathing*unkink+bulge[i]*(1-Fill)*.115f+panel*unkink*(sine[i]*modeP+cosine[i]*modeQ)+panelSign*.026f*Fill;}
        float opening=Smooth((slackAge-.043f)/.3f);V mount=MountSide.Unit(right);
        for(int row=0;row<R;row++){
            float q=uRing[row],profile=profileRing[row],crown=crownRing[row];rr[row]=parachuteRadius*(.082f+.918f*q)*(1-tailSlack)+diameter*profile*tailSlack;
            float expansion=(.13f+.49f*Fill)*crown+.065f*(1-Fill)*(1-q);h[row]=farH+Radius*deployedLine*expansion*(1-tailSlack)+relaxedDiameter*(1-q)*tailSlack;
            // Each area product is an edge times the slant height, which is twice a triangle's
            // area; this matches the cross-product length that PanelArea compares.
            if(resize&&!materialLocked){hoop[row]=rr[row]*Arc;if(row>0){float dr=rr[row]-rr[row-1],dh=h[row]-h[row-1];radialLen[row]=Sqrt(dr*dr+dh*dh);diag[row]=Sqrt(dr*dr+dh*dh+hoop[row]*hoop[row-1]);float oneRingLength=Sqrt(.9957224f*dr*dr+dh*dh);areaInner[row]=hoop[row-1]*oneRingLength;areaOuter[row]=hoop[row]*oneRingLength;}
            if(row>=2){float drr=rr[row]-rr[row-2],dhh=h[row]-h[row-2];bend[row]=Sqrt(drr*drr+dhh*dhh);}}
            // Sway is added only when flutterLoad is above 0, with full amplitude at the apex and
            // .55 of it at the skirt.
            float tailSway=clock*11.4f+phase-q*1.35f;V deployedSway=flutterLoad<=0?default: (right*(float)Math.Sin(tailSway)+width*(.55f*(float)Math.Cos(tailSway*.79f)))*(Radius*.24f*flutterLoad*(.55f+.45f*(1-q)));V tailCentre=shapeAxis*h[row]+deployedSway;
            for(int j=0;j<S;j++){
                float wrinkle=Radius*.023f*(1-Fill)*unkink*(1-tailSlack)*bulge[(j+4*row)%S]*q*(1-q);
                float arrival=opening,panelLag=1-.22f*(1-arrival)*(.5f+.5f*bulge[j]);
                // Sector edge offsets grow with q², so they mostly move the skirt and also lift it
                // by .48 of the offset.
                float edge=sectors.Edge[j]*(q*q)*unkink;
                float edgeRadius=rr[row]*(pulse[j]+edge)*panelLag;
                float wrinkleHeight=wrinkle-.48f*rr[row]*edge;
                target[row*S+j]=tailCentre+radial[j]*edgeRadius+shapeAxis*wrinkleHeight;
            }
        }
        // The two mount points sit .052 either side of MountSide, with 12 cords on each. Cord
        // targets are straight lines from mount to skirt only while seeding, packed or paying out.
        for(int c=0;c<Cords;c++){V skirt=target[Skirt(c)],root=mount*(c<Cords/2?-.052f:.052f);mounts[c]=root;coilDirection[c]=radial[c*2];if(seedRopes||IsPacked||Lines<.995f){V span=skirt-root;for(int j=0;j<Interior;j++)target[Link(c,j)]=root+span*payoutRatio[j];}}
    }
    void Constrain(int a,int b,float length,float stiffness,bool tension,float compression=1) {
        float x=P[b].x-P[a].x,y=P[b].y-P[a].y,z=P[b].z-P[a].z,distance=x*x+y*y+z*z;
        if(distance<1e-12f||tension&&distance<=length*length)return;
        if(distance<length*length)stiffness*=compression;if(stiffness<1e-4f)return;
        float amount=.5f*stiffness*(1-length/Sqrt(distance));x*=amount;y*=amount;z*=amount;
        P[a].x+=x;P[a].y+=y;P[a].z+=z;P[b].x-=x;P[b].y-=y;P[b].z-=z;
    }
    /// <summary>
    /// Moves both ends equally; compression scales stiffness when the edge is short. E.g. rest 1,
    /// distance 2, stiffness .73: each end moves .365, leaving 1.27.
    /// </summary>
    void ConstrainRowEdge(int a,int b,float length,float lengthSquared,float stiffness,float compression){
        ref V pa=ref P[a];ref V pb=ref P[b];
        float x=pb.x-pa.x,y=pb.y-pa.y,z=pb.z-pa.z,distance=x*x+y*y+z*z;if(distance<1e-12f)return;
        if(distance<lengthSquared)stiffness*=compression;if(stiffness<1e-4f)return;
        float amount=.5f*stiffness*(1-length/Sqrt(distance));x*=amount;y*=amount;z*=amount;
        pa.x+=x;pa.y+=y;pa.z+=z;pb.x-=x;pb.y-=y;pb.z-=z;
    }
    /// <summary>
    /// a below 0 means the segment starts at the fixed mount. The link is left alone while its
    /// length is within cableMin..lineStep.
    /// </summary>
    void CableLink(int rope,int j,int a,int b,bool taut) {
        V start=a<0?mounts[rope]:P[a];float dx=P[b].x-start.x,dy=P[b].y-start.y,dz=P[b].z-start.z;
        float squared=dx*dx+dy*dy+dz*dz;if(squared>=cableMinSquared&&squared<=cableMaxSquared)return;
        // Also skips a NaN length, and a zero length when no minimum applies.
        float distance=Sqrt(squared);if(!(distance>=0)||(distance<1e-7f&&cableMin<=0))return;
        if(distance>1e-7f){float scale=1/distance;dx*=scale;dy*=scale;dz*=scale;}
        else { int side=(j&1)==0?1:-1;V spoolRadial=coilDirection[rope];dx=spoolRadial.x*side;dy=spoolRadial.y*side;dz=spoolRadial.z*side;}
        // E.g. lineStep 1.4 and distance 2: error=.6*.98=.588, so a mount link leaves the node
        // .588 closer.
        bool tension=distance>lineStep;float error=(distance-(tension?lineStep:cableMin))*(tension?.98f:.79f);
        dx*=error;dy*=error;dz*=error;
        if(a<0){P[b].x-=dx;P[b].y-=dy;P[b].z-=dz;return;}
        // On the skirt link the interior node takes .76 of the correction, so the canopy is moved
        // less.
        float fraction=j==Interior?.76f:.5f,other=1-fraction;P[a].x+=dx*fraction;P[a].y+=dy*fraction;P[a].z+=dz*fraction;P[b].x-=dx*other;P[b].y-=dy*other;P[b].z-=dz*other;
    }
    /// <summary>
    /// Even passes go from mount to skirt over ascending ropes; odd passes go from skirt to mount
    /// over descending ropes, which spreads the ordering bias.
    /// </summary>
    void SolveCable(int pass){
        bool taut=Lines>.936f;
        for(int visited=0;visited<Cords;visited++){int rope=(pass&1)==0?visited:Cords-1-visited;
            int first=Link(rope,0),skirtNode=Skirt(rope);
            if((pass&1)==0)CableLink(rope,0,-1,first,taut);
            for(int part=0;part<Interior;part++){int step=(pass&1)==0?part:Interior-1-part;CableLink(rope,step+1,Link(rope,step),Link(rope,step+1),taut);}
            if((pass&1)!=0)CableLink(rope,0,-1,first,taut);
            // Each skirt node's offset from its mount is passed through Limit with maximumReach,
            // 1.006 times the full cord length.
            P[skirtNode]=mounts[rope]+(P[skirtNode]-mounts[rope]).Limit(maximumReach);
        }
    }
    /// <summary>
    /// Applies only to the first two interior nodes of a cord, and Advance calls it only when
    /// landed. It pushes them sideways across gravity when they hang below the mount.
    /// </summary>
    V BaseFlex(int i,V gravity){
        int rope=(i-N)/Interior,part=(i-N)%Interior;if(part>1||Lines<.936f||gravity.Sq<1e-8f)return default;
        V down=gravity.Unit(up*-1),drop=old[i]-mounts[rope];float taut=Smooth(-V.Dot(drop,down)/Math.Max(.02f,lineStep*.68f));if(taut<=0)return default;
        // span reaches 1 once the skirt is at 77% or less of the full cord length from its mount.
        V across=old[Skirt(rope)]-mounts[rope];float span=Smooth((1-across.Len/(lineStep*(Interior+1)))/.23f);if(span<=0)return default;
        V sway=coilDirection[rope],filament=sway-down*V.Dot(sway,down);
        return filament.Unit(V.Cross(down,MountSide).Unit(zAxis))*(gravity.Len*1.8f*span*taut*(part==0?1:.68f));
    }
    /// <summary>
    /// Bends a compressed cord sideways, alternating direction by (part+rope) parity. E.g. a path
    /// of lineStep through the node gives order Smooth(1.37)=1; a path of 2*lineStep gives 0.
    /// </summary>
    V CoilForce(int i){
        if(Lines<.936f||lineStep<.015f)return default;
        int rope=(i-N)/Interior,part=(i-N)%Interior;V before=part==0?mounts[rope]:old[Link(rope,part-1)],after=old[Link(rope,part+1)];
        float neighbourLimit=lineStep*1.932f;if((after-before).Sq>=neighbourLimit*neighbourLimit)return default;
        float stretch=(old[i]-before).Len+(after-old[i]).Len,order=Smooth((1-stretch/(2*lineStep)-.035f)/.34f);if(order<1e-4f)return default;
        V segment=(after-before).Unit(Axis),sway=coilDirection[rope],filament=sway-segment*V.Dot(sway,segment);
        return filament.Unit(V.Cross(segment,MountSide).Unit(zAxis))*(order*((part+rope)%2==0?4.2f:-4.2f));
    }
    void Solve(int pass){
        // safety is the factor applied to compression; it is softest when relaxed or barely
        // filled.
        float untwist=Smooth(relaxed),safety=.38f+.62f*(1-untwist)*Smooth(Fill/.72f);
        int dir=(pass&1)==0?1:-1;
        // Rows and columns are walked forward on even passes and backward on odd passes.
        for(int visited=dir==1?0:R-1,limit=dir==1?R:-1;visited!=limit;visited+=dir){
            int row=rowStart[visited];
            float hoopRest=hoop[visited],radialRest=radialLen[visited],diagonalRest=diag[visited],bendRest=bend[visited],hoop2=hoopRest*hoopRest,rad2=radialRest*radialRest,diag2=diagonalRest*diagonalRest,bend2=bendRest*bendRest;
            float diagonalCompression=safety*.55f,bendingStiffness=.14f*(1-untwist);
            int s=dir==1?row:row+S-1,end=dir==1?row+S:row-1;
            bool bending;
            // The apex ring has no ring above it, so it gets only hoop links.
            if(visited==0)for(int i=s;i!=end;i+=dir)ConstrainRowEdge(i,neighbourNext[i],hoopRest,hoop2,.73f,safety);
            else {bending=visited>=2&&untwist<.999f;for(int i=s;i!=end;i+=dir){int nextNode=neighbourNext[i];
                ConstrainRowEdge(i,nextNode,hoopRest,hoop2,.73f,safety);ConstrainRowEdge(i,i-S,radialRest,rad2,.84f,safety);
                ConstrainRowEdge(i,nextNode-S,diagonalRest,diag2,.3f,diagonalCompression);ConstrainRowEdge(nextNode,i-S,diagonalRest,diag2,.3f,diagonalCompression);
                // Bending links span two rings and fade out as relaxed approaches 1.
                if(bending)ConstrainRowEdge(i,i-2*S,bendRest,bend2,bendingStiffness,safety);}
            }
        }
        SolveCable(pass);
    }
    /// <summary>
    /// nominal is the rest cross-product length, twice the triangle area. Each vertex moves along
    /// that length's gradient, scaled by stiffness over the summed squared gradients.
    /// </summary>
    void PanelArea(int a,int b,int c,float nominal,float stiffness){
        ref V va=ref P[a];ref V vb=ref P[b];ref V vc=ref P[c];
        float dx=vb.x-va.x,dy=vb.y-va.y,dz=vb.z-va.z,ex=vc.x-va.x,ey=vc.y-va.y,ez=vc.z-va.z;
        float nx=dy*ez-dz*ey,ny=dz*ex-dx*ez,nz=dx*ey-dy*ex;float length=Sqrt(nx*nx+ny*ny+nz*nz);if(length<1e-10f)return;
        // Errors under 1.2% are ignored.
        float constraint=nominal-length;if(Math.Abs(constraint)<nominal*.012f)return;
        float inverse=1/length;nx*=inverse;ny*=inverse;nz*=inverse;
        float rbx=ey*nz-ez*ny,rby=ez*nx-ex*nz,rbz=ex*ny-ey*nx,rcx=ny*dz-nz*dy,rcy=nz*dx-nx*dz,rcz=nx*dy-ny*dx;
        float ax=(-(rbx+rcx)),ay=(-(rby+rcy)),az=(-(rbz+rcz));
        float a2=ax*ax+ay*ay+az*az,b2=rbx*rbx+rby*rby+rbz*rbz,c2=rcx*rcx+rcy*rcy+rcz*rcz,sum=a2+b2+c2;if(sum<1e-10f)return;
        float amount=constraint/sum*stiffness;
        va.x+=ax*amount;va.y+=ay*amount;va.z+=az*amount;vb.x+=rbx*amount;vb.y+=rby*amount;vb.z+=rbz*amount;vc.x+=rcx*amount;vc.y+=rcy*amount;vc.z+=rcz*amount;
    }
    /// <summary>
    /// Stiffness rises from .18 to .5 as relaxed grows; Advance calls this only when the material
    /// is locked and relaxed is above .06.
    /// </summary>
    void KeepPanelArea(){ float stiffness=.18f+.32f*Smooth(relaxed);
        for(int row=1;row<R;row+=1)for(int j=0;j<S;j+=1){int node=row*S+j,next=row*S+(j+1)%S;
            PanelArea(node,next,node-S,areaOuter[row],stiffness);PanelArea(next,next-S,node-S,areaInner[row],stiffness);}
    }
    void Advance(float dt,V flow,float density,V gravity,bool full,bool landed) {
        // Nothing runs until the parachute has started or the dynamic pressure exceeds .005.
        float rawQ=.5f*density*flow.Sq;if(EjectAge==0&&Lines==0&&Fill==0&&rawQ<=.005f)return;
        V rawFlow=flow;if(!haveFlow){filteredFlow=flow;filteredQ=rawQ;haveFlow=true;}
        float cutoff=1-(float)Math.Exp(-dt*3.45f);filteredFlow+=(flow-filteredFlow)*cutoff;
        // Flow eases at 3.45/s; pressure falls at 18/s but rises at 8/s.
        filteredQ+=(rawQ-filteredQ)*(1-(float)Math.Exp(-dt*(rawQ<filteredQ?18:8)));flow=filteredFlow;float q=filteredQ;
        // E.g. q=32 gives pressure .5.
        pressure=q/(q+32);apparent+=(gravity.Limit(20)-apparent)*(1-(float)Math.Exp(-dt*3.2f));
        // Locking freezes rest lengths in Shape and enables KeepPanelArea.
        materialLocked=landed||PaidMaterialFill>=1&&Lines>=.999f;
        relaxed=Sat(relaxed+dt*(landed?.55f:-1.5f));
        localSupport=Smooth(q/1.5f);
        if(!landed&&(q>.005f||EjectAge>0)){
            if(IsPacked)EjectAge=Math.Min(EjectTime,EjectAge+dt);
            else Lines=Sat(Lines+dt*Math.Min(2.5f,.65f+.2f*Sqrt(Math.Max(0,q))));
        }
        if(LidReleased)lidAge=Math.Min(5,lidAge+dt);
        slackAge=Lines>=.999f?Math.Min(1,slackAge+dt):0;if(TiesReleased)releaseAge=Math.Min(5,releaseAge+dt);
        // Fill begins ramping .12 s after full payout, over the next .6 s, scaled by localSupport.
        float requestedFill=landed?0:(ExternalFill>=0?ExternalFill:(full?1:Reef))*Smooth((slackAge-.12f)/.6f)*localSupport;
        // Opening speeds up with pressure and is 2.5 times faster toward a reefed target; closing
        // uses a fixed rate.
        float fillRate=requestedFill>Fill?(.42f+1.4f*pressure)*(full?1:2.5f)*sectors.OpeningRate:(landed?2.8f:1.84f);
        Fill=Sat(Fill+(requestedFill-Fill)*(1-(float)Math.Exp(-fillRate*dt)));
        clock+=dt;
        if(!IsPacked&&!landed&&q>0&&Lines>1e-4f){V aim=flow.Unit(Axis);
            float align=(1.1f+2.4f*pressure)*dt*localSupport*Smooth(Lines/.2f);
            if(V.Dot(Axis,aim)<-.995f)aim=(aim+right*.17f).Unit(Axis);
            // Axis turns toward the filtered flow. An antiparallel aim gets a sideways nudge, and
            // each step's turn is limited by dt.
            Axis=(Axis+((aim-Axis)*align).Limit(dt*(.65f+.55f*(1-Fill)))).Unit(Axis);}
        float payoutMounted=landed?0:Smooth((EjectAge-PayloadDelay)/.18f)*(q/(q+120))*(1-Smooth((Fill-.06f)/.48f));
        // Computed before PaidMaterialFill is raised, so after full payout rest lengths only
        // regrow at a new highest fill.
        bool deployedShape=Lines<.999f||Fill>=PaidMaterialFill;
        if(!landed)PaidMaterialFill=Math.Max(PaidMaterialFill,Fill);
        // Runs before Shape because Shape reads sectors.Edge.
        if(TiesReleased&&!landed)sectors.Advance(dt,Fill,localSupport,rawFlow,Axis,right,cosine,sine,Shade);
        Shape(false,payoutMounted,deployedShape);
        // Rate of the pull toward target for canopy nodes: stiff while packed, none once landed.
        float equilibrium=landed?0:(IsPacked?310:(23+182*pressure)*localSupport*(1-Smooth(relaxed)));
        if(landed)SettlingFlow.Sample(rawFlow,gravity,density,relaxed,right,Axis,cosine,sine,drift);
        // Decay factors for Integrate; canopy nodes use pulling and cord nodes use follow.
        float pulling=(float)Math.Exp(-dt*(3.4f+5.5f*pressure-.9f*relaxed)),
              follow=(float)Math.Exp(-dt*(2.2f+1.2f*pressure+1.8f*relaxed));
        // old is the pose before integration; normals, coil forces, contact sweeps and
        // UpdateSpeeds all read it.
        Array.Copy(P,old,Count);
        bool localFlows=!IsPacked&&!landed&&relaxed<.999f;
        if(localFlows)for(int j=0;j<S;j++)localFlowBySector[j]=flow*(1-.6f*Shade[j]);
        V trend=apparent*(.3f+.7f*relaxed),structureTrend=apparent*.95f;
        // Cord targets are pulled only while packed or paying out, which is also when Shape
        // refreshes them.
        float lineEquilibrium=IsPacked?260:Lines<.995f?19*(1-Smooth(Lines)):0;
        for(int i=0;i<Count;i++){
            float equilibriumRate=i<N?equilibrium:lineEquilibrium;V integrationTrend=i<N?trend:structureTrend;
            if(equilibriumRate!=0)integrationTrend+=(target[i]-P[i])*equilibriumRate;
            if(landed&&i<N)integrationTrend+=drift[i%S];
            // Cords get air drag toward the flow with the relative speed limited to 16, plus
            // coiling, plus BaseFlex when landed.
            if(i>=N){V toAir=flow-velocity[i];integrationTrend+=toAir.Limit(16)*(.07f*density)+CoilForce(i);integrationTrend+=landed?BaseFlex(i,apparent):default;}
            if(i<N&&localFlows){
                // The normal comes from neighbour differences in old. At the apex and skirt rings
                // the node stands in for the missing ring.
                ref V nextNode=ref old[neighbourNext[i]],previousNode=ref old[neighbourPrev[i]],beyondRow=ref old[i<S*(R-1)?i+S:i],behindRow=ref old[i>=S?i-S:i];
                float alongX=nextNode.x-previousNode.x,alongY=nextNode.y-previousNode.y,alongZ=nextNode.z-previousNode.z;
                float acrossX=beyondRow.x-behindRow.x,acrossY=beyondRow.y-behindRow.y,acrossZ=beyondRow.z-behindRow.z;
                float sailNormalX=acrossY*alongZ-acrossZ*alongY,
                      sailNormalY=acrossZ*alongX-acrossX*alongZ,
                      sailNormalZ=acrossX*alongY-acrossY*alongX;
                float normalLength=Sqrt(sailNormalX*sailNormalX+sailNormalY*sailNormalY+sailNormalZ*sailNormalZ);
                if(normalLength>1e-6f){float scale=1/normalLength;sailNormalX*=scale;sailNormalY*=scale;sailNormalZ*=scale;}
                else {sailNormalX=Axis.x;sailNormalY=Axis.y;sailNormalZ=Axis.z;}
                ref V sectorFlow=ref localFlowBySector[i%S];ref V nodeVelocity=ref velocity[i];
                float relativeX=sectorFlow.x-nodeVelocity.x,relativeY=sectorFlow.y-nodeVelocity.y,relativeZ=sectorFlow.z-nodeVelocity.z;
                float relativeNormal=sailNormalX*relativeX+sailNormalY*relativeY+sailNormalZ*relativeZ;
                // Normal drag saturates toward ±38, e.g. drag 130 gives 38*130/260=19.
                float drag=.5f*density*relativeNormal*Math.Abs(relativeNormal)*(1-.9f*relaxed),panelForce=38*drag/(130+Math.Abs(drag));
                float relativeSpeedSquared=relativeX*relativeX+relativeY*relativeY+relativeZ*relativeZ;
                // Only the tangential cloth term is capped to a speed of 12; drag was computed
                // before the cap.
                if(relativeSpeedSquared>144){float brake=12/Sqrt(relativeSpeedSquared);relativeX*=brake;relativeY*=brake;relativeZ*=brake;}
                float cloth=.46f*pressure;integrationTrend.x+=sailNormalX*panelForce+relativeX*cloth;integrationTrend.y+=sailNormalY*panelForce+relativeY*cloth;integrationTrend.z+=sailNormalZ*panelForce+relativeZ*cloth;
            }
            float rate=i<N?pulling:follow;
            ref V currentPosition=ref P[i];ref V currentVelocity=ref velocity[i];
            SolverKernels.Integrate(ref currentPosition,ref currentVelocity,ref integrationTrend,rate,dt,Radius*12);
        }
        // Packed nodes only follow targets; constraints start once unpacked, with two extra cord
        // passes near full payout.
        if(!IsPacked){for(int pass=0;pass<4;pass++)Solve(pass);if(materialLocked&&relaxed>.06f)KeepPanelArea();
            if(Lines>.936f){SolveCable(4);SolveCable(5);}}
        SolverKernels.UpdateSpeeds(P,old,velocity,1/dt,Radius*12);
    }
    /// <summary>
    /// Sums cross products of consecutive skirt nodes, a vector area of the skirt ring, and
    /// projects it on Axis.
    /// </summary>
    void Project(){V n=default;for(int idx=Skirt(0);idx<N;idx+=1)n+=V.Cross(P[idx],P[idx==N-1?Skirt(0):idx+1]);
        // The result is 0 while packed or paying out, normalised by Radius², and damped by relaxed
        // and low filtered pressure.
        reportedArea=IsPacked||Lines<.999f?0:Sat(Math.Abs(V.Dot(n,Axis))/(6.265257f*Radius*Radius))*(1-Smooth(relaxed))*(haveFlow?Smooth(filteredQ/.9f):1);}
    public void Step(float dt,V flow,float density,V gravity,bool full,IContact contact,bool landed=false,GroundPlane ground=default,V anchorTravel=default){
        // Written as negated comparisons so NaN inputs also return without stepping.
        if(!(dt>0)||!(flow.Sq<1e12f)||!(gravity.Sq<1e12f)||!(density>=0)||!(density<1000))return;
        // E.g. dt=.016 gives ceil(1.5998)=2 substeps; dt is capped at .08, giving 8.
        dt=Math.Min(dt,.08f);int substeps=Math.Max(1,(int)Math.Ceiling(dt/.010001f));Array.Copy(P,Prev,Count);
        ICableContact cable=contact as ICableContact;IFabricContact panels=contact as IFabricContact;IContactTransaction transaction=contact as IContactTransaction;
        // Travel and ground retention are divided evenly across the substeps.
        bool forceRestStateRetry=false;V substepTravel=anchorTravel*(1f/substeps);float terrainRetention=ground.Reach>0?ground.Retention(dt/substeps):1;
        if(contact is IContactFrame contactFrame)contactFrame.SetStepTravel(substepTravel);
        for(int substep=0;substep<substeps;substep+=1){
            Advance(dt/substeps,flow,density,gravity,full,landed);
            // After one rejection, contact is skipped for the rest of this Step's substeps.
            if(contact!=null&&PayloadVisible&&!forceRestStateRetry){
                if(envelope==null)envelope=new ContactEnvelope();
                envelope.Snapshot(P,velocity);
                bool accepted=false;
                if(transaction!=null)transaction.BeginValidatedSubstep();
                try{
                    // With cable contact, Resolve handles canopy nodes only and the cords go
                    // through ResolveSpan.
                    int finish=cable==null?Count:N;
                    for(int i=0;i<finish;i+=1)contact.Resolve(i,GroundPlane.SweepStart(old[i],substepTravel),ref P[i],ref velocity[i]);
                    // Spans are numbered rope*8+j, eight per cord.
                    if(cable!=null&&Lines>.015f)for(int i=0;i<Cords;i++)for(int j=0;j<=Interior;j++){int after=Link(i,j),span=i*(Interior+1)+j;V oldAfter=GroundPlane.SweepStart(old[after],substepTravel);
                        // The mount is passed as a local copy, so changes to it are not kept.
                        if(j==0){V mount=mounts[i];V noMotion=default;cable.ResolveSpan(span,-1,after,GroundPlane.SweepStart(mount,substepTravel),oldAfter,ref mount,ref P[after],ref noMotion,ref velocity[after]);}
                        else{int before=Link(i,j-1);cable.ResolveSpan(span,before,after,GroundPlane.SweepStart(old[before],substepTravel),oldAfter,ref P[before],ref P[after],ref velocity[before],ref velocity[after]);}}
                    if(panels!=null)panels.ResolvePanels(P,old,velocity,substepTravel);
                    // A transaction without corrections is accepted directly; otherwise the
                    // envelope decides.
                    accepted=transaction!=null&&!transaction.HadCorrections||envelope.Accept(P,velocity,Radius,lineStep,landed);
                    if(!accepted){RejectedContactSteps+=1;forceRestStateRetry=true;}
                }
                finally{if(transaction!=null)transaction.EndValidatedSubstep(accepted);}
            }
            if(ground.Reach>0)for(int node=0;node<Count;node+=1)ground.Resolve(ref P[node],ref velocity[node],terrainRetention);
        }
        // Area grows at 5.5/s and shrinks at 3.6/s, or 7/s when landed, then snaps to 0 below
        // 5e-5.
        Project();float response=1-(float)Math.Exp(-dt*(landed?7:reportedArea<Area?3.6f:5.5f));Area+=(reportedArea-Area)*response;if(Area<5e-5f)Area=0;
    }
    /// <summary>
    /// Rejects values outside 0..1 or NaN, and ignores any value not above PaidMaterialFill.
    /// </summary>
    public void RestoreMaterial(float paid){
        if(!(paid>=0)||!(paid<=1))throw new ArithmeticException("Invalid saved main fabric");
        if(paid<=PaidMaterialFill)return;
        float redeployedFill=Fill;
        Fill=PaidMaterialFill=paid;
        if(Lines>=.999f){slackAge=1;releaseAge=3;}
        materialLocked=false;
        // Rest lengths are rebuilt at the saved fill; Fill is restored afterwards so only the
        // material changes.
        Shape(true,0,true);
        // Positions snap to the new targets only when relaxed is above 0.
        if(relaxed>0){Array.Copy(target,P,Count);Array.Copy(P,Prev,Count);}
        Fill=redeployedFill;
    }
    public void RestorePose(float age,bool landed){
        // Clamps EjectAge to 0..EjectTime. A landed pose starts partly relaxed with zero Area.
        EjectAge=Sat(age/EjectTime)*EjectTime;lidAge=LidReleased?Math.Max(0,EjectAge-LidDelay):0;if(Lines>0||Fill>0)lidAge=3;if(landed){relaxed=.65f;Area=0;if(Lines>=.999f){slackAge=1;releaseAge=3;}}
        Shape(true,0,true);Array.Copy(target,P,Count);Array.Copy(P,Prev,Count);
    }
    public void Weights(out float stowed,out float semi,out float deployed){
        // E.g. Reef .3 gives r=.09: Area .09 yields weights 0,1,0; Area 1 yields 0,0,1; Area 0
        // yields 1,0,0.
        float r=Reef*Reef;deployed=Sat((Area-r)/(1-r));stowed=Sat(1-Area/r);semi=Math.Max(0,1-deployed-stowed);
    }
}}
