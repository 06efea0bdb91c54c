/*
 * Keeps glowing ring markers on the tree log under the local player's crosshair and turns axe hits
 * near a marker into critical hits. Update rescans the crosshair every 0.1 s, retargets to a newly
 * aimed log by measuring its largest visible mesh, and clears every marker when the player moves
 * away, the target times out, or the lone-axe condition fails. Accepted hits pass from OnAxeHit to
 * HandleHit, which multiplies chop damage when the impact lies within tolerance of a marker along
 * the log's axis, then spawns a burst and plays a sound. Awake sets the static instance and builds
 * the shared textures, quad mesh and shader that markers reach through MakeQuad and the public
 * properties. Crit sounds come from files in an SFX folder loaded over several frames, clips found
 * once in game creature effects, or a synthesized clip.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Networking;

namespace TreeWeakSpots
{
    // Manages the visible weak spot markers.
    public class WeakSpotManager : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake; the static entry point OnAxeHit does nothing while it is null, and a later
        /// Awake replaces it.
        /// </summary>
        private static WeakSpotManager _inst;

        /// <summary>
        /// Markers on the current target only: SetTarget fills it and ClearRings destroys and
        /// empties it in one step.
        /// </summary>
        private readonly List<LogRing> _rings = new List<LogRing>();

        /// <summary>
        /// Null means no markers are shown; ClearRings resets it together with the ring list.
        /// </summary>
        private TreeLog _target;
        /// <summary>
        /// Refreshed by every accepted hit and by each scan that still finds the target; Update
        /// drops the rings once ActiveDuration seconds pass without either.
        /// </summary>
        private float _lastSeenTime;
        private float _nextScan;
        /// <summary>
        /// Frame of the last crit; -1 never equals Time.frameCount, so no hit counts as a
        /// same-frame follow-up before the first crit.
        /// </summary>
        private int _critFrame = -1;

        // The trunk: the mesh the log hit detection is taken from, its axis and its dimensions.
        private Transform _meshT;
        private Vector3 _centerLocal;
        /// <summary>
        /// A unit vector along the mesh's local x, y or z axis as chosen by Measure; marker offsets
        /// t are measured along it from _centerLocal in local units, and AxisScale turns them into
        /// metres.
        /// </summary>
        private Vector3 _axisLocal;
        private float _halfLenLocal;
        private float _radiusLocal;

        // Shared resources for the markers.
        private Texture2D _glowTex;
        private Texture2D _bandTex;
        private Mesh _quadMesh;
        private Shader _shader;

        // Crit sound: game clips, mod files and a simple synthetic fallback.
        private AudioClip _critClip;
        /// <summary>
        /// Filled by LoadSoundFiles; _gameClips is filled by CollectClips and never holds the same
        /// clip twice.
        /// </summary>
        private readonly List<AudioClip> _fileClips = new List<AudioClip>();
        private readonly List<AudioClip> _gameClips = new List<AudioClip>();
        /// <summary>
        /// First mixer group seen on an AudioSource in a game crit effect; GetPlayerAudio routes
        /// the sound source through it when present.
        /// </summary>
        private AudioMixerGroup _mixerGroup;
        /// <summary>
        /// Set on the first search that finds a ZNetScene, so the prefab search runs at most once
        /// even when it finds no clip.
        /// </summary>
        private bool _gameSoundSearched;
        private AudioSource _playerAudio;
        /// <summary>
        /// Player the cached AudioSource was built for; a different local player instance causes a
        /// new source to be made.
        /// </summary>
        private Player _audioOwner;

        // Private field lookup by name, walking up the inheritance chain.
        public static FieldInfo FindField(System.Type t, string name)
        {
            // Each type is searched with DeclaredOnly and then its base type, because a private
            // field declared on a base class is not returned by GetField on a derived type;
            // returns null once the chain runs out.
            while (t != null)
            {
                FieldInfo f = t.GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                if (f != null) return f;
                t = t.BaseType;
            }
            return null;
        }

        public Transform MeshTransform { get { return _meshT; } }
        public Shader BandShader { get { return _shader; } }
        public Texture2D BandTexture { get { return _bandTex; } }

        private void Awake()
        {
            _inst = this;

            // Built once and shared by every marker material.
            _glowTex = MakeGlowTexture(64);
            _bandTex = MakeBandTexture(64);
            _quadMesh = MakeQuadMesh();

            string[] shaders = new string[] { "Sprites/Default", "Legacy Shaders/Particles/Alpha Blended", "Unlit/Transparent", "UI/Default" };
            // Candidates are tried in order and the loop stops at the first shader found.
            for (int i = 0; i < shaders.Length && _shader == null; i++)
            {
                _shader = Shader.Find(shaders[i]);
                if (_shader != null) Plugin.Log.LogInfo("Shader in use: " + shaders[i]);
            }
            // With no shader, MakeQuad disables the quad renderers.
            if (_shader == null)
            {
                Plugin.Log.LogWarning("No transparent shader found; only the band's light will be visible.");
            }

            // The synthetic clip exists at once, while file loading runs over later frames, so
            // _fileClips can still be empty at the first crit.
            _critClip = MakeCritClip();
            StartCoroutine(LoadSoundFiles());
        }

        // ---------------------------------------------------------------------------------
        // Player hit entry point.
        // ---------------------------------------------------------------------------------

        public static void OnAxeHit(TreeLog log, HitData hit)
        {
            if (_inst == null || hit == null || log == null) return;
            if (!Plugin.Enabled.Value) return;

            Player player = Player.m_localPlayer;
            if (player == null) return;

            Character attacker = hit.GetAttacker();
            string reason = null;

            // Checks run in order and the first failure sets the reason, so later checks are
            // skipped; the hit's skill must be WoodCutting or Axes, and the player must also hold
            // an axe with nothing else blocking it.
            if (attacker != player)
                reason = "hit is not from the local player";
            else if (hit.m_skill != Skills.SkillType.WoodCutting && hit.m_skill != Skills.SkillType.Axes)
                reason = "tool is not an axe (" + hit.m_skill + ")";
            else if (!HoldingAxe(player))
                reason = "not holding an axe";
            else if (!ModActive(player))
                reason = "off hand is busy (" + OffHandItem(player).m_shared.m_name + ")";

            // Logged before the early return so rejected hits show up too.
            if (Plugin.DebugLog.Value)
            {
                Plugin.Log.LogInfo("Hit on log " + log.name + ": "
                    + (reason == null ? "accepted" : "ignored, " + reason));
            }

            if (reason != null) return;

            _inst.HandleHit(log, hit);
        }

        // A sledge swing may be used only while a tree log is under the crosshair.
        public static bool CanUseSledgeSwing(Player player)
        {
            return LogUnderCrosshair(player) != null;
        }

        // The tree log under the crosshair, if the player is aiming at one: the crosshair hover first,
        // then a ray along the look direction and a sphere cast as a backup.
        private static TreeLog LogUnderCrosshair(Player player)
        {
            // The hovered object may be a child collider; GetComponentInParent finds the log on it
            // or any parent.
            GameObject hover = player.GetHoverObject();
            if (hover != null)
            {
                TreeLog found = hover.GetComponentInParent<TreeLog>();
                if (found != null) return found;
            }

            Camera cam = Camera.main;
            if (cam == null) return null;

            Vector3 origin = cam.transform.position;
            Vector3 dir = cam.transform.forward;
            // The range reaches 4 m past the eye, so a camera pulled back behind the player still
            // covers the same reach; a camera 3 m from the eye gives a 7 m ray.
            float range = Vector3.Distance(origin, player.GetEyePoint()) + 4f;

            // All layers with triggers ignored; the 0.35 m sphere cast is used only when the thin
            // ray finds no log.
            TreeLog log = FirstLog(player, Physics.RaycastAll(origin, dir, range, ~0, QueryTriggerInteraction.Ignore));
            if (log == null)
                log = FirstLog(player, Physics.SphereCastAll(origin, 0.35f, dir, range, ~0, QueryTriggerInteraction.Ignore));
            return log;
        }

        private static TreeLog FirstLog(Player player, RaycastHit[] hits)
        {
            // Sorted in place by distance so the loop meets the nearest collider first and can
            // stop at the first obstacle.
            System.Array.Sort(hits, (h1, h2) => h1.distance.CompareTo(h2.distance));
            for (int i = 0; i < hits.Length; i++)
            {
                Collider col = hits[i].collider;
                // The player's own colliders are skipped so they never count as an obstacle.
                if (col == null || col.transform.IsChildOf(player.transform)) continue;
                TreeLog l = col.GetComponentInParent<TreeLog>();
                if (l != null) return l;
                // Terrain, structures or rocks are in the way: the log is not being aimed at.
                if (col.GetComponentInParent<Heightmap>() != null) return null;
                if (col.GetComponentInParent<WearNTear>() != null || col.GetComponentInParent<MineRock5>() != null) return null;
            }
            return null;
        }

        public static bool AimingAtLog(Player player)
        {
            return LogUnderCrosshair(player) != null;
        }

        public static bool HoldingAxe(Player player)
        {
            ItemDrop.ItemData weapon = player.GetCurrentWeapon();
            return weapon != null && weapon.m_shared != null && weapon.m_shared.m_skillType == Skills.SkillType.Axes;
        }

        public static ItemDrop.ItemData OffHandItem(Player player)
        {
            // The FieldInfo for Humanoid's 'm_leftItem' is looked up on first use and cached in a
            // static field; null is returned if the field is absent.
            if (_leftItemField == null) _leftItemField = FindField(typeof(Humanoid), "m_leftItem");
            if (_leftItemField == null) return null;
            return _leftItemField.GetValue(player) as ItemDrop.ItemData;
        }

        // The mod only works with the axe alone in hand: a two handed axe always qualifies,
        // otherwise the off hand must be empty.
        public static bool ModActive(Player player)
        {
            if (!HoldingAxe(player)) return false;
            // GetCurrentWeapon is non-null here because HoldingAxe has just checked it.
            ItemDrop.ItemData.ItemType type = player.GetCurrentWeapon().m_shared.m_itemType;
            if (type == ItemDrop.ItemData.ItemType.TwoHandedWeapon || type == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft) return true;
            return OffHandItem(player) == null;
        }

        private void HandleHit(TreeLog log, HitData hit)
        {
            // Every accepted hit refreshes the timeout and the last hit position before any target
            // check.
            _lastSeenTime = Time.time;
            NoteHit(hit);

            // A further hit on the same log in the frame of a crit is multiplied as well.
            if (_critFrame == Time.frameCount && _target == log)
            {
                ApplyCrit(hit);
                return;
            }

            // The first hit on a new log only places its markers and cannot crit.
            if (_target != log)
            {
                SetTarget(log);
                return;
            }

            // Nearest live marker to the impact, along the log's length.
            LogRing best = null;
            float bestDist = float.MaxValue;
            for (int i = 0; i < _rings.Count; i++)
            {
                LogRing ring = _rings[i];
                if (!ring.IsHittable) continue;
                float d = AxialDistance(ring.T, hit.m_point);
                if (d < bestDist)
                {
                    bestDist = d;
                    best = ring;
                }
            }

            if (Plugin.DebugLog.Value)
                Plugin.Log.LogInfo("Distance from hit to nearest band = " + (best == null ? "no band" : bestDist.ToString("0.00") + " m"));

            // With a tolerance of 0.5 m, a hit 0.3 m along the axis from the nearest marker crits
            // and one 0.6 m away does not; after a crit the struck marker is moved through
            // Relocate.
            if (best != null && bestDist <= Plugin.HitTolerance.Value)
            {
                _critFrame = Time.frameCount;
                ApplyCrit(hit);
                PlayCritEffects(hit.m_point, best.Color);
                best.Relocate(0.5f);
            }
        }

        private void ApplyCrit(HitData hit)
        {
            // Only chop damage changes, in place on the HitData; with chop 20 and a multiplier of
            // 2 the hit deals 40 chop.
            float before = hit.m_damage.m_chop;
            hit.m_damage.m_chop *= Plugin.CritMultiplier.Value;
            if (Plugin.DebugLog.Value)
                Plugin.Log.LogInfo("Crit: chop damage " + before.ToString("0.0") + " → " + hit.m_damage.m_chop.ToString("0.0")
                    + " (x" + Plugin.CritMultiplier.Value.ToString("0.##") + ")");
        }

        private static FieldInfo _leftItemField;
        /// <summary>
        /// Starting at -100 keeps the 1.5 s window of IsRecentHit and IsRecentCrit from matching
        /// before any hit.
        /// </summary>
        private static float _lastHitTime = -100f;
        private static Vector3 _lastHitPos;
        private static float _lastCritTime = -100f;
        private static Vector3 _lastCritPos;

        private static void NoteHit(HitData hit)
        {
            _lastHitTime = Time.time;
            _lastHitPos = hit.m_point;
            if (Plugin.DebugLog.Value)
                Plugin.Log.LogInfo("Hit damage: chop " + hit.m_damage.m_chop.ToString("0.0")
                    + ", total " + hit.m_damage.GetTotalDamage().ToString("0.0"));
        }

        public static bool IsRecentHit(Vector3 pos)
        {
            // True within 1.5 s of the last accepted hit and within 4 m of its point (16 is 4
            // squared).
            return Time.time - _lastHitTime < 1.5f && (pos - _lastHitPos).sqrMagnitude < 16f;
        }

        // Finds the trunk (largest visible MeshFilter) and reads its axis and dimensions from the mesh bounds.
        private bool Measure(TreeLog log)
        {
            // The trunk is taken to be the child mesh with the largest scaled bounds volume among
            // active, rendered MeshFilters.
            MeshFilter[] filters = log.GetComponentsInChildren<MeshFilter>();
            MeshFilter best = null;
            float bestVol = 0f;

            for (int i = 0; i < filters.Length; i++)
            {
                MeshFilter f = filters[i];
                if (f.sharedMesh == null || !f.gameObject.activeInHierarchy) continue;
                MeshRenderer r = f.GetComponent<MeshRenderer>();
                if (r == null || !r.enabled) continue;

                // Local bounds are scaled by lossyScale so meshes under differently scaled
                // children compare by world size; Abs handles negative scale.
                Vector3 size = Vector3.Scale(f.sharedMesh.bounds.size, f.transform.lossyScale);
                float vol = Mathf.Abs(size.x * size.y * size.z);
                if (vol > bestVol)
                {
                    bestVol = vol;
                    best = f;
                }
            }

            if (best == null) return false;

            Bounds b = best.sharedMesh.bounds;
            Vector3 localSize = b.size;
            Vector3 worldSize = Vector3.Scale(localSize, best.transform.lossyScale);

            // The largest axis in world space is the log's axis.
            int axis = 0;
            // Ties keep the earlier axis; a world size of (0.6, 4, 0.6) gives axis 1.
            if (Mathf.Abs(worldSize.y) > Mathf.Abs(worldSize[axis])) axis = 1;
            if (Mathf.Abs(worldSize.z) > Mathf.Abs(worldSize[axis])) axis = 2;

            _meshT = best.transform;
            _centerLocal = b.center;

            _axisLocal = Vector3.zero;
            _axisLocal[axis] = 1f;

            // Lengths stay in local units; the larger of the two cross-section half widths becomes
            // the radius, so local size (0.5, 3, 0.7) with axis 1 gives half length 1.5 and radius
            // 0.35.
            _halfLenLocal = localSize[axis] * 0.5f;
            float w1 = localSize[(axis + 1) % 3] * 0.5f;
            float w2 = localSize[(axis + 2) % 3] * 0.5f;
            _radiusLocal = Mathf.Max(w1, w2);

            if (Plugin.DebugLog.Value)
                Plugin.Log.LogInfo("Log " + log.name + ": length " + (AxisScale() * localSize[axis]).ToString("0.0")
                    + " m, radius " + (_radiusLocal * AxisScale()).ToString("0.00") + " m, mesh " + best.name);

            return true;
        }

        // World distance per metre of the mesh local axis (the mesh may not be axis aligned).
        public float AxisScale()
        {
            if (_meshT == null) return 1f;
            // TransformVector applies rotation and scale, so the magnitude is metres per local
            // unit; a lossyScale of 2 along the axis gives 2.
            return _meshT.TransformVector(_axisLocal).magnitude;
        }

        // Local point at offset t along the log's axis, measured from the mesh centre.
        public Vector3 LocalPointAt(float t)
        {
            return _centerLocal + _axisLocal * t;
        }

        public Vector3 AxisLocal { get { return _axisLocal; } }
        public float RadiusLocal { get { return _radiusLocal; } }

        // Distance along the log's length from the hit to the marker at axis offset t.
        private float AxialDistance(float t, Vector3 worldPoint)
        {
            // The hit is projected onto the axis as offset u and compared with t; u 1.2, t 0.8 and
            // scale 2 give 0.8 m.
            Vector3 local = _meshT.InverseTransformPoint(worldPoint);
            float u = Vector3.Dot(local - _centerLocal, _axisLocal);
            return Mathf.Abs(u - t) * AxisScale();
        }

        // Picks a position for a ring marker: within reach of the player's eye
        // and not too close to another placed ring.
        public bool PickPosition(LogRing self, out float t)
        {
            t = 0f;
            Player player = Player.m_localPlayer;
            if (player == null || _meshT == null) return false;

            float scale = AxisScale();
            // The margin keeps markers off the log ends: the smaller of 40 % of the half length
            // and 0.3 m in local units, with Max guarding against a zero scale; half length 2 at
            // scale 1 gives margin 0.3 and a range of -1.7 to 1.7.
            float margin = Mathf.Min(_halfLenLocal * 0.4f, 0.3f / Mathf.Max(scale, 0.001f));
            float minT = -_halfLenLocal + margin;
            float maxT = _halfLenLocal - margin;
            // When the range is empty, every candidate lands on the mesh centre.
            if (maxT <= minT) { minT = maxT = 0f; }

            Vector3 eye = player.GetEyePoint();

            // Up to 30 random tries; a candidate must lie within MaxDistance of the eye and at
            // least MinSpacing metres along the axis from each other placed ring, with the ring
            // being moved ignored so its old spot does not block it.
            for (int attempt = 0; attempt < 30; attempt++)
            {
                float cand = Random.Range(minT, maxT);
                Vector3 basePos = _meshT.TransformPoint(LocalPointAt(cand));

                if (Vector3.Distance(eye, basePos) > Plugin.MaxDistance.Value) continue;

                bool taken = false;
                for (int i = 0; i < _rings.Count; i++)
                {
                    LogRing other = _rings[i];
                    if (other == self || !other.IsPlaced) continue;
                    if (Mathf.Abs(other.T - cand) * scale < Plugin.MinSpacing.Value) { taken = true; break; }
                }
                if (taken) continue;

                t = cand;
                return true;
            }
            return false;
        }

        private void SetTarget(TreeLog log)
        {
            // The previous log's rings go first; if Measure fails the target stays null and the
            // next scan that hovers the log tries again.
            ClearRings();
            if (!Measure(log)) return;

            _target = log;
            _lastSeenTime = Time.time;

            // SpotCount rings are made, each placed with a different argument to Relocate before
            // it joins the list.
            for (int i = 0; i < Plugin.SpotCount.Value; i++)
            {
                LogRing ring = new LogRing(this);
                ring.Relocate(i * 0.3f);
                _rings.Add(ring);
            }
        }

        private void ClearRings()
        {
            for (int i = 0; i < _rings.Count; i++) _rings[i].Destroy();
            _rings.Clear();
            _target = null;
            // Clearing the mesh makes AxisScale return 1 and PickPosition fail until the next
            // Measure.
            _meshT = null;
        }

        private void Update()
        {
            // A target destroyed by the game compares equal to null, so its stale rings are
            // removed here; the method then goes on so a new log can still be picked up.
            if (_target == null || _meshT == null)
            {
                if (_rings.Count > 0) ClearRings();
            }

            Player player = Player.m_localPlayer;
            // Turning the mod off, having no local player, or no longer holding the axe alone
            // clears all markers at once.
            if (!Plugin.Enabled.Value || player == null || !ModActive(player))
            {
                if (_target != null) ClearRings();
                return;
            }

            // At most one scan every 0.1 s; aiming at another log retargets at once, and aiming at
            // the current one keeps it alive.
            if (Time.time >= _nextScan)
            {
                _nextScan = Time.time + 0.1f;

                TreeLog hover = LogUnderCrosshair(player);
                if (hover != null)
                {
                    if (hover != _target) SetTarget(hover);
                    else _lastSeenTime = Time.time;
                }
            }

            if (_target == null) return;

            // Measured between the player's and the log's transform positions, not the mesh
            // centre.
            bool tooFar = Vector3.Distance(player.transform.position, _target.transform.position) > 15f;
            bool expired = Time.time - _lastSeenTime > Plugin.ActiveDuration.Value;
            if (tooFar || expired)
            {
                ClearRings();
                return;
            }

            // Rings are ticked only while the target is kept.
            for (int i = 0; i < _rings.Count; i++) _rings[i].Tick();
        }

        public Color CurrentColor()
        {
            // The default branch covers every value other than Blue and Green.
            switch (Plugin.SpotColor.Value)
            {
                case SpotColorOption.Blue: return new Color(0.35f, 0.75f, 1f);
                case SpotColorOption.Green: return new Color(0.45f, 1f, 0.35f);
                default: return new Color(1f, 0.78f, 0.25f);
            }
        }

        // ---------------------------------------------------------------------------------
        // Marker meshes: a band around the log and glowing quads.
        // ---------------------------------------------------------------------------------

        public static Mesh MakeBandMesh(float r, float w)
        {
            // 48 segments give 49 vertex pairs; the first and last pairs coincide so UV.x runs
            // from 0 to 1 around the ring without wrapping, and the band circles the local z axis
            // with its width w along z.
            const int segs = 48;
            Vector3[] v = new Vector3[(segs + 1) * 2];
            Vector2[] uv = new Vector2[v.Length];
            int[] tri = new int[segs * 6];

            for (int i = 0; i <= segs; i++)
            {
                float ang = (i / (float)segs) * Mathf.PI * 2f;
                float y = Mathf.Cos(ang) * r;
                float z = Mathf.Sin(ang) * r;
                v[i * 2] = new Vector3(y, z, -w * 0.5f);
                v[i * 2 + 1] = new Vector3(y, z, w * 0.5f);
                uv[i * 2] = new Vector2(i / (float)segs, 0f);
                uv[i * 2 + 1] = new Vector2(i / (float)segs, 1f);
            }

            for (int i = 0; i < segs; i++)
            {
                // Each segment makes two triangles from vertices k to k+3; segment 0 uses 0, 1, 2
                // and 2, 1, 3.
                int t = i * 6;
                int k = i * 2;
                tri[t] = k; tri[t + 1] = k + 1; tri[t + 2] = k + 2;
                tri[t + 3] = k + 2; tri[t + 4] = k + 1; tri[t + 5] = k + 3;
            }

            Mesh m = new Mesh();
            m.name = "TreeWeakSpots_Band";
            m.vertices = v;
            m.uv = uv;
            m.triangles = tri;
            m.RecalculateNormals();
            m.RecalculateBounds();
            return m;
        }

        private static Mesh MakeQuadMesh()
        {
            Mesh m = new Mesh();
            m.name = "TreeWeakSpots_Quad";
            // A unit quad centred on the origin in the XY plane; MakeQuad scales it by size.
            m.vertices = new Vector3[] { new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f), new Vector3(0.5f, 0.5f, 0f) };
            m.uv = new Vector2[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f) };
            m.triangles = new int[] { 0, 2, 1, 2, 3, 1 };
            m.RecalculateNormals();
            m.RecalculateBounds();
            return m;
        }

        public GameObject MakeQuad(string name, Transform parent, float size)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localScale = Vector3.one * size;

            MeshFilter mf = go.AddComponent<MeshFilter>();
            mf.sharedMesh = _quadMesh;

            MeshRenderer mr = go.AddComponent<MeshRenderer>();
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;

            if (_shader != null)
            {
                // Each quad gets its own material so markers can be tinted separately; a render
                // queue of 3100 draws it after the standard transparent queue of 3000.
                Material mat = new Material(_shader);
                mat.mainTexture = _glowTex;
                mat.renderQueue = 3100;
                mr.material = mat;
            }
            else
            {
                // Without a shader the quad still exists but is never drawn.
                mr.enabled = false;
            }
            return go;
        }

        public static bool IsRecentCrit(Vector3 pos)
        {
            // The same 1.5 s and 4 m window as IsRecentHit, applied to the last crit.
            return Time.time - _lastCritTime < 1.5f && (pos - _lastCritPos).sqrMagnitude < 16f;
        }

        private void PlayCritEffects(Vector3 pos, Color color)
        {
            // The crit time and point are recorded before the burst is created.
            _lastCritTime = Time.time;
            _lastCritPos = pos;

            GameObject go = new GameObject("TreeWeakSpots_Burst");
            go.transform.position = pos;
            // CritBurst takes the new object with the manager and the marker colour.
            CritBurst burst = go.AddComponent<CritBurst>();
            burst.Init(this, color);

            PlayCritSound();
        }

        private void PlayCritSound()
        {
            float vol = Plugin.SoundVolume.Value;
            CritSoundOption opt = Plugin.CritSound.Value;
            if (vol <= 0f || opt == CritSoundOption.None) return;

            FindGameCritSound();

            List<AudioClip> pool = null;
            if (opt == CritSoundOption.All)
            {
                // All prefers mod files, then game clips; File and Game use only their own list,
                // and an empty or unused list falls back to the synthetic clip.
                pool = _fileClips.Count > 0 ? _fileClips : (_gameClips.Count > 0 ? _gameClips : null);
            }
            else if (opt == CritSoundOption.File)
            {
                pool = _fileClips.Count > 0 ? _fileClips : null;
            }
            else if (opt == CritSoundOption.Game)
            {
                pool = _gameClips.Count > 0 ? _gameClips : null;
            }

            AudioClip clip = pool != null ? pool[Random.Range(0, pool.Count)] : _critClip;
            AudioSource src = GetPlayerAudio();
            if (src == null || clip == null) return;

            // Pitch varies by up to 5 % either way per crit.
            src.pitch = Random.Range(0.95f, 1.05f);
            src.PlayOneShot(clip, vol);
        }

        // One non-spatial AudioSource parented on the player.
        private AudioSource GetPlayerAudio()
        {
            Player player = Player.m_localPlayer;
            if (player == null) return null;
            // The cached source is reused while it exists and belongs to the current player; a
            // destroyed source compares equal to null and is rebuilt.
            if (_playerAudio != null && _audioOwner == player) return _playerAudio;

            GameObject go = new GameObject("TreeWeakSpots_SFX");
            go.transform.SetParent(player.transform, false);
            // Placed 1.5 m above the player, but a spatialBlend of 0 plays it as 2D, so position
            // does not affect loudness.
            go.transform.localPosition = Vector3.up * 1.5f;
            _playerAudio = go.AddComponent<AudioSource>();
            _playerAudio.playOnAwake = false;
            _playerAudio.loop = false;
            _playerAudio.spatialBlend = 0f;
            // Uses the mixer group found in game effects, else the first group on any of the
            // player's AudioSources, inactive ones included; it can stay null.
            _playerAudio.outputAudioMixerGroup = _mixerGroup != null ? _mixerGroup : FindAnyMixerGroup(player);
            _audioOwner = player;
            return _playerAudio;
        }

        private static AudioMixerGroup FindAnyMixerGroup(Player p)
        {
            AudioSource[] all = p.GetComponentsInChildren<AudioSource>(true);
            for (int i = 0; i < all.Length; i++)
                if (all[i].outputAudioMixerGroup != null) return all[i].outputAudioMixerGroup;
            return null;
        }

        // Searches the crit hit effects of a few of the game's creature prefabs for sound clips, once.
        private void FindGameCritSound()
        {
            // Waits until a ZNetScene exists; the flag is set before searching so a search that
            // finds nothing is not repeated.
            if (_gameSoundSearched || ZNetScene.instance == null) return;
            _gameSoundSearched = true;

            string[] prefabs = new string[] { "Greydwarf", "Skeleton", "Draugr", "Troll", "Boar", "Deer" };
            // Stops after the first creature whose effects yield at least one clip.
            for (int p = 0; p < prefabs.Length && _gameClips.Count == 0; p++)
            {
                GameObject creature = ZNetScene.instance.GetPrefab(prefabs[p]);
                if (creature == null) continue;

                Character c = creature.GetComponent<Character>();
                if (c == null || c.m_critHitEffects == null || c.m_critHitEffects.m_effectPrefabs == null) continue;

                EffectList.EffectData[] effects = c.m_critHitEffects.m_effectPrefabs;
                for (int e = 0; e < effects.Length; e++)
                {
                    if (effects[e].m_prefab != null)
                        CollectClips(effects[e].m_prefab);
                }
            }
        }

        // Dig through a prefab's hierarchy for audio clips: 'm_audioClips' fields and AudioSource clips.
        private void CollectClips(GameObject fx)
        {
            // Every component on the effect prefab, inactive objects included; any component type
            // with an 'm_audioClips' field holding an AudioClip array contributes clips.
            Component[] all = fx.GetComponentsInChildren<Component>(true);
            for (int i = 0; i < all.Length; i++)
            {
                Component comp = all[i];
                if (comp == null) continue;

                FieldInfo fi = FindField(comp.GetType(), "m_audioClips");
                if (fi != null)
                {
                    AudioClip[] arr = fi.GetValue(comp) as AudioClip[];
                    if (arr != null)
                    {
                        for (int j = 0; j < arr.Length; j++)
                            if (arr[j] != null && !_gameClips.Contains(arr[j])) _gameClips.Add(arr[j]);
                    }
                }

                AudioSource src = comp as AudioSource;
                if (src != null)
                {
                    if (src.clip != null && !_gameClips.Contains(src.clip)) _gameClips.Add(src.clip);
                    // Only the first mixer group found is kept.
                    if (_mixerGroup == null && src.outputAudioMixerGroup != null) _mixerGroup = src.outputAudioMixerGroup;
                }
            }
        }

        // Loads loose audio files from [plugin dir]/SFX (WAV/OGG).
        private IEnumerator LoadSoundFiles()
        {
            // The SFX folder sits next to the plugin assembly; when it is missing it is created
            // and nothing loads until the next run.
            string dir = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "SFX");
            if (!Directory.Exists(dir))
            {
                try { Directory.CreateDirectory(dir); } catch { }
                yield break;
            }

            string[] files = Directory.GetFiles(dir);
            for (int i = 0; i < files.Length; i++)
            {
                string ext = Path.GetExtension(files[i]).ToLowerInvariant();
                // Only .wav and .ogg files are loaded, matched case-insensitively; others are
                // skipped.
                AudioType type = ext == ".wav" ? AudioType.WAV : (ext == ".ogg" ? AudioType.OGGVORBIS : AudioType.UNKNOWN);
                if (type == AudioType.UNKNOWN) continue;

                // Backslashes become forward slashes for the file URL, and each request is awaited
                // before the next starts.
                using (UnityWebRequest req = UnityWebRequestMultimedia.GetAudioClip("file:///" + files[i].Replace('\\', '/'), type))
                {
                    yield return req.SendWebRequest();
                    // Failed loads are skipped; each loaded clip is named after its file.
                    AudioClip clip = req.result == UnityWebRequest.Result.Success ? DownloadHandlerAudioClip.GetContent(req) : null;
                    if (clip != null)
                    {
                        clip.name = Path.GetFileNameWithoutExtension(files[i]);
                        _fileClips.Add(clip);
                    }
                }
            }
        }

        // Soft round glow texture for the quad markers.
        private static Texture2D MakeGlowTexture(int size)
        {
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;

            // c is the pixel centre, and dx and dy are scaled so the middle of each edge sits at
            // distance 1 and the corners at about 1.41.
            float c = (size - 1) / 2f;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float dx = (x - c) / c;
                    float dy = (y - c) / c;
                    float dist = Mathf.Sqrt(dx * dx + dy * dy);
                    // The core r reaches zero at a third of the radius, and the soft part g at the
                    // edge; distance 0 gives alpha 1, and 0.5 gives 0.8 × 0.5^2.2 ≈ 0.17.
                    float r = Mathf.Clamp01(1f - dist * 3f);
                    float g = Mathf.Pow(Mathf.Clamp01(1f - dist), 2.2f);
                    float a = Mathf.Clamp01(g * 0.8f + r);

                    tex.SetPixel(x, y, new Color(1f, 1f, 1f, a));
                }
            }

            tex.Apply();
            return tex;
        }

        // Strip the band geometry uses as 'UV.y' profile: bright core, fading at the edges.
        private static Texture2D MakeBandTexture(int size)
        {
            // Four pixels wide and size pixels tall; only the row changes the alpha.
            Texture2D tex = new Texture2D(4, size, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;

            for (int y = 0; y < size; y++)
            {
                // d is 0 at the middle rows and 1 at the top and bottom rows.
                float d = Mathf.Abs((float)y / (size - 1) * 2f - 1f);

                // Sharp core, vivid mid and wide airy falloff to the edge.
                float core = Mathf.Clamp01(1f - d * 2.5f);
                // At d 0 the sum 0.75 + 0.6 is clamped to 1; at d 0.4 the core is gone and alpha
                // is 0.75 × 0.6^1.8 ≈ 0.30.
                float mid = Mathf.Pow(Mathf.Clamp01(1f - d), 1.8f);
                float a = Mathf.Clamp01(mid * 0.75f + core * 0.6f);

                for (int x = 0; x < 4; x++)
                    tex.SetPixel(x, y, new Color(1f, 1f, 1f, a));
            }

            tex.Apply();
            return tex;
        }

        // Synthetic fallback crit sound: three sine partials (1568, 2349 and 3136 Hz), 2.5 ms attack,
        // decay exp(-t*14). Used when neither game clips nor mod files are found.
        private static AudioClip MakeCritClip()
        {
            int rate = 44100;
            // 0.35 s at 44100 Hz gives 15435 samples.
            int samples = (int)(rate * 0.35f);
            float[] data = new float[samples];

            for (int i = 0; i < samples; i++)
            {
                float t = i / (float)rate;
                float env = Mathf.Exp(-t * 14f);
                float atk = Mathf.Clamp01(t * 400f);
                // The partial weights add up to 1, so the peak stays within ±1; by the last sample
                // the envelope is about exp(-4.9) ≈ 0.007.
                data[i] = atk * env * (0.55f * Mathf.Sin(Mathf.PI * 2f * 1568f * t) + 0.30f * Mathf.Sin(Mathf.PI * 2f * 2349f * t) + 0.15f * Mathf.Sin(Mathf.PI * 2f * 3136f * t));
            }

            // A mono, non-streamed clip whose sample data is written once.
            AudioClip clip = AudioClip.Create("TreeWeakSpots_Crit", samples, 1, rate, false);
            clip.SetData(data, 0);
            return clip;
        }
    }
}
