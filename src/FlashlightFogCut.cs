using BepInEx.Logging;
using System;
using System.Collections.Generic;
using UnityEngine;

// Flashlight fog cut.
// Lays a chain of negative-density fog spheres along each lit flashlight beam,
// so the beam clears a tunnel through the fog.
//
// With the shared option on, every beam draws from one sample budget, and a
// spot another beam already covers is left to that beam. With it off, all
// beams together lay at most one beam's worth of spheres.
//
// All beams rent from the game's fog sphere slots, which repellers and other
// effects also use, and at most MaxDrawn spheres are drawn per frame.

namespace FlashlightAntifog
{
    /// <summary>
    /// Unity component that owns one FogCutWork, created on the first LateUpdate and disposed with
    /// the component.
    /// </summary>
    public sealed class FlashlightFogCut : MonoBehaviour
    {
        private FogCutWork _work;

        /// <summary>
        /// LateUpdate runs after every Update of the frame, so the flashlight poses read here are
        /// the ones set this frame.
        /// </summary>
        private void LateUpdate()
        {
            if (_work == null)
            {
                _work = new FogCutWork();
            }
            _work.Tick();
        }

        /// <summary>
        /// Hands every rented fog sphere slot back to the game, so repellers and other effects can
        /// have them again.
        /// </summary>
        private void OnDestroy()
        {
            if (_work != null)
            {
                _work.Dispose();
            }
        }
    }

    /// <summary>
    /// Per-frame pipeline: build beam samples, settle the persistent sites, merge the trail into
    /// the draw budget, write spheres, release leftover slots. Every array is fixed-size, so
    /// nothing grows with player count.
    /// </summary>
    internal sealed class FogCutWork
    {
        // Rendering budget. Independent of how many spheres are alive
        private const int MaxBeam = 12;      // spheres laid by one beam
        private const int MaxSamples = 48;   // all beams together
        private const int MaxDrawn = 24;     // all slots used this frame
        private const float MissGrace = 0.12f;          // seconds uncovered before a sphere counts as gone
        private const float EstablishedCharge = 0.35f;  // charge at which a sphere counts as settled

        private const float OriginBias = 0.35f;         // chain start offset ahead of the bulb
        private const float MinRadius = 0.2f;           // smallest sphere drawn
        private const float ChainStart = 0.45f;         // offset of the first sphere, past the bulb
        private const float TunnelRadius = 2.6f;        // trough radius
        private const float Overlap = 1.2f;             // sphere spacing as a multiple of the radius
        private const float DensityScale = 8f;          // console density to sphere scattering

        private const float ReferenceBrightness = 1f;   // brightness at which reach equals the base value
        private const float ReferenceReach = 14f;
        private const float MaxClear = 64f;             // cap on the cleared length
        private const float MinClear = 4f;              // floor on the cleared length
        private const float NearSkip = 0.75f;           // ignored from the start, so geometry right at the bulb stops nothing

        private const float CastInterval = 0.1f;        // one beam ray per tenth of a second per player
        /// <summary>
        /// Squared, so the origin must move 1 cm. CastDirDot 0.9998 is roughly a 1.15 degree turn.
        /// </summary>
        private const float CastMoveSqr = 0.0001f;      // re-cast when a sample or the beam direction moves this far
        private const float CastDirDot = 0.9998f;

        /// <summary>
        /// Squared, so a sphere is rewritten once it drifts 2 cm or its radius changes by more than
        /// 0.02.
        /// </summary>
        private const float PositionMoveSqr = 0.0004f;  // rewrite a sphere when it moves or resizes past these
        private const float RadiusEpsilon = 0.02f;

        // Site pool. A spot lingers after it stops being covered, so a sweeping beam leaves a
        // shrinking trail. The pool is deeper than the rendering budget, and FitTrail keeps the
        // spheres actually drawn inside it.
        private const int MaxSites = 32;

        /// <summary>
        /// Index i here is also slot i in _written. Rent never goes past MaxDrawn, so the list
        /// never holds more than 24 allocators.
        /// </summary>
        private readonly List<FogSphereAllocator> _pool = new List<FogSphereAllocator>(MaxDrawn);
        private readonly SphereWrite[] _written = new SphereWrite[MaxDrawn];
        /// <summary>
        /// One cached wall cast per player, eight entries in all.
        /// </summary>
        private readonly WallCast[] _casts = new WallCast[8];

        /// <summary>
        /// One sphere position proposed by a beam this frame. Samples are rebuilt from zero every
        /// Tick.
        /// </summary>
        private struct Sample
        {
            public Vector3 Position;
            public float Radius;
            public float Density;
            public int Beam;   // the beam that laid it
        }

        // One persistent fog spot. Charges in once covered, and eases out after
        // hold seconds if the beam stops covering it.
        private struct Site
        {
            public Vector3 Position;
            public float Radius;
            public float Density;
            public float Charge;    // growth toward a full sphere
            public float AbsentFor; // how long nothing has covered it
            public float Missed;    // how long it has gone uncovered
            public float Fade;      // brightness; holds, then drains to nothing
            public bool Alive;
            public bool Covered;    // touched by the beam this pass
            public bool Drawn;      // already has a slot this frame
            public int Beam;        // the beam that lit it; 0 before anyone does
        }

        private int _sampleCount;
        private float _openReach;
        private float _beamRange;
        private float _loggedBrightness;
        private float _loggedRange;
        private int _beamLogs;

        // Sites are what linger once the beam has passed, so the fog thins out
        private readonly Sample[] _samples = new Sample[MaxSamples];
        /// <summary>
        /// Fixed pool of 32. A dead entry (Alive false) is a free slot.
        /// </summary>
        private readonly Site[] _sites = new Site[MaxSites];
        private int _used;

        // Refuse to stop the beam inside the gun itself
        private int _beamMask;
        private bool _beamMaskReady;

        private bool _loggedBudget;
        private bool _loggedFailure;
        private bool _loggedSlots;

        private void LogBudgetOnce()
        {
            if (_loggedBudget)
            {
                return;
            }
            _loggedBudget = true;
            Plugin.Logger.LogInfo("Fog sphere slots: " + PreLitVolume.SUPPORTED_FOG_SPHERE_COUNT
                + ". Flashlight draws at most " + MaxDrawn + ".");
        }

        private struct SphereWrite
        {
            public Vector3 Position;
            public float Radius;
            public float Density;
            public bool RadianceSet;
            public bool Valid;
        }

        private struct WallCast
        {
            public int AgentId;
            public Vector3 Origin;
            public Vector3 Direction;
            public float Reach;
            public float Stopped;
            public float NextTime;
            public bool Valid;
        }

        /// <summary>
        /// Every path, including the early returns and the catch, ends in ReleaseUnused, so slots
        /// not rented this frame always go back to the game.
        /// </summary>
        public void Tick()
        {
            try
            {
                // Reset first, so an early return releases every slot held from the last frame.
                _used = 0;

                // Off means every sphere burns off and the pool empties
                if (!Plugin.CutFog.Value)
                {
                    ClearSites();
                    ReleaseUnused();
                    return;
                }

                var agents = Player.PlayerManager.PlayerAgentsInLevel;
                if (agents == null || agents.Count == 0 || PreLitVolume.Current == null)
                {
                    ClearSites();
                    ReleaseUnused();
                    return;
                }

                // Scaled by 8, so a console value of 0.5 writes density 4. Any magnitude under
                // 0.0001 counts as zero.
                float density = Plugin.CutDensity.Value * DensityScale;

                // Density zero is no pass at all, so the sphere is switched off
                if (Mathf.Abs(density) < 0.0001f)
                {
                    ClearSites();
                    ReleaseUnused();
                    return;
                }

                LogBudgetOnce();

                _sampleCount = 0;
                bool shared = Plugin.CutShared.Value;
                // Shared lets beams fill up to 48 samples, 12 each. Unshared stops the whole loop
                // at 12, and PlaceChain gives each beam only what is left of those 12.
                int perAgent = shared ? MaxSamples : MaxBeam;

                // Local players first, then remote, so this machine's own gun claims
                // its spheres ahead of anyone else's.
                int last = agents.Count;
                // Ends as soon as the budget is spent, so players late in the order, remote ones
                // last, are the ones left without a chain.
                for (int pass = 0; pass < 2 && _sampleCount < perAgent; pass++)
                {
                    for (int i = 0; i < last && _sampleCount < perAgent; i++)
                    {
                        Player.PlayerAgent agent = agents[i];
                        if (agent == null || agent.IsLocallyOwned != (pass == 0))
                        {
                            continue;
                        }
                        PlayerInventoryBase inventory = agent.Inventory;
                        if (inventory == null)
                        {
                            continue;
                        }

                        Vector3 origin;
                        Vector3 direction;
                        float reach;
                        float brightness;
                        if (!TryGetBeam(agent, inventory, out origin, out direction, out reach, out brightness))
                        {
                            continue;
                        }

                        // Zero is reserved as "no owner" on a site, so a zero id is replaced by
                        // the list position plus one.
                        int beam = agent.GetInstanceID();
                        if (beam == 0)
                        {
                            beam = i + 1;
                        }

                        PlaceChain(origin, direction, reach, brightness, density, beam, shared);
                    }
                }

                // Clamped to 0 to 0.1 seconds, so one long frame cannot jump a sphere's charge or
                // fade by more than a tenth of a second.
                float dt = Time.deltaTime;
                if (dt < 0f)
                {
                    dt = 0f;
                }
                else if (dt > 0.1f)
                {
                    dt = 0.1f;
                }

                // Negative settings are treated as zero. Zero delay means full charge at once, and
                // zero hold means fading starts right after the grace period.
                float delay = Plugin.CutDelay.Value;
                if (delay < 0f)
                {
                    delay = 0f;
                }
                float hold = Plugin.CutHold.Value;
                if (hold < 0f)
                {
                    hold = 0f;
                }
                float recover = Plugin.CutReturn.Value;
                if (recover < 0f)
                {
                    recover = 0f;
                }
                // Order matters. Sites must settle before FitTrail counts them, and WriteSites
                // must run before ReleaseUnused, which frees every slot past _used.
                SettleSites(dt, delay, hold, recover, shared);
                FitTrail();
                WriteSites();
                ReleaseUnused();
            }
            catch (Exception ex)
            {
                // Only the first exception is logged, so a fault that repeats every frame does not
                // flood the log.
                if (!_loggedFailure)
                {
                    _loggedFailure = true;
                    Plugin.Logger.LogError("Flashlight fog cut failed: " + ex);
                }
                ReleaseUnused();
            }
        }

        // On when the inventory flag is set, or when the flashlight cone is
        // visibly rendered.
        private static bool IsFlashlightOn(PlayerInventoryBase inventory)
        {
            if (inventory.FlashlightEnabled)
            {
                return true;
            }

            MeshRenderer cone = inventory.m_flashlightConeRenderer;
            return cone != null && cone.enabled && cone.gameObject.activeInHierarchy;
        }

        /// <summary>
        /// False when the light is off, has no usable direction, or the wall leaves no more than
        /// MinRadius of beam. On true, reach is measured from the shifted origin.
        /// </summary>
        private bool TryGetBeam(
            Player.PlayerAgent agent,
            PlayerInventoryBase inventory,
            out Vector3 origin,
            out Vector3 direction,
            out float reach,
            out float brightness)
        {
            origin = default(Vector3);
            direction = default(Vector3);
            reach = 0f;
            brightness = 0f;

            if (!IsFlashlightOn(inventory))
            {
                return false;
            }

            // The culling system's own Unity light takes precedence over the inventory field when
            // it has one.
            Light flashlight = inventory.m_flashlight;
            CullingSystem.C_LightDynamic cLight = inventory.m_flashlightCLight;
            if (cLight != null && cLight.m_unityLight != null)
            {
                flashlight = cLight.m_unityLight;
            }

            bool pointed = false;
            // A forward vector shorter than 0.1 is treated as unset, and the light's transform is
            // used instead.
            if (cLight != null && cLight.m_forward.sqrMagnitude > 0.01f)
            {
                direction = cLight.m_forward;
                origin = cLight.m_position;
                pointed = true;
            }

            if (flashlight != null)
            {
                if (!pointed)
                {
                    direction = flashlight.transform.forward;
                    origin = flashlight.transform.position;
                    pointed = true;
                }
            }

            if (!pointed || direction.sqrMagnitude < 0.0001f)
            {
                return false;
            }
            direction.Normalize();

            float hardwareRange;
            MeasureBeam(inventory, flashlight, cLight, out brightness, out hardwareRange);

            // Brightness 4 with length 1 gives 14 × 2 = 28 m, which beats a throw of 20 m. The
            // result is held to 4 to 64 m, both scaled by the same modifier, and 28 becomes a
            // reach of 27.65 after the 0.35 head start.
            float modifier = Modifier(Plugin.CutLength.Value);
            float byBrightness = ReferenceReach * Mathf.Sqrt(brightness / ReferenceBrightness) * modifier;
            float byThrow = hardwareRange * modifier;
            float clear = byBrightness > byThrow ? byBrightness : byThrow;

            float floor = MinClear * modifier;
            if (clear < floor)
            {
                clear = floor;
            }

            float cap = MaxClear * modifier;
            if (clear > cap)
            {
                clear = cap;
            }

            // Kept only for the log line in PlaceChain.
            _beamRange = hardwareRange;

            // Start just ahead of the bulb so the chain never hides the source,
            // then give back the head start before the range is used
            origin += direction * OriginBias;
            reach = Mathf.Max(clear - OriginBias, 1f);
            _openReach = reach;

            // There is no point laying spheres past a wall, so the chain is
            // shortened to the first geometry the beam meets.
            reach = StopAtGeometry(agent.GetInstanceID(), agent.transform, origin, direction, reach);

            // Also false when a wall sits within MinRadius of the shifted origin.
            return reach > MinRadius;
        }

        /// <summary>
        /// Starts at brightness 1 and throw 20 m, and each source below can only raise them.
        /// </summary>
        private static void MeasureBeam(
            PlayerInventoryBase inventory,
            Light light,
            CullingSystem.C_Light clustered,
            out float brightness,
            out float hardwareRange)
        {
            brightness = ReferenceBrightness;
            hardwareRange = 20f;

            if (light != null)
            {
                // Ranges of 1 m or less are ignored, so the 20 m default stands.
                if (light.range > 1f)
                {
                    hardwareRange = light.range;
                }
                brightness = Luminance(light.color, light.intensity);
            }

            // The gear asset carries the tuned values, so take whichever is
            // stronger rather than the first one that happens to exist.
            Gear.GearPartFlashlight part = inventory.m_currentGearPartFlashlight;
            if (part != null && GameData.GameDataBlockBase<GameData.FlashlightSettingsDataBlock>.HasBlock(part.m_settingsID))
            {
                GameData.FlashlightSettingsDataBlock block = GameData.GameDataBlockBase<GameData.FlashlightSettingsDataBlock>.GetBlock(part.m_settingsID);
                if (block != null)
                {
                    float fromBlock = Luminance(block.color, block.intensity);
                    if (fromBlock > brightness)
                    {
                        brightness = fromBlock;
                    }
                    if (block.range > hardwareRange)
                    {
                        hardwareRange = block.range;
                    }
                }
            }

            if (clustered == null || clustered.m_clusterLight == null)
            {
                return;
            }

            // Only a clustered spotlight adds irradiance, light scale and range. Any other light
            // type keeps the values above.
            CL_SpotLight spot = clustered.m_clusterLight.TryCast<CL_SpotLight>();
            if (spot == null)
            {
                return;
            }

            sCL_SpotLight data = spot.Data;

            // Irradiance is the spotlight's own measure of how much it delivers.
            // When it is not the stronger value, the light scale is applied instead.
            float irradiance = data.Irradiance.magnitude;
            if (irradiance > brightness)
            {
                brightness = irradiance;
            }
            else
            {
                float scale = spot.m_lightScale.x;
                if (scale > ReferenceBrightness)
                {
                    brightness = brightness * scale;
                }
            }

            if (data.InvRangeSqr > 0.000001f)
            {
                // The stored value is 1 over range squared. For example, 0.0016 gives 25 m. The
                // result is only taken when it beats the current throw and stays under MaxClear.
                float spotRange = 1f / Mathf.Sqrt(data.InvRangeSqr);
                if (spotRange > hardwareRange && spotRange < MaxClear)
                {
                    hardwareRange = spotRange;
                }
            }

        }

        /// <summary>
        /// Grey level times intensity, with floors of 0.05 and 0.01, so the result is never below
        /// 0.0005. White at intensity 2 gives 2.
        /// </summary>
        private static float Luminance(Color color, float intensity)
        {
            float tint = color.grayscale;
            if (tint < 0.05f)
            {
                tint = 0.05f;
            }
            float value = intensity;
            if (value < 0.01f)
            {
                value = 0.01f;
            }
            return value * tint;
        }

        // The console values scale the built-in one, so a bigger number cuts further
        private static float Modifier(float value)
        {
            // Zero or negative settings become 0.05, so lengths and radii scaled by this are never
            // zero or flipped.
            if (value < 0.05f)
            {
                return 0.05f;
            }
            return value;
        }

        /// <summary>
        /// Built once and cached. Layer names are resolved on the first call only.
        /// </summary>
        private int BeamMask()
        {
            if (_beamMaskReady)
            {
                return _beamMask;
            }
            const int everything = -5; // every layer but Ignore Raycast
            int mask = everything;
            // Player and carried item layers are skipped too, or the ray would stop on the carrier
            mask = ExcludeLayer(mask, "PlayerSynced");
            mask = ExcludeLayer(mask, "PlayerMover");
            mask = ExcludeLayer(mask, "FirstPersonItem");
            mask = ExcludeLayer(mask, "ThirdPersonItem");
            _beamMask = mask;
            _beamMaskReady = true;
            return mask;
        }

        private static int ExcludeLayer(int mask, string layerName)
        {
            // NameToLayer returns -1 for an unknown name, and the mask is then left unchanged.
            int layer = LayerMask.NameToLayer(layerName);
            if (layer < 0)
            {
                return mask;
            }
            return mask & ~(1 << layer);
        }

        // One cache per player, and a free one when they have not been seen, so each
        // player keeps its own cached cast and one player cannot evict anyone else's.
        private int FindCast(int agentId)
        {
            int free = -1;
            for (int i = 0; i < _casts.Length; i++)
            {
                if (_casts[i].Valid && _casts[i].AgentId == agentId)
                {
                    return i;
                }
                if (free < 0 && !_casts[i].Valid)
                {
                    free = i;
                }
            }
            // When all eight entries belong to other players, entry 0 is overwritten.
            return free < 0 ? 0 : free;
        }

        // The range the beam can actually open, given the geometry around it
        private float StopAtGeometry(int agentId, Transform holder, Vector3 origin, Vector3 direction, float reach)
        {
            int slot = FindCast(agentId);
            ref WallCast cache = ref _casts[slot];

            // A cached stop is reused for up to 0.1 seconds unless the origin moved 1 cm, the
            // direction turned past CastDirDot, or the reach changed by more than 0.05.
            bool sameBeam = cache.Valid && cache.AgentId == agentId;
            bool moved =
                sameBeam
                && (((origin - cache.Origin).sqrMagnitude > CastMoveSqr)
                    || Vector3.Dot(direction, cache.Direction) < CastDirDot
                    || Mathf.Abs(cache.Reach - reach) > 0.05f);

            // Capped by the current reach, in case the allowed length shrank while the cache still
            // holds a longer stop.
            if (sameBeam && !moved && Time.time < cache.NextTime)
            {
                return Mathf.Min(cache.Stopped, reach);
            }

            float stopped = CastPastHolder(holder, origin, direction, reach);

            cache.AgentId = agentId;
            cache.Origin = origin;
            cache.Direction = direction;
            cache.Reach = reach;
            cache.Stopped = stopped;
            cache.NextTime = Time.time + CastInterval;
            cache.Valid = true;

            return stopped;
        }

        // Cast from just ahead of the bulb, and slide past anything that belongs to the
        // carrier, so nothing owned by the player stops the beam.
        private float CastPastHolder(Transform holder, Vector3 origin, Vector3 direction, float reach)
        {
            // On a beam shorter than NearSkip there is no skip at all, so the whole length is
            // tested.
            float skip = NearSkip;
            if (skip > reach)
            {
                skip = 0f;
            }
            float skipped = skip;
            Vector3 from = origin + direction * skip;
            float remaining = reach - skip;

            int mask = BeamMask();
            const int bounces = 6;
            // At most six casts, so a holder with many nested colliders ends the search at the
            // last nudge, not in an endless walk.
            for (int i = 0; i < bounces && remaining > 0.05f; i++)
            {
                RaycastHit hit;
                if (!Physics.Raycast(
                    from,
                    direction,
                    out hit,
                    remaining,
                    mask,
                    QueryTriggerInteraction.Ignore))
                {
                    return reach;
                }

                // Nothing between the holder and the wall, which is the common case
                if (!IsUnder(hit.collider, holder))
                {
                    // Distance from the shifted origin, since skipped includes the near skip and
                    // every nudge already made.
                    return skipped + hit.distance;
                }

                // The carrier's own geometry. Nudge past it and keep casting
                float step = hit.distance + 0.05f;
                if (step < 0.05f)
                {
                    step = 0.05f;
                }
                // Each nudge moves at least 0.05 past the hit, so the next cast cannot report the
                // same collider at distance zero.
                skipped += step;
                if (skipped >= reach)
                {
                    return reach;
                }
                from += direction * step;
                remaining -= step;
            }

            return Mathf.Min(skipped, reach);
        }

        // A parent match covers everything the holder carries while leaving the rest
        // of the level untouched.
        private static bool IsUnder(Collider collider, Transform holder)
        {
            if (collider == null || holder == null)
            {
                return false;
            }
            Transform node = collider.transform;
            // The parent walk stops after 32 levels.
            for (int depth = 0; node != null && depth < 32; depth++, node = node.parent)
            {
                if (node == holder)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Appends this beam's samples to _samples. The spheres are spaced along the beam, and each
        /// is trimmed so none pokes past the stopping point.
        /// </summary>
        private void PlaceChain(
            Vector3 origin,
            Vector3 direction,
            float reach,
            float brightness,
            float density,
            int beam,
            bool shared)
        {
            // The bulb stays open, so the chain covers only what lies past it
            float length = reach - ChainStart;

            // Unshared beams keep their own budget, so the other half of the pool
            // is never spent before they have been given a turn
            int room = shared
                ? MaxBeam
                : MaxBeam - _sampleCount;
            // Shared beams get up to 12 each, but never more than what is left of the 48.
            if (shared)
            {
                int spare = MaxSamples - _sampleCount;
                if (room > spare)
                {
                    room = spare;
                }
            }

            if (length < MinRadius || room <= 0)
            {
                return;
            }

            int first = _sampleCount;

            float radius = TunnelRadius * Modifier(Plugin.CutRadius.Value);

            // Spaced by radius, not length, so the tunnel stays the same width whether the
            // beam is reaching for 30 metres or holding against a wall
            float spacing = radius * Overlap;
            if (spacing < MinRadius)
            {
                spacing = MinRadius;
            }
            // Radius 2.6 gives spacing 3.12. A length of 27.2 gives ceil(8.72) = 9 spheres, under
            // the cap of 12.
            int count = Mathf.CeilToInt(length / spacing);
            if (count < 1)
            {
                count = 1;
            }
            if (count > room)
            {
                count = room;
            }

            // Largest size the far sphere may grow to
            float headroom = radius * 2.5f;

            // Logged when the beam changes character, not once. The very first tick
            // often catches a weak value that the inventory only corrects a moment
            // later, and a one-shot log then confidently reports the wrong throw.
            bool changed =
                Mathf.Abs(_loggedBrightness - brightness) > 0.2f
                || Mathf.Abs(_loggedRange - _beamRange) > 2f;
            // At most four lines per session: the first one, then up to three when brightness
            // moves by 0.2 or throw by 2 m since the last line.
            if (_beamLogs < 4 && (_beamLogs == 0 || changed))
            {
                _beamLogs++;
                _loggedBrightness = brightness;
                _loggedRange = _beamRange;
                Plugin.Logger.LogInfo(
                    "Flashlight fog cut brightness " + brightness.ToString("0.00")
                    + ", throw " + _beamRange.ToString("0.0") + " m."
                    + " Open " + _openReach.ToString("0.0") + " m,"
                    + " after walls " + reach.ToString("0.0") + " m,"
                    + " spheres " + count + ", radius " + radius.ToString("0.0")
                    + ", density " + density.ToString("0.0") + ".");
            }

            // The trough starts with one full sphere just past the bulb
            for (int i = 0; i < count; i++)
            {
                // Centres sit at half-spacing steps. With spacing 3.12 the first is at 2.01 and
                // the ninth at 26.97.
                float offset = ChainStart + spacing * (i + 0.5f);
                if (offset >= reach)
                {
                    if (i > 0)
                    {
                        break;
                    }
                    // On a beam too short for the first step, one sphere is placed halfway along
                    // the usable length.
                    offset = ChainStart + length * 0.5f;
                }

                float fits = radius;
                float left = reach - offset;
                if (fits > left)
                {
                    fits = left;
                }

                // Spheres with less than MinRadius before the stop are skipped, so no sphere is
                // drawn through the wall.
                if (fits < MinRadius)
                {
                    continue;
                }

                _samples[_sampleCount] = new Sample
                {
                    Position = origin + direction * offset,
                    Radius = fits,
                    Density = density,
                    Beam = beam
                };
                _sampleCount++;
            }

            // The far end is where the light dies back, so the sphere there is sized to it
            if (_sampleCount > first)
            {
                // A sample's radius never exceeds reach minus its offset, so this resizes the far
                // sphere to end exactly at the stop, with a floor of MinRadius. At reach 27.65 and
                // centre 26.97 the radius is 0.68.
                int last = _sampleCount - 1;
                float along = Vector3.Dot(_samples[last].Position - origin, direction);
                float toStop = reach - along;

                float end = _samples[last].Radius;
                if (end < toStop)
                {
                    end = toStop;
                }
                if (end > headroom)
                {
                    end = headroom;
                }

                if (end > toStop)
                {
                    end = toStop;
                }
                if (end < MinRadius)
                {
                    end = MinRadius;
                }
                _samples[last].Radius = end;
            }
        }

        // How close a sample must come to a site for the beam to count as crossing it.
        // Kept well inside the drawn radius, so overlap with neighbouring trough spheres
        // does not count as a fresh cut.
        private float HitLimit(ref Site site)
        {
            // At radius setting 1 the spacing is 3.12, so a site of radius 2.6 gets min(1.95,
            // 1.93) = 1.93. A site of radius 0.68 would get 0.51, which is raised to the floor of
            // 1.09.
            float spacing = TunnelRadius * Modifier(Plugin.CutRadius.Value) * Overlap;
            if (spacing < MinRadius)
            {
                spacing = MinRadius;
            }

            // At most 62 percent of the spacing, and at most three quarters of the
            // site's own radius, but never below the floor.
            float fromSpacing = spacing * 0.62f;
            float fromOwn = site.Radius * 0.75f;
            float measured = fromOwn < fromSpacing ? fromOwn : fromSpacing;

            float floor = spacing * 0.35f;
            if (floor < 0.35f)
            {
                floor = 0.35f;
            }
            if (floor > fromSpacing)
            {
                floor = fromSpacing;
            }
            if (measured < floor)
            {
                measured = floor;
            }
            return measured;
        }

        /// <summary>
        /// Squared distances are compared, so no square root is taken.
        /// </summary>
        private bool Hits(ref Site site, Vector3 position)
        {
            float limit = HitLimit(ref site);
            return (site.Position - position).sqrMagnitude <= limit * limit;
        }

        // A site is in the beam while it is covered, or only missed for less than
        // the grace period. Past that it starts fading out.
        private static bool InBeam(ref Site site)
        {
            return site.Alive && (site.Covered || site.Missed < MissGrace);
        }

        // A sphere eases in over the delay when one is set, rather than
        // appearing at full strength. At zero it is at full charge on the next pass.
        private static float ChargeStep(float delay, float dt)
        {
            // With delay 0.5 and dt 0.02, each step adds 0.04, so charge fills in 25 passes.
            if (delay <= 0.001f)
            {
                return 1f;
            }
            return dt / delay;
        }

        /// <summary>
        /// Three steps in order: mark sites covered by this frame's samples, advance every site's
        /// timers, then open sites for samples nothing represents. New sites come last, so they are
        /// not aged on the frame they appear.
        /// </summary>
        private void SettleSites(float dt, float delay, float hold, float recover, bool shared)
        {
            // Coverage is per pass, so every flag is cleared before the samples are tested.
            for (int i = 0; i < MaxSites; i++)
            {
                _sites[i].Covered = false;
            }

            // Anything the beam touched this pass is alive again, and takes the
            // latest rating that reached it. Under the shared beam a site owned by
            // another gun counts as covered but is left alone: otherwise a gun
            // swept up late would overwrite the first gun's spheres and take
            // them over.
            for (int i = 0; i < _sampleCount; i++)
            {
                var pos = _samples[i].Position;
                float density = _samples[i].Density;
                float radius = _samples[i].Radius;
                int beam = _samples[i].Beam;

                for (int s = 0; s < MaxSites; s++)
                {
                    ref Site site = ref _sites[s];
                    if (!site.Alive)
                    {
                        continue;
                    }
                    bool own = Hits(ref site, pos);
                    // A site is foreign only when it has an owner and that owner is another beam.
                    // Foreign coverage keeps the site alive but leaves its density, radius and
                    // owner alone.
                    bool foreign = shared && OtherBeamCovers(ref site, pos, radius, beam);
                    if (!own && !foreign)
                    {
                        continue;
                    }
                    site.Covered = true;
                    if (foreign)
                    {
                        continue;
                    }
                    // A site's radius only ever grows while covered. Density takes the latest
                    // sample's value.
                    site.Density = density;
                    if (radius > site.Radius)
                    {
                        site.Radius = radius;
                    }

                    // No owner yet means the first gun to reach it keeps it.
                    if (site.Beam == 0)
                    {
                        site.Beam = beam;
                    }
                }
            }

            float rise = ChargeStep(delay, dt);

            for (int i = 0; i < MaxSites; i++)
            {
                ref Site site = ref _sites[i];
                if (!site.Alive)
                {
                    continue;
                }

                if (site.Covered)
                {
                    site.Missed = 0f;
                    // Fade climbs back by at least dt/0.2 per pass, so a returning beam restores
                    // full brightness within 0.2 seconds even with a long delay. With dt 0.02 that
                    // is 0.1 per pass.
                    float level = dt / 0.2f;
                    if (level < rise)
                    {
                        level = rise;
                    }
                    if (level > 1f)
                    {
                        level = 1f;
                    }
                    site.Fade += level;
                    if (site.Fade > 1f)
                    {
                        site.Fade = 1f;
                    }
                    // Charge builds by one step per pass, reaching full over the delay.
                    site.Charge += rise;
                    if (site.Charge > 1f)
                    {
                        site.Charge = 1f;
                    }
                    // AbsentFor is kept until Fade is full again, so a site that is still fading
                    // in ranks as older for eviction and draw order.
                    if (site.Fade >= 1f)
                    {
                        site.AbsentFor = 0f;
                    }
                    continue;
                }

                // Missed accumulates from the first uncovered pass. AbsentFor only starts once
                // MissGrace has passed.
                site.Missed += dt;

                // Still there, just thinned out this frame
                if (site.Missed < MissGrace)
                {
                    continue;
                }

                site.AbsentFor += dt;
                if (site.AbsentFor <= hold)
                {
                    continue;
                }

                // With hold 1 and return 2, a site uncovered for 2 seconds past the grace period
                // has Fade 0.5, and at 3 seconds it dies. A return of zero is treated as 0.001, so
                // the site ends almost as soon as hold runs out.
                float recovery = recover > 0.001f ? recover : 0.001f;
                float fade = (site.AbsentFor - hold) / recovery;
                if (fade >= 1f)
                {
                    site.Fade = 0f;
                    site.Alive = false;
                }
                else
                {
                    site.Fade = 1f - fade;
                }
            }

            // Whatever the beam passed over becomes a site, so a fast swing still
            // leaves a line of open fog behind it. Brand new ones start with a
            // single charge step and build from there.
            for (int i = 0; i < _sampleCount; i++)
            {
                var pos = _samples[i].Position;
                float radius = _samples[i].Radius;
                int beam = _samples[i].Beam;

                // A spot another beam already covers is left to that beam.
                if (shared && CoveredByOtherBeam(pos, radius, beam))
                {
                    continue;
                }

                bool covered = false;

                // This also matches sites opened earlier in this same loop, so neighbouring
                // samples in one chain share a site instead of each opening one.
                for (int s = 0; s < MaxSites; s++)
                {
                    if (Represents(ref _sites[s], pos))
                    {
                        covered = true;
                        break;
                    }
                }

                if (covered)
                {
                    continue;
                }

                // With all 32 sites in the beam and no merge possible, the sample gets no site
                // this frame.
                int slot = MakeSlot();
                if (slot < 0)
                {
                    continue;
                }

                // Rise can be far above 1 at small delays, so it is clamped. A new site is covered
                // and fully bright from its first pass.
                _sites[slot] = new Site
                {
                    Position = pos,
                    Radius = radius,
                    Density = _samples[i].Density,
                    Charge = rise > 1f ? 1f : rise,
                    AbsentFor = 0f,
                    Missed = 0f,
                    Fade = 1f,
                    Alive = true,
                    Covered = true,
                    Beam = beam
                };
            }
        }

        /// <summary>
        /// True when any live site owned by another beam lies within the larger of the two radii.
        /// </summary>
        private bool CoveredByOtherBeam(Vector3 position, float radius, int beam)
        {
            for (int s = 0; s < MaxSites; s++)
            {
                if (OtherBeamCovers(ref _sites[s], position, radius, beam))
                {
                    return true;
                }
            }
            return false;
        }

        private int FreeSite()
        {
            for (int i = 0; i < MaxSites; i++)
            {
                if (!_sites[i].Alive)
                {
                    return i;
                }
            }
            return -1;
        }

        // A slot for a new spot. The beam's own spheres claim one so they can coalesce into
        // the others, so the pool has to make room for them or the trail straightens out into
        // one sphere per pass. An empty slot, then a merge, then the spot abandoned longest.
        private int MakeSlot()
        {
            int slot = FreeSite();
            if (slot >= 0)
            {
                return slot;
            }

            if (TryMergeLingering())
            {
                slot = FreeSite();
                if (slot >= 0)
                {
                    return slot;
                }
            }

            return EvictLingering();
        }

        /// <summary>
        /// Never evicts a site that is in the beam. Returns -1 when every live site is in the beam.
        /// </summary>
        private int EvictLingering()
        {
            int oldest = -1;
            float most = 0f;
            for (int i = 0; i < MaxSites; i++)
            {
                ref Site site = ref _sites[i];
                if (!site.Alive || InBeam(ref site))
                {
                    continue;
                }
                if (oldest >= 0 && site.AbsentFor <= most)
                {
                    continue;
                }
                oldest = i;
                most = site.AbsentFor;
            }

            if (oldest >= 0)
            {
                _sites[oldest].Alive = false;
            }
            return oldest;
        }

        // The eased size, which is what NeedsSphere and Draw use. The site's own Radius keeps
        // its full value, so charge and fade act independently: it grows with its charge,
        // while it only thins out as it gets dimmer.
        private static float DrawnRadius(ref Site site)
        {
            // Radius 2.6 at charge 0.5 draws at 1.3 when fully bright, and at 0.845 with Fade at
            // zero.
            return site.Radius * site.Charge * Mathf.Lerp(0.65f, 1f, site.Fade);
        }

        // The gate that decides whether a sphere is drawn, and so whether it counts against
        // the budget. Every budget and condition below reads this.
        private static bool Visible(ref Site site)
        {
            // Both charge and fade must exceed 0.02.
            return site.Alive && site.Charge > 0.02f && site.Fade > 0.02f;
        }

        // Whether a site will end up with a sphere, so the budget counts what
        // actually gets drawn rather than every dying site still lingering.
        private static bool NeedsSphere(ref Site site)
        {
            // Uses the same 0.05 cut as Draw, so the budget counts exactly the sites that get a
            // slot.
            return Visible(ref site) && DrawnRadius(ref site) >= 0.05f;
        }

        private int BeamSlots()
        {
            int count = 0;
            for (int i = 0; i < MaxSites; i++)
            {
                if (InBeam(ref _sites[i]) && NeedsSphere(ref _sites[i]))
                {
                    count++;
                }
            }
            return count;
        }

        private int LingeringSlots()
        {
            int count = 0;
            for (int i = 0; i < MaxSites; i++)
            {
                if (!InBeam(ref _sites[i]) && NeedsSphere(ref _sites[i]))
                {
                    count++;
                }
            }
            return count;
        }

        // Lingering spots only ever fill what the beam has left, and merge when
        // the fog is busy. The beam never gives anything up for them.
        private void FitTrail()
        {
            // Each merge kills one site, so the loop cannot run more than 32 times.
            int limit = MaxSites;
            while (limit-- > 0)
            {
                // In-beam spheres can exceed the 24 slots, in which case the room for lingering
                // ones is zero.
                int room = MaxDrawn - BeamSlots();
                if (room < 0)
                {
                    room = 0;
                }
                if (LingeringSlots() <= room)
                {
                    break;
                }
                if (!TryMergeLingering())
                {
                    break;
                }
            }
        }

        // Two lingering spheres that already meet with the fog between them can
        // become one, freeing a slot without the fog changing at all.
        private bool TryMergeLingering()
        {
            // Joins the closest pair of lingering, drawable sites whose centres lie within the sum
            // of their full radii plus 0.2. In-beam sites are never merged.
            int first = -1;
            int second = -1;
            float nearest = 0f;
            for (int i = 0; i < MaxSites; i++)
            {
                if (InBeam(ref _sites[i]) || !NeedsSphere(ref _sites[i]))
                {
                    continue;
                }
                for (int j = i + 1; j < MaxSites; j++)
                {
                    if (InBeam(ref _sites[j]) || !NeedsSphere(ref _sites[j]))
                    {
                        continue;
                    }
                    float gap = Vector3.Distance(_sites[i].Position, _sites[j].Position);
                    float touching = _sites[i].Radius + _sites[j].Radius + MinRadius;
                    if (gap > touching)
                    {
                        continue;
                    }
                    if (first >= 0 && gap >= nearest)
                    {
                        continue;
                    }
                    first = i;
                    second = j;
                    nearest = gap;
                }
            }

            if (first < 0)
            {
                return false;
            }

            Unite(first, second);
            return true;
        }

        private void Unite(int keep, int drop)
        {
            ref Site a = ref _sites[keep];
            ref Site b = ref _sites[drop];

            // Cover both spheres with one. When one holds the other that is enough,
            // otherwise one larger sphere is fitted around both.
            Vector3 toward = b.Position - a.Position;
            float distance = toward.magnitude;

            // Three cases. b holds a, or they share a centre: a takes b's size if larger. They
            // partly overlap: a is refitted around both. a holds b: a is left as it is.
            bool contains = distance < 0.001f || distance + a.Radius <= b.Radius;
            bool overlaps = distance >= 0.001f && distance + b.Radius > a.Radius && distance + a.Radius > b.Radius;

            if (contains && b.Radius > a.Radius)
            {
                a.Position = b.Position;
                a.Radius = b.Radius;
            }
            else if (overlaps)
            {
                // For radii 2 and 1 at distance 2, the joined radius is 2.5, and the centre moves
                // 0.5 toward b.
                float joined = (distance + a.Radius + b.Radius) * 0.5f;
                a.Position = a.Position + toward * ((joined - a.Radius) / distance);
                a.Radius = joined;
            }

            // The merged site keeps the stronger charge, fade and density and the most recent
            // coverage, so merging never dims or ages the trail.
            if (b.Charge > a.Charge)
            {
                a.Charge = b.Charge;
            }
            if (b.Fade > a.Fade)
            {
                a.Fade = b.Fade;
            }
            if (b.AbsentFor < a.AbsentFor)
            {
                a.AbsentFor = b.AbsentFor;
            }
            if (b.Missed < a.Missed)
            {
                a.Missed = b.Missed;
            }
            if (Mathf.Abs(b.Density) > Mathf.Abs(a.Density))
            {
                a.Density = b.Density;
            }
            if (b.Covered)
            {
                a.Covered = true;
            }

            // The kept site keeps its own owner.
            b.Alive = false;
        }

        // Whether a site represents a spot the beam reached. A sample that hits it
        // always does. A near miss keeps the site only within the grace period and
        // within the site's own radius; past that, a site the beam crossed and left
        // exposed is free to fade out behind it.
        private bool Represents(ref Site site, Vector3 position)
        {
            if (!site.Alive)
            {
                return false;
            }
            if (Hits(ref site, position))
            {
                return true;
            }
            if (site.Missed >= MissGrace)
            {
                return false;
            }
            float reach = site.Radius;
            if (reach < 0.5f)
            {
                reach = 0.5f;
            }
            return (site.Position - position).sqrMagnitude <= reach * reach;
        }

        private static bool OtherBeamCovers(ref Site site, Vector3 position, float radius, int beam)
        {
            // Sites without an owner, samples without a beam, and a beam's own sites never count.
            if (!site.Alive || site.Beam == 0 || beam == 0 || site.Beam == beam)
            {
                return false;
            }
            float limit = site.Radius;
            if (limit < radius)
            {
                limit = radius;
            }
            return (site.Position - position).sqrMagnitude <= limit * limit;
        }

        // Settled spheres first, those in the beam ahead of lingering ones, then the
        // ones still charging in the same order. Within a pass the most recently
        // covered spot goes first, so when there are more spheres than slots the
        // ones that matter are the ones drawn.
        private void WriteSites()
        {
            // Cleared so every live site can be picked once in this frame's passes.
            for (int i = 0; i < MaxSites; i++)
            {
                _sites[i].Drawn = false;
            }

            // A failed rent means the game has no slot left, so the later passes are skipped.
            if (!DrawPass(true, true)) return;
            if (!DrawPass(false, true)) return;
            if (!DrawPass(true, false)) return;
            DrawPass(false, false);
        }

        private bool DrawPass(bool inBeam, bool established)
        {
            // Once 24 slots are used, this and every later pass return at once.
            while (_used < MaxDrawn)
            {
                int pick = -1;
                float freshest = 0f;
                for (int i = 0; i < MaxSites; i++)
                {
                    ref Site site = ref _sites[i];
                    if (site.Drawn || InBeam(ref site) != inBeam || !NeedsSphere(ref site))
                    {
                        continue;
                    }
                    bool full = site.Charge >= EstablishedCharge;
                    if (full != established)
                    {
                        continue;
                    }
                    // Lowest AbsentFor wins, so the most recently covered site is drawn first.
                    if (pick >= 0 && site.AbsentFor >= freshest)
                    {
                        continue;
                    }
                    pick = i;
                    freshest = site.AbsentFor;
                }

                if (pick < 0)
                {
                    return true;
                }
                if (!Draw(ref _sites[pick]))
                {
                    return false;
                }
            }
            return true;
        }

        private bool Draw(ref Site site)
        {
            // Marked before the size check, so a site too small to draw is not picked again.
            site.Drawn = true;

            float radius = DrawnRadius(ref site);
            if (radius < 0.05f)
            {
                return true;
            }

            FogSphereAllocator allocator;
            int slot;
            if (!Rent(out allocator, out slot))
            {
                return false;
            }

            // Density is scaled by Fade, so a fading sphere both thins and weakens.
            ApplySphere(allocator, slot, site.Position, radius, site.Density * site.Fade);
            return true;
        }

        private void ClearSites()
        {
            for (int i = 0; i < MaxSites; i++)
            {
                _sites[i].Alive = false;
            }
            _sampleCount = 0;
        }

        // Writes only what changed since the slot was last written. Radiance is
        // written once per allocation.
        private void ApplySphere(FogSphereAllocator allocator, int slot, Vector3 position, float radius, float density)
        {
            // Cached per slot because slot i always maps to the same allocator in _pool. The cache
            // is reset whenever that allocator is freshly allocated or released.
            ref SphereWrite written = ref _written[slot];

            if (!written.Valid
                || (written.Position - position).sqrMagnitude > PositionMoveSqr
                || Mathf.Abs(written.Radius - radius) > RadiusEpsilon)
            {
                allocator.SetPositionRange(position, radius);
                written.Position = position;
                written.Radius = radius;
            }

            // Compared exactly, so any change in fade rewrites the density.
            if (!written.Valid || written.Density != density)
            {
                allocator.SetDensity(density);
                written.Density = density;
            }

            if (!written.Valid || !written.RadianceSet)
            {
                allocator.SetRadiance(Color.white, 0.02f);
                written.RadianceSet = true;
            }

            written.Valid = true;
        }

        /// <summary>
        /// Slots are handed out in order 0, 1, 2 and so on each frame. An allocator kept from the
        /// last frame keeps its game slot, and only one that lost it allocates again.
        /// </summary>
        private bool Rent(out FogSphereAllocator allocator, out int slot)
        {
            slot = _used;

            if (_used < _pool.Count)
            {
                allocator = _pool[_used];
            }
            else
            {
                allocator = new FogSphereAllocator();
                _pool.Add(allocator);
            }

            bool fresh = !allocator.IsAllocated;
            if (fresh && !allocator.TryAllocate())
            {
                if (!_loggedSlots)
                {
                    _loggedSlots = true;
                    Plugin.Logger.LogWarning(
                        "No free fog-sphere slot for the flashlight. A repeller or turbine "
                        + "is using the remaining slots.");
                }
                // The new allocator stays in the pool unallocated and _used is not advanced, so
                // the next frame retries the same slot.
                return false;
            }

            // A newly allocated slot forces every value to be written, since the cached ones
            // belong to the previous allocation.
            if (fresh)
            {
                _written[slot].Valid = false;
                _written[slot].RadianceSet = false;
            }

            _used++;
            return true;
        }

        /// <summary>
        /// Frees every allocator past those rented this frame and forgets their cached writes. The
        /// allocators stay in the pool for reuse.
        /// </summary>
        private void ReleaseUnused()
        {
            for (int i = _used; i < _pool.Count; i++)
            {
                FogSphereAllocator allocator = _pool[i];
                if (allocator != null && allocator.IsAllocated)
                {
                    allocator.Deallocate();
                }

                if (i < _written.Length)
                {
                    _written[i].Valid = false;
                    _written[i].RadianceSet = false;
                }
            }
        }

        /// <summary>
        /// Frees every held slot and empties the pool. Cached writes are left as they are, since
        /// nothing rents after this.
        /// </summary>
        public void Dispose()
        {
            for (int i = 0; i < _pool.Count; i++)
            {
                FogSphereAllocator allocator = _pool[i];
                if (allocator != null && allocator.IsAllocated)
                {
                    allocator.Deallocate();
                }
            }
            _pool.Clear();
        }
    }
}
