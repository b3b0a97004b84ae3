/*
 * Builds one glass tube along a quadratic curve in the car's space, widening near its top, and
 * renders it with a transparent shader that casts and receives no shadows. Install adds at most
 * one tube per car. Each frame, LateUpdate applies the static Visible flag and a clamped Opacity,
 * which all instances share, so a change takes effect without rebuilding.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace FentaTra {
// The single clear Halo support: a glass tube on the chassis centerline that
// swells slightly towards its upper end.
public sealed class CockpitHalo : MonoBehaviour {
	Material material;Mesh mesh;MeshRenderer haloRenderer;
	public const float DefaultOpacity=0.30f;
	public static float Opacity=DefaultOpacity;
	public static bool Visible=true;

	public static void Install(Transform car,int player) {
		// The name lookup stops a second install on the same car from adding another tube. The
		// layer is 12 plus the player index.
		if(!RealismLook.Enabled||car.Find("Cockpit glass pillar")!=null)return;
		var go=new GameObject("Cockpit glass pillar");go.transform.SetParent(car,false);go.layer=12+player;
		go.AddComponent<CockpitHalo>().Build();
	}
	void Build(){
		var verts=new List<Vector3>();var uvs=new List<Vector2>();var tris=new List<int>();
		const int loops=48,sides=32;
		for(int row=0;row<=loops;row++){
			float v=row/(float)loops;Vector3 a=new(0,0.86f,0.430f),b=new(0,1.06f,.510f),c=new(0,1.265f,.545f);
			Vector3 p=(1-v)*(1-v)*a+2*v*(1-v)*b+v*v*c;
			// Crossing the tangent with X gives a direction in the YZ plane that is perpendicular
			// to the curve, and this pairs with X to span each ring.
			Vector3 tangent=(2*(1-v)*(b-a)+2*v*(c-b));tangent=Vector3.Cross(tangent.normalized,Vector3.right);
			Vector3 normal=tangent.normalized;
			// The radius stays 0.024 up to v=0.78, then eases to 0.035 at the top.
			float swell=Mathf.SmoothStep(0,1,Mathf.InverseLerp(0.78f,1,v));float radius=0.024f+0.011f*swell;
			for(int i=0;i<=sides;i++){
				float angle=i*Mathf.PI*2/sides;
				Vector3 offset=Vector3.right*Mathf.Cos(angle)+normal*Mathf.Sin(angle);
				verts.Add(p+offset*radius);uvs.Add(new Vector2(i/(float)sides,v));
				if(row>0&&i<sides){
					int a2=row*(sides+1)+i,a1=a2-(sides+1);
					tris.AddRange(new[]{a1,a2+1,a2,a1,a1+1,a2+1});
				}
			}
		}
		mesh=new Mesh{name="Glass central Halo support"};mesh.SetVertices(verts);mesh.SetUVs(0,uvs);mesh.SetTriangles(tris,0);
		mesh.RecalculateNormals();
		// Average the normals on both sides of the seam so the tube shades
		// smoothly there.
		var normals=mesh.normals;
		// Column 0 and column sides hold the same positions and differ only in U, so they would
		// otherwise get separate normals.
		for(int row=0;row<=loops;row++){int a=row*(sides+1),b=a+sides;var n=(normals[a]+normals[b]).normalized;normals[a]=normals[b]=n;}
		mesh.normals=normals;
		mesh.RecalculateBounds();
		material=new Material(Resources.Load<Shader>("CockpitHalo")){name="Clear glass Halo support"};
		material.SetFloat("_Opacity",Opacity);
		material.SetTexture("_CarbonTex",Resources.Load<Texture2D>("PreviewCarbon"));
		gameObject.AddComponent<MeshFilter>().sharedMesh=mesh;
		haloRenderer=gameObject.AddComponent<MeshRenderer>();haloRenderer.sharedMaterial=material;haloRenderer.shadowCastingMode=ShadowCastingMode.Off;haloRenderer.receiveShadows=false;
	}
	/// <summary>
	/// Build sets the opacity without a clamp, but here it is held between 0.05 and 0.55 every
	/// frame.
	/// </summary>
	void LateUpdate(){if(haloRenderer!=null)haloRenderer.enabled=Visible;if(material!=null)material.SetFloat("_Opacity",Mathf.Clamp(Opacity,0.05f,0.55f));}
	void OnDestroy(){if(Application.isPlaying){if(mesh!=null)Destroy(mesh);if(material!=null)Destroy(material);}else{if(mesh!=null)DestroyImmediate(mesh);if(material!=null)DestroyImmediate(material);}}
}}
