/*
 * Tests a car against a standing person's box and pushes the person clear of it.
 */
using UnityEngine;

namespace FentaTra {
public static class CrewContactRules {
	public const float Radius=0.34f;
	/// <summary>
	/// Speeds of 2 m/s or less give 3, and 20 or more give 8. A speed of 14 gives round(6.33),
	/// which is 6.
	/// </summary>
	public static float Penalty(float metersPerSecond)=>Mathf.Clamp(Mathf.Round(3+5*Mathf.Clamp01((Mathf.Abs(metersPerSecond)-2)/18)),3,8);
	public static SolidBox Person(Vector3 feet)=>SolidBox.Make(feet+Vector3.up*0.85f,new Vector3(0.68f,1.70f,0.68f),Quaternion.identity);
	public static bool Hit(RaceCar car,Vector3 feet,out Vector3 normal){
		normal=Vector3.zero;
		if(Mathf.Abs(feet.y-car.position.y)>2.2f)return false;
		var person=Person(feet);var next=SolidBox.Car(car,car.position);
		// The sweep from the previous position catches a car that crosses the box within one step,
		// and the overlap catches one that is already inside.
		return SolidBox.Sweep(SolidBox.Car(car,car.previousPosition),person,car.position-car.previousPosition,out _,out normal)
			||SolidBox.Overlap(next,person,out normal,out _);
	}
	public static Vector3 Separate(RaceCar car,Vector3 feet,float extra=0){
		if(Mathf.Abs(feet.y-car.position.y)>2.5f)return feet;
		var next=SolidBox.Car(car,car.position);var person=Person(feet);person.halfX+=extra;person.halfZ+=extra;
		if(SolidBox.Overlap(next,person,out var normal,out var depth))feet+=normal*(depth+0.035f);
		return feet;
	}
}}
