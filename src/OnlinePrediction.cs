/*
 * Predicts the local car on a private copy of it. Step applies each input at once and keeps it
 * pending. Reconcile resets the copy to the server state, drops the inputs the server has
 * acknowledged and replays the rest. Any visible jump becomes an offset that Present decays. Step
 * does nothing until the first Reconcile.
 */
using System.Collections.Generic;
using UnityEngine;

namespace FentaTra
{
    public sealed class OnlinePrediction
    {
        readonly RaceCar car; struct Frame { public int seq; public DriverInput input; public float dt,time; }
        readonly List<Frame> pending=new(128); Vector3 correction; float yawCorrection; bool initialized;
        public int Pending=>pending.Count;
        public float LastCorrection{get; private set;}

        public OnlinePrediction(RaceCar source)
        {
            // The copy has automatic and AI physics off and is reset to the source's lap target,
            // tyre kind and grid slot.
            car=new RaceCar(source.track,0,source.teamId){automatic=false,aiPhysics=false};
            car.Reset(source.progress.targetLaps,source.tyres.Kind,source.GridSlot);
        }

        public void Reconcile(OnlineCarState state,float time)
        {
            var oldPosition=car.position+correction; float oldYaw=car.yaw+yawCorrection;
            car.RestorePrediction(state); pending.RemoveAll(p=>p.seq<=state.inputAck);
            // A retired or finished car, or pit phase 2, is taken as the server state with no
            // replay or smoothing.
            if(state.retired||state.finished||state.pitPhase==2)
            {
                pending.Clear(); correction=Vector3.zero; yawCorrection=0; initialized=true; return;
            }
            foreach(var f in pending)
            {
                car.CaptureSteering(); var input=f.input; input.Apply(car,f.dt); car.Tick(f.dt,f.time,f.time,true);
            }
            LastCorrection=initialized?Vector3.Distance(oldPosition,car.position):0;
            // A jump under 8 units is hidden by an offset that keeps the shown pose where it was.
            // A larger jump snaps immediately.
            bool smooth=initialized&&LastCorrection<8; correction=smooth?oldPosition-car.position:Vector3.zero;
            yawCorrection=smooth?Mathf.DeltaAngle(car.yaw,oldYaw):0; initialized=true;
        }

        public void Step(int sequence,DriverInput input,float dt,float time)
        {
            if(!initialized)return;
            // At most 120 inputs are kept, and the oldest is dropped first.
            if(pending.Count>=120)pending.RemoveAt(0);
            car.CaptureSteering();
            pending.Add(new Frame{seq=sequence,input=input,dt=dt,time=time});
            input.Apply(car,dt); car.Tick(dt,time,time,true);
        }

        public void Present(RaceCar target,float dt,float fraction)
        {
            // The offset decays with a 0.1 s time constant. One 0.016 s frame keeps about 85%, and
            // after 0.1 s about 37% remains.
            correction*=Mathf.Exp(-dt/.1f); yawCorrection*=Mathf.Exp(-dt/.1f);
            target.position=Vector3.Lerp(car.previousPosition,car.position,fraction)+correction;
            target.yaw=Mathf.LerpAngle(car.previousRotation.eulerAngles.y,car.yaw,fraction)+yawCorrection;
            car.Render(fraction);target.SetOnlineSteering(car.RenderSteer,car.RenderSteerDegrees);target.AnimateOnlineVisuals(dt);
        }
    }
}
