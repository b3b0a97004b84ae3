/*
 * Collects per-area timing samples in milliseconds and summarises them as JSON. Because of the
 * Conditional attribute, calls to Begin, End, Frame and Reset are dropped unless ONLINE_PROFILE is
 * defined. In that case ReportJson reports zero counts. Samples accumulate until Reset.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

namespace FentaTra
{
    public static class OnlineMetrics
    {
        public enum Area { Frame, Receive, Tick, Publish, Accept, Contact, Crew }
        /// <summary>
        /// Each area has one start stamp, so a nested Begin for the same area overwrites the
        /// earlier one.
        /// </summary>
        static readonly long[] starts=new long[7];
        static readonly List<double>[] samples={new(),new(),new(),new(),new(),new(),new()};

        [Conditional("ONLINE_PROFILE")]
        public static void Begin(Area area){starts[(int)area]=Stopwatch.GetTimestamp();}
        [Conditional("ONLINE_PROFILE")]
        public static void End(Area area){samples[(int)area].Add((Stopwatch.GetTimestamp()-starts[(int)area])*1000.0/Stopwatch.Frequency);}
        [Conditional("ONLINE_PROFILE")]
        public static void Frame(float dt){samples[(int)Area.Frame].Add(dt*1000.0);}
        [Conditional("ONLINE_PROFILE")]
        public static void Reset(){foreach(var l in samples)l.Clear();}

        [Serializable] public sealed class Stat
        {
            public string area; public int count; public double mean,p50,p95,p99,max;
        }
        [Serializable] public sealed class Report
        {
            public Stat[] stats; public string gpu; public int width,height;
        }
        public static string ReportJson()
        {
            var report=new Report{stats=new Stat[7],gpu=SystemInfo.graphicsDeviceName,width=Screen.width,height=Screen.height};
            for(int i=0;i<7;i++)
            {
                var sorted=samples[i].ToArray(); Array.Sort(sorted); double sum=0; foreach(double value in sorted)sum+=value;
                report.stats[i]=new Stat{area=((Area)i).ToString(),count=sorted.Length,mean=sorted.Length==0?0:sum/sorted.Length,
                    p50=At(sorted,.5),p95=At(sorted,.95),p99=At(sorted,.99),max=At(sorted,1)};
            }
            return JsonUtility.ToJson(report,true);
        }
        /// <summary>
        /// Picks a sorted sample by truncated rank. With 10 samples, p95 is index (int)(9*0.95) = 8
        /// and max is index 9.
        /// </summary>
        static double At(double[] a,double q){return a.Length==0?0:a[Math.Min(a.Length-1,(int)((a.Length-1)*q))];}
    }
}
