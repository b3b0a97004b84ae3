/*
 * Runs the camera image through a FilmicResponse shader from Resources, loading it on first
 * render; while the shader is missing or unsupported the frame is copied unchanged and loading is
 * tried again next frame.
 */
using UnityEngine;

namespace FentaTra {
	[RequireComponent(typeof(Camera))]
	public sealed class FilmicCamera : MonoBehaviour {
		Material material;
		void OnRenderImage(RenderTexture source, RenderTexture destination) {
			if (material == null) {
				Shader shader = Resources.Load<Shader>("FilmicResponse");
				if (shader != null && shader.isSupported) material = new Material(shader) { hideFlags = HideFlags.HideAndDontSave };
			}
			if (material != null) Graphics.Blit(source, destination, material);
			else Graphics.Blit(source, destination);
		}
		void OnDestroy() { if (material != null) Destroy(material); }
	}
}
