/*
 * Holds a scalar change and a vector change that share one countdown, and pays them out over later
 * steps.
 */
using UnityEngine;

namespace FentaTra {
// Spreads an impact's change over a short crush time instead of applying it
// all at once.
public sealed class ContactResponse {
	public const float CrushSeconds=0.14f;
	float remaining;
	public float Pending{get;private set;}
	public Vector3 PendingVelocity{get;private set;}
	public float Remaining=>remaining;
	public void Restore(float pending,float seconds){Pending=pending;remaining=Mathf.Clamp(seconds,0f,CrushSeconds);if(remaining==0)Pending=0;}
	public void Reset(){Pending=remaining=0;PendingVelocity=Vector3.zero;}
	public void RestoreVector(Vector3 pending)=>PendingVelocity=pending;
	public void Add(Vector3 delta){if(float.IsNaN(delta.sqrMagnitude)||float.IsInfinity(delta.sqrMagnitude))return;PendingVelocity+=delta;remaining=Mathf.Max(remaining,CrushSeconds);}
	/// <summary>
	/// This reads remaining without lowering it, since only Step advances the countdown. Calling it
	/// before Step in the same step gives both changes the same fraction.
	/// </summary>
	public Vector3 StepVector(float dt){if(dt<=0||remaining<=0)return Vector3.zero;var step=PendingVelocity*Mathf.Min(1,dt/remaining);PendingVelocity-=step;return step;}
	public void Add(float delta){if(float.IsNaN(delta)||float.IsInfinity(delta))return;Pending+=delta;remaining=Mathf.Max(remaining,CrushSeconds);}
	public float Step(float dt){
		if(dt<=0||remaining<=0)return 0;
		// Paying Pending*dt/remaining spreads the change evenly. For example, 1 with 0.14 left and
		// dt 0.02 pays about 0.143 on each step.
		float amount=Mathf.Min(1f,dt/remaining),apply=Pending*amount;
		Pending-=apply;remaining=Mathf.Max(0,remaining-dt);
		if(remaining==0)Pending=0;
		return apply;
	}
	// Longitudinal crush is heading times normal speed.
	public static float WallDelta(Vector3 velocity,Vector3 heading,Vector3 normal)=>-Mathf.Max(0,Vector3.Dot(velocity,normal))*Vector3.Dot(heading,normal);
}}
