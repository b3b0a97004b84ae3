/*
 * Counts impacts and queues one sound event for each contact with positive speed, for a consumer
 * to drain with Take. Speeds arrive in m/s and are kept in km/h, so 10 becomes 36.
 */
using System.Collections.Generic;
using UnityEngine;

namespace FentaTra {
public sealed class CollisionFeedback {
	public int Count{get;private set;}
	public float LastRelativeKph{get;private set;}
	public int Pending=>pending.Count;
	readonly Queue<ImpactSoundEvent> pending=new();
	public void Record(float relativeMps) {
		if(relativeMps<=0f)return;
		Count++;LastRelativeKph=relativeMps*3.6f;
		pending.Enqueue(new ImpactSoundEvent{grade=CrashRules.Grade(relativeMps),relativeKph=relativeMps*3.6f});
	}
	public bool Take(out ImpactSoundEvent hit){if(pending.Count>0){hit=pending.Dequeue();return true;}hit=default;return false;}
	public void ClearPending()=>pending.Clear();
	/// <summary>
	/// LastRelativeKph keeps its value.
	/// </summary>
	public void Reset(){pending.Clear();Count=0;}
}}
