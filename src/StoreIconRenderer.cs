/*
 * Renders a square sprite of a prefab, seen from a chosen direction, for use as a store icon.
 * Render places a copy far below the scene on layer 31 and switches off its gameplay. It fits an
 * orthographic camera and three directional lights to the copy's renderer bounds, renders once
 * into a 512x512 texture and turns the green background transparent. It returns null when the
 * frame shows no subject or anything throws, so the caller can keep its current icon. The finally
 * block destroys every temporary object in all cases.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace CrackUVLight
{
    /// Renders a 3/4 studio icon from the held-flashlight model.
    internal static class StoreIconRenderer
    {
        /// <summary>
        /// The model and all culling masks use this layer, so the camera and lights see only
        /// objects on it.
        /// </summary>
        private const int IconLayer = 31;
        private const int Size = 512;

        /// <summary>
        /// modelEuler rotates the copy; cameraDirection points from the model's center toward the
        /// camera and need not be normalized.
        /// </summary>
        internal static Sprite Render(GameObject prefab, Vector3 modelEuler, Vector3 cameraDirection)
        {
            if (prefab == null) return null;
            GameObject model = null, rig = null, key = null, fill = null, rim = null;
            RenderTexture target = null;
            // Saved so the finally block can restore the render target that was active before
            // ReadPixels needed target active.
            RenderTexture previous = RenderTexture.active;
            try
            {
                model = UnityEngine.Object.Instantiate(prefab, new Vector3(0f, -5000f, 0f), Quaternion.Euler(modelEuler));
                model.name = "UVLightIconModel";
                SetLayer(model, IconLayer);
                // Instantiate has already run Awake on the copy's scripts; this stops them from
                // running further and keeps the model's own lights, physics, particles and audio
                // out of the render.
                DisableGameplay(model);

                Bounds bounds = BoundsOf(model);
                Vector3 center = bounds.center;
                // The radius is the half-diagonal of the combined bounds, floored at 0.1 so a tiny
                // model still gets a usable frame.
                float radius = Mathf.Max(bounds.extents.magnitude, 0.1f);
                Vector3 direction = cameraDirection.normalized;
                rig = new GameObject("UVLightIconCamera");
                // For radius 0.2 the camera sits 1.8 units from the center, so the far side of the
                // bounding sphere is 2.0 units away, well inside the 100-unit far plane.
                rig.transform.position = center + direction * (radius * 4f + 1f);
                rig.transform.LookAt(center, Vector3.up);
                Camera camera = rig.AddComponent<Camera>();
                camera.enabled = false;
                camera.orthographic = true;
                // A half-height of 1.25 radii frames the bounding sphere with margin; with aspect
                // 1, radius 0.2 gives a 0.5 by 0.5 view.
                camera.orthographicSize = radius * 1.25f;
                camera.aspect = 1f;
                camera.clearFlags = CameraClearFlags.SolidColor;
                // Opaque green is the sentinel that the loop below keys out, so model pixels close
                // to this green are removed too.
                camera.backgroundColor = new Color(0f, 1f, 0f, 1f);
                camera.cullingMask = 1 << IconLayer;
                camera.nearClipPlane = 0.01f;
                camera.farClipPlane = 100f;
                camera.allowHDR = false;
                camera.allowMSAA = false;
                UniversalAdditionalCameraData data = camera.GetUniversalAdditionalCameraData();
                data.renderShadows = false;
                data.renderPostProcessing = false;
                data.antialiasing = AntialiasingMode.None;

                // Key, fill and rim come from three rotations with falling intensity; being
                // directional, only their rotation matters.
                key = MakeLight("UVLightIconKey", new Color(1f, 0.95f, 0.88f), 1.5f, Quaternion.Euler(35f, -35f, 0f));
                fill = MakeLight("UVLightIconFill", new Color(0.72f, 0.84f, 1f), 0.8f, Quaternion.Euler(15f, 145f, 0f));
                rim = MakeLight("UVLightIconRim", Color.white, 0.55f, Quaternion.Euler(-25f, 205f, 0f));

                target = new RenderTexture(Size, Size, 24, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB)
                {
                    antiAliasing = 1
                };
                target.Create();
                camera.targetTexture = target;
                // The render-request path is used when the active pipeline supports it for this
                // camera; otherwise Camera.Render draws into targetTexture.
                var request = new UnityEngine.Rendering.RenderPipeline.StandardRequest { destination = target };
                if (UnityEngine.Rendering.RenderPipeline.SupportsRenderRequest(camera, request))
                {
                    UnityEngine.Rendering.RenderPipeline.SubmitRenderRequest(camera, request);
                }
                else
                {
                    camera.Render();
                }

                RenderTexture.active = target;
                Texture2D texture = new Texture2D(Size, Size, TextureFormat.RGBA32, false);
                texture.ReadPixels(new Rect(0, 0, Size, Size), 0, 0);
                texture.Apply(false, false);

                // Neutralize and key the sentinel background.
                Color32[] pixels = texture.GetPixels32();
                bool subjectVisible = false;
                for (int i = 0; i < pixels.Length; i++)
                {
                    Color32 c = pixels[i];
                    // Strong green with weak red and blue counts as background, tolerating small
                    // shifts from lighting; for example (40, 200, 30) becomes fully transparent.
                    if (c.g > 180 && c.r < 70 && c.b < 70)
                    {
                        pixels[i] = new Color32(0, 0, 0, 0);
                    }
                    else if (c.a > 8)
                    {
                        // Only a kept, non-transparent pixel brighter than 10 in some channel
                        // proves the model was drawn; an all-black or all-green frame leaves
                        // subjectVisible false.
                        if (c.r > 10 || c.g > 10 || c.b > 10) subjectVisible = true;
                    }
                }
                texture.SetPixels32(pixels);
                texture.Apply(false, false);
                if (!subjectVisible)
                {
                    UnityEngine.Object.Destroy(texture);
                    UVLightPlugin.Log?.LogWarning("[UVLight] store icon render was empty; keeping the authored icon.");
                    return null;
                }

                Sprite sprite = Sprite.Create(texture, new Rect(0, 0, Size, Size), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect);
                sprite.name = "Icon_UVLight_3q";
                // Keeps the texture and sprite from being freed by an unused-asset unload.
                texture.hideFlags = sprite.hideFlags = HideFlags.DontUnloadUnusedAsset;
                UVLightPlugin.Log?.LogInfo("[UVLight] rendered a 3/4 store icon.");
                return sprite;
            }
            catch (Exception ex)
            {
                UVLightPlugin.Log?.LogWarning("[UVLight] store icon render failed: " + ex);
                return null;
            }
            finally
            {
                RenderTexture.active = previous;
                if (rig != null)
                {
                    Camera c = rig.GetComponent<Camera>();
                    if (c != null) c.targetTexture = null;
                    UnityEngine.Object.Destroy(rig);
                }
                if (target != null) { target.Release(); UnityEngine.Object.Destroy(target); }
                if (model != null) UnityEngine.Object.Destroy(model);
                // Destroy is deferred to the end of the frame, so the lights are deactivated at
                // once.
                if (key != null) { key.SetActive(false); UnityEngine.Object.Destroy(key); }
                if (fill != null) { fill.SetActive(false); UnityEngine.Object.Destroy(fill); }
                if (rim != null) { rim.SetActive(false); UnityEngine.Object.Destroy(rim); }
            }
        }

        private static GameObject MakeLight(string name, Color color, float intensity, Quaternion rotation)
        {
            var go = new GameObject(name) { transform = { rotation = rotation } };
            var light = go.AddComponent<Light>();
            light.type = LightType.Directional;
            light.color = color;
            light.intensity = intensity;
            light.shadows = LightShadows.None;
            light.renderMode = LightRenderMode.ForcePixel;
            light.cullingMask = 1 << IconLayer;
            return go;
        }

        private static void DisableGameplay(GameObject root)
        {
            foreach (var mb in root.GetComponentsInChildren<MonoBehaviour>(true)) if (mb != null) mb.enabled = false;
            foreach (var rb in root.GetComponentsInChildren<Rigidbody>(true)) if (rb != null) { rb.isKinematic = true; rb.detectCollisions = false; }
            foreach (var col in root.GetComponentsInChildren<Collider>(true)) if (col != null) col.enabled = false;
            foreach (var light in root.GetComponentsInChildren<Light>(true)) if (light != null) light.enabled = false;
            foreach (var ps in root.GetComponentsInChildren<ParticleSystem>(true)) if (ps != null) ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            foreach (var audio in root.GetComponentsInChildren<AudioSource>(true)) if (audio != null) audio.enabled = false;
        }

        private static void SetLayer(GameObject root, int layer)
        {
            foreach (var t in root.GetComponentsInChildren<Transform>(true)) if (t != null) t.gameObject.layer = layer;
        }

        /// <summary>
        /// Unions the world bounds of every renderer under root. The found flag avoids
        /// encapsulating into a default box at the origin. With no renderers it falls back to a
        /// 0.5-unit box at the root, whose radius comes out near 0.43.
        /// </summary>
        private static Bounds BoundsOf(GameObject root)
        {
            Renderer[] renderers = root.GetComponentsInChildren<Renderer>(true);
            bool found = false;
            Bounds bounds = new Bounds();
            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer r = renderers[i];
                if (r == null) continue;
                if (!found) { bounds = r.bounds; found = true; }
                else bounds.Encapsulate(r.bounds);
            }
            return found ? bounds : new Bounds(root.transform.position, Vector3.one * 0.5f);
        }
    }
}
