/*
 * Places and animates a glowing ring on a tree trunk, and plays a short flash when a crit lands.
 * The owner calls LogRing.Tick every frame. While the ring is unplaced, Tick retries placement: it
 * asks the WeakSpotManager for a position along the trunk, and on first success it builds a root
 * object with core and halo band meshes and a point light, parented to the manager's mesh
 * transform. Once placed, the ring fades in, pulses, fades out over a randomized lifetime, then
 * hides and schedules its own relocation. CritBurst grows and fades a camera-facing quad with a
 * light over 0.4 seconds, then destroys its material and itself.
 */
using UnityEngine;

namespace TreeWeakSpots
{
    public class LogRing
    {
        /// <summary>
        /// Durations in seconds of the smoothstep ramps that Tick uses at the start and end of each
        /// lifetime.
        /// </summary>
        private const float FadeIn = 0.5f;
        private const float FadeOut = 0.7f;

        private readonly WeakSpotManager _mgr;
        private GameObject _root;
        private Material _coreMat, _haloMat;
        private Mesh _coreMesh, _haloMesh;
        private Light _light;

        private float _t;
        private Color _color;
        private bool _placed;
        private float _bornAt;
        private float _lifetime;
        /// <summary>
        /// Tick does not call TryPlace until Time.time reaches this value.
        /// </summary>
        private float _retryAt;

        public float T => _t;
        public bool IsPlaced => _placed;
        public Color Color => _color;

        public bool IsHittable => _placed && Time.time >= _bornAt;

        public LogRing(WeakSpotManager mgr)
        {
            _mgr = mgr;
        }

        /// <summary>
        /// Hides the ring without destroying it, so the next placement reuses the same root, meshes
        /// and materials.
        /// </summary>
        public void Relocate(float delay)
        {
            _placed = false;
            if (_root != null) _root.SetActive(false);
            _retryAt = Time.time + delay;
        }

        private void Build()
        {
            float axisScale = _mgr.AxisScale();
            float radiusLocal = _mgr.RadiusLocal * 1.04f;
            // Dividing by the axis scale keeps the configured band width in world units under a
            // scaled parent. The Max guards against a zero scale.
            float widthLocal = Plugin.BandWidth.Value / Mathf.Max(axisScale, 0.001f);

            _root = new GameObject("TreeWeakSpot");
            _root.transform.SetParent(_mgr.MeshTransform, false);
            // Orient the local +z axis along the trunk's vertical so the local
            // band plane is perpendicular to it.
            _root.transform.localRotation = Quaternion.FromToRotation(Vector3.forward, _mgr.AxisLocal);

            _coreMesh = WeakSpotManager.MakeBandMesh(radiusLocal, widthLocal);
            // The halo has a slightly larger radius and 2.6 times the width. Queue 3100 draws it
            // before the core at 3101.
            _haloMesh = WeakSpotManager.MakeBandMesh(radiusLocal * 1.06f, widthLocal * 2.6f);

            _coreMat = AddBand("Core", _coreMesh, 3101);
            _haloMat = AddBand("Halo", _haloMesh, 3100);

            _light = _root.AddComponent<Light>();
            _light.type = LightType.Point;
            // Converts the local radius to world units, with a floor of 1.5.
            _light.range = Mathf.Max(1.5f, radiusLocal * axisScale * 4f);
            _light.shadows = LightShadows.None;
        }

        private Material AddBand(string name, Mesh mesh, int queue)
        {
            var go = new GameObject(name);
            go.transform.SetParent(_root.transform, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var r = go.AddComponent<MeshRenderer>();
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            // Without a shader the renderer is disabled and null is returned; Tick skips null
            // materials but still drives the light.
            if (_mgr.BandShader == null)
            {
                r.enabled = false;
                return null;
            }
            var mat = new Material(_mgr.BandShader);
            mat.mainTexture = _mgr.BandTexture;
            mat.renderQueue = queue;
            r.material = mat;
            return mat;
        }

        private void TryPlace()
        {
            if (_mgr.MeshTransform == null) { _retryAt = Time.time + 0.5f; return; }
            // While no transform or position is available, placement is retried every 0.5 seconds.
            if (!_mgr.PickPosition(this, out float t)) { _retryAt = Time.time + 0.5f; return; }
            // Built lazily on first placement, once the mesh transform exists. A root destroyed
            // from outside leaves its meshes and materials, which are released before the rebuild.
            if (_root == null) { Destroy(); Build(); }
            _t = t;
            _root.transform.localPosition = _mgr.LocalPointAt(t);
            _color = _mgr.CurrentColor();
            // The lifetime varies by up to 15% either way: a 10 second setting gives between 8.5
            // and 11.5 seconds.
            _lifetime = Plugin.SpotLifetime.Value * Random.Range(0.85f, 1.15f);
            _bornAt = Time.time;
            _placed = true;
            _root.SetActive(true);
        }

        public void Tick()
        {
            if (!_placed)
            {
                if (Time.time >= _retryAt) TryPlace();
                return;
            }

            // The root was destroyed underneath us.
            if (_root == null) { _placed = false; return; }

            float age = Time.time - _bornAt;
            if (age > _lifetime) { Relocate(0.4f); return; }

            // Mathf.SmoothStep clamps its input. At an age of 0.25, fadeIn is smoothstep(0.5),
            // which is 0.5; in mid-life both ramps are 1, so alpha is 1.
            float fadeIn = Mathf.SmoothStep(0f, 1f, age / FadeIn);
            float fadeOut = Mathf.SmoothStep(0f, 1f, (_lifetime - age) / FadeOut);
            float alpha = fadeIn * fadeOut;
            float osc = 0.8f + 0.2f * Mathf.Sin(age * 6f);
            float widthScale = Mathf.Lerp(0.3f, 1f, alpha);
            // After the rotation set in Build, local z runs along the trunk, so only the band's
            // width shrinks, down to 30% at zero alpha.
            _root.transform.localScale = new Vector3(1f, 1f, widthScale);

            Color c = _color;
            if (_coreMat != null)
            {
                // The core is tinted halfway toward white so it reads brighter than the halo.
                _coreMat.color = new Color(
                    Mathf.Lerp(c.r, 1f, 0.5f),
                    Mathf.Lerp(c.g, 1f, 0.5f),
                    Mathf.Lerp(c.b, 1f, 0.5f),
                    alpha * 0.95f
                );
            }
            if (_haloMat != null)
            {
                _haloMat.color = new Color(c.r, c.g, c.b, 0.45f * alpha * osc);
            }
            // The light exists here because Build created it along with the root, which was
            // checked above.
            _light.color = c;
            _light.intensity = 1.6f * alpha * osc;
        }

        /// <summary>
        /// Meshes and materials created with new are not freed with the GameObject, so each one is
        /// destroyed explicitly.
        /// </summary>
        public void Destroy()
        {
            if (_root != null) Object.Destroy(_root);
            if (_coreMat != null) Object.Destroy(_coreMat);
            if (_haloMat != null) Object.Destroy(_haloMat);
            if (_coreMesh != null) Object.Destroy(_coreMesh);
            if (_haloMesh != null) Object.Destroy(_haloMesh);
        }
    }

    // Brief starburst quad flash for crit feedback. Self-destructs after ~0.4s.
    public class CritBurst : MonoBehaviour
    {
        private const float Duration = 0.4f;
        private float _start;
        private Material _mat;
        private Light _light;
        private Color _color;
        private Transform _quad;

        /// <summary>
        /// Init is expected right after AddComponent; Update reads _quad, _mat and _light, which
        /// only Init assigns. Reading .material gives this renderer its own material instance,
        /// which Update destroys at the end.
        /// </summary>
        public void Init(WeakSpotManager mgr, Color color)
        {
            _start = Time.time;
            _color = color;
            var go = mgr.MakeQuad("Flash", transform, 0.4f);
            _quad = go.transform;
            _mat = go.GetComponent<MeshRenderer>().material;

            _light = gameObject.AddComponent<Light>();
            _light.type = LightType.Point;
            _light.range = 3f;
            _light.color = color;
            _light.shadows = LightShadows.None;
        }

        private void Update()
        {
            float t = (Time.time - _start) / Duration;
            if (t >= 1f)
            {
                Destroy(_mat);
                Destroy(gameObject);
                return;
            }
            float s = 1f - t;
            // The quad grows from 0.4 to 1.6 as its alpha falls from 1 to 0.
            _quad.localScale = Vector3.one * Mathf.Lerp(0.4f, 1.6f, t);
            _mat.color = new Color(
                Mathf.Lerp(_color.r, 1f, 0.4f),
                Mathf.Lerp(_color.g, 1f, 0.4f),
                Mathf.Lerp(_color.b, 1f, 0.4f),
                s
            );
            _light.intensity = 5f * s;
            var cam = Camera.main;
            // Copying the camera's rotation keeps the quad facing the view.
            if (cam != null) transform.rotation = cam.transform.rotation;
        }
    }
}
