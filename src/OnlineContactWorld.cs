/*
 * Resolves overlaps between up to eight cars' render poses, and optionally between each car and
 * the track, then writes the resolved poses back to the cars and their models. Each slot keeps its
 * last resolved pose between calls. Every call moves that pose toward the car's new render pose in
 * sub-steps and pushes pairs apart by equal amounts. Because the stored poses carry over, each
 * call starts from the previous call's result unless the slots are rebased.
 */
using System.Collections.Generic;
using UnityEngine;

namespace FentaTra
{
    public sealed class OnlineContactWorld
    {
        /// <summary>
        /// Counts every push applied, summed over all calls. Clear does not reset it.
        /// </summary>
        public int Corrections { get; private set; }
        /// <summary>
        /// safe holds each slot's resolved pose, moves holds this call's remaining displacement,
        /// and before holds the pose at the start of the current sub-step.
        /// </summary>
        readonly Vector3[] safe=new Vector3[8], moves=new Vector3[8], before=new Vector3[8];
        readonly float[] yaw=new float[8], turn=new float[8];
        readonly RaceCar[] owners=new RaceCar[8];
        int count;

        /// <summary>
        /// Setting count to zero makes the next call with any cars rebase every slot to its current
        /// render pose.
        /// </summary>
        public void Clear()
        {
            count=0;
        }

        /// <summary>
        /// Builds the collision box. At zero steer the half width is max(1.2, 0.95+0.23)+0.02 =
        /// 1.22, giving a box 2.44 wide, 1.46 high and 5.52 long. The centre sits 0.085 forward and
        /// 0.73 up from p. Steering raises the sine term, so the box widens as the wheels turn.
        /// </summary>
        public static SolidBox Shape(RaceCar c, Vector3 p, float heading)
        {
            float angle=c.steer*VehiclePhysics.MaxSteer(c.speed)*Mathf.Deg2Rad, width=Mathf.Max(1.2f,.95f+.23f*Mathf.Abs(Mathf.Cos(angle))+.37f*Mathf.Abs(Mathf.Sin(angle)))+.02f;
            var r=Quaternion.Euler(0,heading,0);
            return SolidBox.Make(p+r*Vector3.forward*.085f+Vector3.up*.73f,new Vector3(width*2,1.46f,5.52f),r);
        }

        public void Constrain(List<RaceCar> cars, bool world=true)
        {
            try { ConstrainCars(cars,world); }
            finally { }
        }

        void ConstrainCars(List<RaceCar> cars, bool world)
        {
            // Only the first eight cars are handled because every buffer holds eight entries. A
            // change in count rebases every slot, and a change of car at a slot rebases that slot,
            // to its current render pose.
            int n=Mathf.Min(8,cars.Count); int split=1; bool rebase=count!=n;
            for(int i=0;i<n;i++)
            {
                var c=cars[i]; float h=c.renderRotation.eulerAngles.y;
                if(rebase||owners[i]!=c){owners[i]=c; safe[i]=c.renderPosition; yaw[i]=h;}
                moves[i]=c.renderPosition-safe[i]; turn[i]=Mathf.DeltaAngle(yaw[i],h);
                // Picks sub-steps so that no car moves more than 1.5 or turns more than 5 degrees
                // in one step. A 4-unit move needs ceil(2.67) = 3 steps, and a 12-degree turn
                // needs ceil(2.4) = 3 steps.
                split=Mathf.Max(split,Mathf.CeilToInt(Mathf.Max(moves[i].magnitude/1.5f,Mathf.Abs(turn[i])/5)));
            }
            count=n; split=Mathf.Min(12,split);
            for(int seg=0;seg<split;seg++)
            {
                for(int i=0;i<n;i++){before[i]=safe[i]; safe[i]+=moves[i]/split; yaw[i]+=turn[i]/split;}
                // Relaxation runs up to 16 passes and stops early once a pass moves nothing.
                for(int pass=0;pass<16;pass++)
                {
                    bool changed=false;
                    for(int a=0;a<n;a++) for(int b=a+1;b<n;b++)
                    {
                        SolidBox A=Shape(cars[a],safe[a],yaw[a]), B=Shape(cars[b],safe[b],yaw[b]); Vector3 normal; float depth;
                        if(pass==0)
                        {
                            SolidBox A0=Shape(cars[a],before[a],yaw[a]), B0=Shape(cars[b],before[b],yaw[b]);
                            var delta=safe[a]-before[a]-(safe[b]-before[b]); float fraction; Vector3 n0,n1; float d0;
                            // On the first pass only, a sweep from the sub-step's start poses
                            // catches pairs that would pass through each other without overlapping
                            // at the end. It is skipped when they already overlapped at the start.
                            if(!SolidBox.Overlap(A0,B0,out n1,out d0)&&SolidBox.Sweep(A0,B0,delta,out fraction,out n0))
                            {
                                float closing=Mathf.Max(0,Vector3.Dot(delta,n0));
                                // The push is the unfinished closing distance plus a 0.002 margin,
                                // split equally between the two cars. For closing 0.4 and fraction
                                // 0.25, each car moves (0.3+0.002)/2 = 0.151.
                                var move=n0*(closing*(1-fraction)+.002f)*.5f;
                                safe[a]-=move; safe[b]+=move; Corrections++; changed=true;
                                A=Shape(cars[a],safe[a],yaw[a]); B=Shape(cars[b],safe[b],yaw[b]);
                            }
                        }
                        if(!SolidBox.Overlap(A,B,out normal,out depth)) continue;
                        // Any remaining overlap is removed by its depth plus a 0.006 margin, half
                        // applied to each car.
                        var separation=normal*(depth+.006f)*.5f; safe[a]-=separation; safe[b]+=separation; Corrections++; changed=true;
                    }
                    // The first pass gives the world check the sub-step's start pose, so it can
                    // detect passing through a solid. Later passes give it the current resolved
                    // pose.
                    if(world) for(int i=0;i<n;i++) changed|=ConstrainWorld(cars[i],i,pass==0?before[i]:safe[i]);
                    if(!changed) break;
                }
            }
            for(int i=0;i<n;i++)
            {
                var c=cars[i]; c.renderPosition=safe[i];
                // Only the heading is replaced, so pitch and roll from the render rotation are
                // kept.
                var e=c.renderRotation.eulerAngles; e.y=yaw[i]; c.renderRotation=Quaternion.Euler(e);
                if(c.model!=null) c.model.SetPositionAndRotation(c.renderPosition,c.renderRotation);
            }
        }

        /// <summary>
        /// Places the car at its slot pose so that the track solids and projection, which read
        /// car.position, act on that pose. The finally block restores the simulation pose even if a
        /// call throws. Returns true when the slot moved by more than 1e-4.
        /// </summary>
        bool ConstrainWorld(RaceCar c, int i, Vector3 from)
        {
            var backup=c.position; float h=c.yaw; var oldSafe=safe[i]; Vector3 normal;
            try
            {
                c.position=safe[i]; c.yaw=yaw[i];
                c.track.solids.Resolve(c,from,out normal);
                var p=c.track.Project(c.position,c.index,34); float carHalf=Shape(c,c.position,yaw[i]).Radius(c.track.right[p.index])+.21f;
                // The car's centre may lie at most the barrier distance minus its half extent plus
                // 0.21 from the centreline, on either side.
                float hi=c.track.BarrierAt(p.index)-carHalf,lo=-hi;
                // Inside the pit range, an opening widens the upper limit to the pit barrier. A
                // car in the pit lane is instead held between the track barrier and the pit
                // barrier.
                if(PitLane.InRange(p.distance)){ if(PitLane.Opening(p.distance)) hi=PitLane.Barrier-carHalf; else if(c.inPitLane){lo=c.track.Definition.Barrier+carHalf;hi=PitLane.Barrier-carHalf;} }
                // Removes only the lateral excess along the track's right vector. For lateral 6
                // and hi 5, the car moves 1 back toward the centre.
                c.position-=c.track.right[p.index]*(p.lateral-Mathf.Clamp(p.lateral,lo,hi));
                safe[i]=c.position;
            }
            finally
            {
                c.position=backup; c.yaw=h;
            }
            normal=oldSafe-safe[i];
            return normal.sqrMagnitude>1e-8f;
        }
    }
}
