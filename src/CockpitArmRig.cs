/*
 * Shapes two tube meshes from fixed elbow points in the body's space to grip points on a turned
 * steering wheel. The constructor builds the shared UV and triangle grid once. Pose then rotates
 * the wheel and rewrites only the positions and normals in the kept arrays, because the grip
 * points are read through the wheel's transform.
 */
using UnityEngine;

namespace FentaTra {
public sealed class CockpitArmRig {
	public const float MaxWheelDegrees=28f;
	const int Rings=15,Sides=16;
	readonly Transform body,wheel;
	readonly GameObject root;
	readonly Mesh[] meshes=new Mesh[2];
	readonly Vector3[][] vertices=new Vector3[2][],normals=new Vector3[2][];
	float lastInput=float.NaN;
	/// <summary>
	/// An 18 degree tilt about X comes first, then a roll about forward, so an input of 0.5 gives
	/// -14 degrees.
	/// </summary>
	public static Quaternion WheelRotation(float input)=>Quaternion.Euler(18f,0f,0f)*Quaternion.AngleAxis(-Mathf.Clamp(input,-1f,1f)*MaxWheelDegrees,Vector3.forward);
	public static Vector3 WristLocal(int side)=>new Vector3(side*0.172f,-0.046f,-0.034f);
	public static Vector3 ElbowLocal(int side)=>new Vector3(side*0.215f,0.600f,-0.520f);
	public CockpitArmRig(Transform body,Transform wheel,Material fabric){
		this.body=body;this.wheel=wheel;
		root=new("Connected driver forearms");root.transform.SetParent(body,false);
		// Each ring repeats its first vertex at x=Sides so the texture seam gets its own UVs: 15
		// rings of 17 give 255 vertices.
		var uv=new Vector2[(Rings)*(Sides+1)];var tri=new int[(Rings-1)*Sides*6];int ti=0;
		for(int y=0;y<Rings;y++)for(int x=0;x<=Sides;x++){int i=y*(Sides+1)+x;uv[i]=new Vector2(x/(float)Sides*2f,y/(float)(Rings-1)*5f);if(y<Rings-1&&x<Sides){int a=i+Sides+1;tri[ti++]=i;tri[ti++]=i+1;tri[ti++]=a;tri[ti++]=i+1;tri[ti++]=a+1;tri[ti++]=a;}}
		for(int arm=0;arm<2;arm++){vertices[arm]=new Vector3[uv.Length];normals[arm]=new Vector3[uv.Length];var m=new Mesh{name=arm==0?"Left continuous sleeve":"Right continuous sleeve"};m.MarkDynamic();m.vertices=vertices[arm];m.normals=normals[arm];m.uv=uv;m.triangles=tri;meshes[arm]=m;var o=new GameObject(m.name);o.transform.SetParent(root.transform,false);o.AddComponent<MeshFilter>().sharedMesh=m;o.AddComponent<MeshRenderer>().sharedMaterial=fabric;}
		Pose(0);
	}
	public void SetVisible(bool visible){if(root.activeSelf!=visible)root.SetActive(visible);}
	public Vector3 Wrist(int side)=>body.InverseTransformPoint(wheel.TransformPoint(WristLocal(side)));
	/// <summary>
	/// This is the first vertex of the last ring, a point on the rim at the wrist, not the ring's
	/// center.
	/// </summary>
	public Vector3 SleeveEnd(int arm)=>vertices[arm][(Rings-1)*(Sides+1)];
	/// <summary>
	/// The wheel turns on every call, but the mesh is rebuilt only when the clamped input moves by
	/// at least 0.00001. The NaN start makes the first call rebuild.
	/// </summary>
	public void Pose(float input){input=Mathf.Clamp(input,-1f,1f);wheel.localRotation=WheelRotation(input);if(Mathf.Abs(input-lastInput)<0.00001f)return;lastInput=input;
		for(int arm=0;arm<2;arm++){int side=arm==0?-1:1;Vector3 elbow=ElbowLocal(side),wrist=Wrist(side);Vector3 wheelInward=body.InverseTransformDirection(wheel.TransformDirection(new Vector3(0,-0.8f,-0.6f))).normalized;Vector3 end=wrist+wheelInward*0.072f;Vector3 control=Vector3.Lerp(elbow,wrist,0.42f)+new Vector3(side*0.008f,-0.020f,-0.035f);
			// This is a cubic Bezier from elbow to wrist, with 'end' pulled 0.072 along the
			// wheel's inward direction. The radius tapers from 0.044 to 0.0275, with a ripple that
			// is zero at both ends.
			for(int y=0;y<Rings;y++){float t=y/(float)(Rings-1),u=1-t;Vector3 p=u*u*u*elbow+3*u*u*t*control+3*u*t*t*end+t*t*t*wrist;Vector3 tangent=(3*u*u*(control-elbow)+6*u*t*(end-control)+3*t*t*(wrist-end)).normalized;Vector3 n=Vector3.Cross(Vector3.up,tangent).normalized;Vector3 b=Vector3.Cross(tangent,n).normalized;float radius=Mathf.Lerp(0.044f,0.0275f,t)*(1+0.035f*Mathf.Sin(t*36)*Mathf.Sin(t*Mathf.PI));for(int x=0;x<=Sides;x++){float a=x*Mathf.PI*2f/Sides;Vector3 direction=n*Mathf.Cos(a)+b*Mathf.Sin(a);int i=y*(Sides+1)+x;vertices[arm][i]=p+direction*radius;normals[arm][i]=direction;}}
			meshes[arm].vertices=vertices[arm];meshes[arm].normals=normals[arm];meshes[arm].RecalculateBounds();}
	}
	public void Dispose(){foreach(var m in meshes)if(m!=null){if(Application.isPlaying)Object.Destroy(m);else Object.DestroyImmediate(m);}}
}}
