/*
 * Stores up to 32 timestamped snapshots of a car and answers its pose and steering at any time. A
 * time between two snapshots is interpolated. Times before the first snapshot clamp to it, and
 * pose queries past the last snapshot extrapolate briefly. Stored times strictly increase, so no
 * interpolation divides by zero.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FentaTra
{
    public sealed class OnlineMotionBuffer
    {
        struct SamplePoint
        {
            public double time; public Vector3 position,drift; public float yaw,speed,steer,angle;
        }
        readonly List<SamplePoint> points=new(32);
        public bool Discontinuity{get; private set;}
        public int Count=>points.Count;

        public void Add(OnlineCarState s,double time)
        {
            // Discontinuity reports only on the most recent Add.
            Discontinuity=false;
            var next=new SamplePoint{time=time,position=new Vector3(s.x,s.y,s.z),yaw=s.yaw,speed=s.speed,
                steer=s.steer,drift=new Vector3(s.driftX,0,s.driftZ),angle=s.steer*VehiclePhysics.MaxSteer(s.speed)};
            if(points.Count>0)
            {
                var last=points[points.Count-1];
                // Out-of-order snapshots are dropped, and a snapshot with the same timestamp
                // replaces the last one.
                if(time<last.time) return;
                if(time==last.time){points[points.Count-1]=next;return;}
                // A jump longer than 25 plus the distance the last speed covers clears the
                // history. At speed 40 with a 0.1 s gap, the limit is 29.
                if(Vector3.Distance(last.position,next.position)>25+Math.Abs(last.speed)*(time-last.time))
                {
                    points.Clear(); Discontinuity=true;
                }
            }
            points.Add(next);
            if(points.Count>32) points.RemoveAt(0);
        }
        public void Steering(double time,out float input,out float angle)
        {
            input=angle=0;
            if(points.Count==0)return;
            var previous=points[0];
            // The loop stops once the previous sample is not older than the query time. Times
            // before the first sample and after the last sample both fall through to the held
            // value below.
            for(int i=1;i<points.Count&&time>previous.time;previous=points[i],i++)
            {
                var next=points[i]; if(time>next.time)continue;
                float f=(float)((time-previous.time)/(next.time-previous.time));
                input=Mathf.Lerp(previous.steer,next.steer,f); angle=Mathf.Lerp(previous.angle,next.angle,f); return;
            }
            input=previous.steer; angle=previous.angle;
        }
        public bool Sample(double time,out Vector3 position,out float yaw)
        {
            position=Vector3.zero;yaw=0;
            if(points.Count==0)return false;
            var previous=points[0]; if(time<=previous.time){position=previous.position;yaw=previous.yaw;return true;}
            for(int i=1;i<points.Count;i++)
            {
                var next=points[i];
                if(time<=next.time)
                {
                    float f=(float)((time-previous.time)/(next.time-previous.time));
                    position=Vector3.Lerp(previous.position,next.position,f);
                    yaw=Mathf.LerpAngle(previous.yaw,next.yaw,f); return true;
                }
                previous=next;
            }
            // Extrapolates along the last heading plus drift for at most 0.15 s. At speed 30, that
            // is at most 4.5 units ahead.
            var velocity=Quaternion.Euler(0,previous.yaw,0)*Vector3.forward*previous.speed+previous.drift;
            position=previous.position+velocity*(float)Math.Min(.15,Math.Max(0,time-previous.time)); yaw=previous.yaw;
            return true;
        }
    }
}
