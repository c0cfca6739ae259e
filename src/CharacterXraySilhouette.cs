using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace PeakSpectatorMode
{
    /// See-through copies of one character's body renderers, drawn over walls in the player's
    /// colour while the body is hidden from the camera.
    internal sealed class CharacterXraySilhouette
    {
        /// <summary>
        /// PlayerOverlayLabel leaves renderers on objects with this name prefix out of the body
        /// bounds.
        /// </summary>
        internal const string ObjectPrefix = "PeakSpectatorXray";

        private readonly Character _character;
        private readonly List<Renderer> _renderers = new List<Renderer>();
        private readonly List<Material> _materials = new List<Material>();
        private bool _occluded;

        internal CharacterXraySilhouette(Character character)
        {
            _character = character;
            foreach (Renderer body in character.GetComponentsInChildren<Renderer>(true))
            {
                // Trails and particles reach beyond the body, and the silhouette's own renderers
                // are never copied again.
                if (body is TrailRenderer || body is ParticleSystemRenderer || body.gameObject.name.StartsWith(ObjectPrefix)) continue;
                AddLayer(body, ObjectPrefix + "_", Configuration.XrayOpacity);
                if (Configuration.ShowXrayDetailLayer) AddLayer(body, ObjectPrefix + "Detail_", Configuration.XrayDetailOpacity);
            }
        }

        internal void Update(Camera camera, bool occlusionDue)
        {
            if (!CharacterState.IsAliveSpectatorTarget(_character))
            {
                SetVisible(false);
                return;
            }

            // The line test is costly, so its answer is kept until the next due update.
            if (occlusionDue) _occluded = IsOccluded(camera);
            SetVisible(_occluded);
        }

        internal void SetVisible(bool visible)
        {
            foreach (Renderer renderer in _renderers)
            {
                if (renderer != null && renderer.enabled != visible) renderer.enabled = visible;
            }
        }

        internal bool ShouldRemove()
        {
            return _character == null || _character.gameObject == null;
        }

        internal void Destroy()
        {
            foreach (Renderer renderer in _renderers)
            {
                if (renderer != null) Object.Destroy(renderer.gameObject);
            }
            foreach (Material material in _materials)
            {
                if (material != null) Object.Destroy(material);
            }
            _renderers.Clear();
            _materials.Clear();
        }

        private void AddLayer(Renderer body, string prefix, float opacity)
        {
            SkinnedMeshRenderer source = body as SkinnedMeshRenderer;
            Mesh mesh = source != null ? source.sharedMesh : body.GetComponent<MeshFilter>()?.sharedMesh;
            if (mesh == null) return;

            GameObject go = new GameObject(prefix + body.gameObject.name);
            go.layer = body.gameObject.layer;
            go.transform.SetParent(body.transform, false);
            Renderer copy;
            if (source != null)
            {
                // Sharing the bones keeps the copy in the body's pose.
                SkinnedMeshRenderer skin = go.AddComponent<SkinnedMeshRenderer>();
                skin.sharedMesh = mesh;
                skin.bones = source.bones;
                skin.rootBone = source.rootBone;
                skin.updateWhenOffscreen = true;
                copy = skin;
            }
            else
            {
                go.AddComponent<MeshFilter>().sharedMesh = mesh;
                copy = go.AddComponent<MeshRenderer>();
            }

            // ZTest Always draws the copy over walls; the overlay queue draws it after them.
            Material material = new Material(Shader.Find("Hidden/Internal-Colored"));
            material.SetInt("_ZTest", (int)CompareFunction.Always);
            material.SetInt("_ZWrite", 0);
            material.renderQueue = 4000;
            Color color = PlayerOverlayLabel.GetPlayerColor(_character);
            color.a = opacity;
            material.color = color;
            copy.sharedMaterial = material;
            copy.enabled = false;
            _renderers.Add(copy);
            _materials.Add(material);
        }

        private bool IsOccluded(Camera camera)
        {
            Vector3 from = camera.transform.position;
            Vector3 to = _character.Center;
            float distance = Vector3.Distance(from, to);
            if (distance < 0.01f) return false;

            // The character's own colliders never hide it.
            foreach (RaycastHit hit in Physics.RaycastAll(from, (to - from) / distance, distance))
            {
                if (hit.collider != null && !hit.collider.transform.IsChildOf(_character.transform)) return true;
            }
            return false;
        }
    }
}
