/*
 * A throwable scrap item whose fuse arms the first time a player holds it, gains time and scrap
 * value each time it passes to a different player, and goes off when the fuse reaches zero. Only
 * the host runs the fuse logic in HostUpdate and pushes state through Net.SendState; clients adopt
 * it in ApplyState and count down locally between syncs, while every peer drives glow, beeps and
 * sparks from the shared fields. Registry.Load must run before Registry.BuildPrefab, which needs
 * the model asset and a live NetworkManager. BuildPrefab copies a vanilla item, attaches
 * PotatoItem, and registers the result as scrap using weights parsed by Rarities.Parse.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using LethalLib.Modules;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

namespace HotPotato
{
    /// <summary>
    /// Component on the prefab that BuildPrefab assembles; Armed, Paused, Remaining, Handoffs and
    /// LastHolder are the state carried between host and clients.
    /// </summary>
    public class PotatoItem : GrabbableObject
    {
        /// <summary>
        /// Set by the host the first time the item is held; no shown code ever clears it. Clients
        /// receive it through ApplyState, and it is also restored from saves.
        /// </summary>
        internal bool Armed;
        internal bool Paused;
        internal float Remaining;      // seconds on the fuse
        /// <summary>
        /// Count of holder changes after arming; saves keep only 8 bits of it, so values above 255
        /// are stored as 255.
        /// </summary>
        internal int Handoffs;
        /// <summary>
        /// ulong.MaxValue means no holder has been recorded yet, so the next holder is recorded
        /// without counting as a handoff; LoadItemSaveData leaves this at its initial value.
        /// </summary>
        internal ulong LastHolder = ulong.MaxValue;
        internal bool Gone;            // blown up already; don't do it twice

        /// <summary>
        /// Each handoff's value is this times the multiplier, so the increases do not compound on
        /// top of one another.
        /// </summary>
        int _baseValue;                // scrap value at the first arming
        /// <summary>
        /// Counts down to the periodic full-state resend, which happens every 3 s.
        /// </summary>
        float _resyncTimer;
        /// <summary>
        /// Set through HostThrown and cleared on pickup or after landing; while it is set, the host
        /// checks for monsters near the item.
        /// </summary>
        bool _thrown;
        float _thrownAt;
        ulong _thrownBy;
        /// <summary>
        /// Set by LoadItemSaveData and consumed exactly once by HostUpdate.
        /// </summary>
        bool _loadedFromSave;

        AudioSource _audio;
        Material _coreMat; Color _coreEmissive;
        HDAdditionalLightData _light;
        ParticleSystem _sparks;
        float _beepTimer;              // time until the next beep
        float _pulse;                  // 0..1 envelope, bumped on each beep or handoff

        public override void Start()
        {
            base.Start();
            _audio = GetComponent<AudioSource>();
            // Only the first renderer named "Core" is used. Reading .material gives that renderer
            // its own material instance, so the emissive changes in Visuals touch only this item.
            foreach (var r in GetComponentsInChildren<MeshRenderer>(true))
                if (r.name == "Core") { _coreMat = r.material; break; }
            if (_coreMat != null)
                _coreEmissive = _coreMat.HasProperty("_EmissiveColor") ? _coreMat.GetColor("_EmissiveColor") / 6f : Registry.GlowColor;
            _light = GetComponentInChildren<HDAdditionalLightData>(true);
            _sparks = Fx.ItemSparks(transform);
            // Paired with Net.Untrack in OnDestroy.
            Net.Track(this);
        }

        public override void OnDestroy()
        {
            Net.Untrack(this);
            // The sparks object made by Fx.ItemSparks is destroyed explicitly together with the
            // item.
            if (_sparks != null) Destroy(_sparks.gameObject);
            base.OnDestroy();
        }

        // The game calls this when the use key goes down. Only the owner throws it.
        public override void ItemActivate(bool used, bool buttonDown = true)
        {
            base.ItemActivate(used, buttonDown);
            // Ignores button release, non-owners, an empty hand, and an item that has already gone
            // off.
            if (!buttonDown || !IsOwner || playerHeldBy == null || Gone) return;

            // Both the destination and the throw notice are produced before DiscardHeldObject,
            // while playerHeldBy still names the thrower.
            Vector3 dest = ThrowDestination(playerHeldBy);
            Net.SendThrown(this, playerHeldBy);
            playerHeldBy.DiscardHeldObject(true, null, dest, true);
        }

        // Where the potato will land: where the camera is looking, pulled back from any wall,
        // then dropped to the floor.
        // Layers the throw rays stop at.
        const int WorldMask = (1 << 0) | (1 << 8) | (1 << 11) | (1 << 28);

        /// <summary>
        /// Casts up to 12 units along the camera. On a hit, the aim point is 0.05 back from the hit
        /// point; for example, a wall at 4 m gives an aim point at 3.95 m. With no hit, the aim
        /// point is 10 units ahead. A downward cast of up to 30 units then finds the floor.
        /// </summary>
        static Vector3 ThrowDestination(PlayerControllerB p)
        {
            var ray = new Ray(p.gameplayCamera.transform.position, p.gameplayCamera.transform.forward);
            Vector3 aim;
            if (Physics.Raycast(ray, out var hit, 12f, WorldMask, QueryTriggerInteraction.Ignore))
                aim = ray.GetPoint(hit.distance - 0.05f);
            else
                aim = ray.GetPoint(10f);

            var down = new Ray(aim, Vector3.down);
            if (Physics.Raycast(down, out var floor, 30f, WorldMask, QueryTriggerInteraction.Ignore))
                return floor.point + Vector3.up * 0.05f;

            // With no floor within 30 units, the item lands 30 units below the aim point.
            return down.GetPoint(30f);
        }

        // Longer drops follow the grenade's fall curves; short ones use the game's own fall.
        public override void FallWithCurve()
        {
            // Straight-line distance of the fall. Drops under 1.2, or a missing FallCurve because
            // the source item was not a stun grenade, use the base fall.
            float drop = (startFallingPosition - targetFloorPosition).magnitude;
            if (Registry.FallCurve == null || drop < 1.2f) { base.FallWithCurve(); return; }

            // Eases toward the resting rotation while keeping the current yaw; dividing by drop
            // makes long throws turn more slowly.
            transform.rotation = Quaternion.Lerp(transform.rotation,
                Quaternion.Euler(itemProperties.restingRotation.x, transform.eulerAngles.y, itemProperties.restingRotation.z),
                14f * Time.deltaTime / drop);
            Vector3 pos = Vector3.Lerp(startFallingPosition, targetFloorPosition, Registry.FallCurve.Evaluate(fallTime));
            // Drops over 5 units use the no-bounce vertical curve; shorter ones use the bouncing
            // curve.
            var vert = drop > 5f ? Registry.VerticalCurveNoBounce : Registry.VerticalCurve;
            pos.y = Mathf.Lerp(startFallingPosition.y, targetFloorPosition.y, vert.Evaluate(fallTime));
            transform.localPosition = pos;
            // fallTime advances at 12/drop per second, so a 6-unit drop reaches 1 after 0.5 s.
            // HostUpdate treats fallTime ≥ 1 as landed.
            fallTime += Mathf.Abs(Time.deltaTime * 12f / drop);
        }

        // Saved as bits: armed, handoffs (8 bits), fuse (12 bits).
        public override int GetItemDataToSave()
        {
            // Bit 0 holds armed, bits 1–8 hold handoffs, and bits 9–20 hold the fuse in tenths, up
            // to 409.5 s. For example, armed with 3 handoffs and 12.34 s left gives 1 | 6 | (123
            // << 9) = 62983.
            int fuseSteps = Mathf.Clamp(Mathf.RoundToInt(Remaining * 10f), 0, 0xFFF); // tenths, 12 bits
            return (Armed ? 1 : 0) | (Mathf.Clamp(Handoffs, 0, 255) << 1) | (fuseSteps << 9);
        }

        public override void LoadItemSaveData(int saveData)
        {
            // Unpacks the same layout as GetItemDataToSave. The scrap value is not handled here;
            // HostUpdate re-derives the base value from it later.
            Armed = (saveData & 1) != 0;
            Handoffs = (saveData >> 1) & 0xFF;
            Remaining = ((saveData >> 9) & 0xFFF) / 10f;
            // An armed fuse of 0.5 s or less draws a fresh time from the configured
            // FuseMin–FuseMax range.
            if (Armed && Remaining <= 0.5f) // re-roll a spent fuse
                Remaining = UnityEngine.Random.Range(Plugin.FuseMin.Value, Plugin.FuseMax.Value);
            _loadedFromSave = true;
        }

        // ---------------------------------------------------------------- host

        internal void HostThrown(ulong byClient) { _thrown = true; _thrownAt = Time.time; _thrownBy = byClient; }

        // The value multiplier a given handoff count is worth: +HandoffValuePercent% per
        // handoff, capped at ValueCap.
        float ValueMultiplier(int handoffs) =>
            Mathf.Min(Mathf.Max(1f, Plugin.ValueCap.Value), 1f + Mathf.Max(0, Plugin.HandoffValuePercent.Value) / 100f * handoffs);

        // With PauseInShip on, the fuse stops while the ship is in orbit, and while the potato
        // rests in the ship or on the company counter.
        bool ShouldPause()
        {
            // The order of checks matters. Orbit pauses even a carried item, any other held state
            // never pauses, and a resting item pauses in the ship room or when parented under a
            // DepositItemsDesk.
            var sor = StartOfRound.Instance;
            if (!Plugin.PauseInShip.Value) return false;
            if (sor != null && sor.inShipPhase) return true;                            // in orbit
            if (isHeld) return false;                                                   // carried anywhere, ship or outside
            if (isInShipRoom) return true;                                              // resting on the ship floor

            // Resting on the company counter.
            var parent = transform.parent;
            return parent != null && parent.GetComponentInParent<DepositItemsDesk>() != null;
        }

        /// <summary>
        /// Overlaps a sphere of radius at least 0.5 on layer 19, including triggers, and writes
        /// into the shared 16-slot Hits buffer, so hits beyond 16 are dropped. Returns true for the
        /// first collider whose enemy script exists and is not dead.
        /// </summary>
        bool CheckMonsterHit()
        {
            int n = Physics.OverlapSphereNonAlloc(transform.position, Mathf.Max(0.5f, Plugin.MonsterRange.Value),
                                                  Hits, 1 << 19, QueryTriggerInteraction.Collide);
            for (int i = 0; i < n; i++)
            {
                var det = Hits[i].GetComponent<EnemyAICollisionDetect>();
                if (det != null && det.mainScript != null && !det.mainScript.isEnemyDead) return true;
            }
            return false;
        }

        void HostUpdate()
        {
            // Stops all host logic after the item has gone off or before its NetworkObject is
            // spawned.
            if (Gone || !NetworkObject.IsSpawned) return;

            // Re-derive the base value of a loaded save from its handoff count.
            if (_loadedFromSave)
            {
                // The flag is cleared first so this runs once. The base value is scrapValue
                // divided by the multiplier for the saved handoffs, at least 1. For example, a
                // value of 150 with 5 handoffs at 10% gives 150 / 1.5 = 100.
                _loadedFromSave = false;
                _baseValue = Mathf.Max(1, Mathf.RoundToInt(scrapValue / ValueMultiplier(Handoffs)));
                // Sends the loaded state with no events, so clients pick up the saved fuse without
                // hearing the arm or handoff sounds.
                Net.SendState(this, 0, null);
            }

            // Bitmask of Net event flags gathered during this frame and sent in a single SendState
            // at the end.
            byte events = 0;
            var holder = isHeld ? playerHeldBy : null;

            if (holder != null)
            {
                if (!Armed)
                {
                    Armed = true;
                    // Guard against bad config: min above max, or a fuse under one second.
                    float lo = Mathf.Max(1f, Mathf.Min(Plugin.FuseMin.Value, Plugin.FuseMax.Value));
                    Remaining = UnityEngine.Random.Range(lo, Mathf.Max(lo, Plugin.FuseMax.Value));
                    _baseValue = Mathf.Max(1, scrapValue);
                    // The arming player becomes LastHolder, so their own pickup is not counted as
                    // a handoff.
                    LastHolder = holder.playerClientId;
                    events |= Net.EvArmed;
                    Plugin.Log.LogInfo($"HotPotato: armed by {holder.playerUsername}, {Remaining:F1} s.");
                }
                else if (holder.playerClientId != LastHolder)
                {
                    // After a load, Armed can be true while LastHolder is still unset; in that
                    // case the first holder is only recorded.
                    if (LastHolder != ulong.MaxValue)
                    {
                        Handoffs++;
                        // Adds HandoffSeconds but never past FuseCap, and never shortens the fuse.
                        // With 20 s left, +10 and a cap of 45, the result is 30; with 50 s left,
                        // the result stays 50.
                        Remaining = Mathf.Max(Remaining, Mathf.Min(Remaining + Plugin.HandoffSeconds.Value, Plugin.FuseCap.Value));
                        if (_baseValue <= 0) _baseValue = Mathf.Max(1, scrapValue);
                        // For example, a base of 100 after 3 handoffs at 10% gives 130.
                        int v = Mathf.RoundToInt(_baseValue * ValueMultiplier(Handoffs));
                        if (v != scrapValue)
                        {
                            // Sets the value locally and pushes it to clients through RoundManager
                            // only when it changed, so capped handoffs send no value sync.
                            SetScrapValue(v);
                            RoundManager.Instance?.SyncScrapValuesClientRpc(
                                new NetworkObjectReference[] { NetworkObject }, new int[] { v });
                        }
                        events |= Net.EvHandoff;
                        Plugin.Log.LogInfo($"HotPotato: handoff {Handoffs} to {holder.playerUsername}: ${v}, {Remaining:F1} s left.");
                    }
                    // Recorded in both branches, so the same player dropping and re-grabbing the
                    // item never counts as a handoff.
                    LastHolder = holder.playerClientId;
                }
                // Any pickup ends a throw, so a caught potato no longer checks for monsters.
                _thrown = false;
            }

            // An unarmed item neither counts down nor sends periodic syncs.
            if (!Armed) return;

            bool pause = ShouldPause();
            // A change in pause state is flagged as an event so it syncs at once rather than
            // waiting for the 3 s resend.
            if (pause != Paused) { Paused = pause; events |= Net.EvPause; }

            if (!Paused) Remaining -= Time.deltaTime;

            // A monster near a thrown potato hands off to Net.HostFlash with the thrower's id. The
            // return skips the fuse expiry check and the sync for this frame.
            if (_thrown && Plugin.MonsterFlash.Value && CheckMonsterHit())
            {
                Net.HostFlash(this, _thrownBy);
                return;
            }

            // Ends the throw once the item is resting and has landed. The 0.3 s floor keeps the
            // flag set at least that long, even if fallTime already reads 1.
            if (_thrown && !isHeld && fallTime >= 1f && Time.time - _thrownAt > 0.3f) _thrown = false;

            // The explosion itself is left to Net.HostExplode, and the return skips the sync.
            if (Remaining <= 0f) { Net.HostExplode(this); return; }

            _resyncTimer -= Time.deltaTime;
            // Each send resets the timer to 3 s, which also corrects any drift in the clients'
            // local countdown.
            if (events != 0 || _resyncTimer <= 0f) { _resyncTimer = 3f; Net.SendState(this, events, null); }
        }

        // ---------------------------------------------------------------- both sides

        // Interpolate on clients, where the fuse only steps at the host's syncs.
        public override void Update()
        {
            base.Update();
            // An item that has gone off stops all logic and visuals.
            if (Gone) return;
            if (IsServer) HostUpdate();
            else if (Armed && !Paused) Remaining -= Time.deltaTime;
            Visuals();
        }

        // Glow, beeps and sparks, on every client.
        void Visuals()
        {
            float b;
            // Dormant glow swings between 0.45 and 0.75; the paused glow swings between 0.7 and
            // 1.7.
            if (!Armed) b = 0.6f + Mathf.Sin(Time.time * 1.3f) * 0.15f;   // dormant, glowing faintly
            else if (Paused) b = 1.2f + Mathf.Sin(Time.time * 2f) * 0.5f; // paused, slow pulse
            else
            {
                _beepTimer -= Time.deltaTime;
                if (_beepTimer <= 0f)
                {
                    // Beep interval shortens below 20 s, down to 0.1 s at the end.
                    float left = Mathf.Max(0f, Remaining);
                    // The interval is 6.5% of the time left, clamped to 0.1–1.3 s: 20 s left gives
                    // 1.3 s, 10 s gives 0.65 s, and 1 s or less gives 0.1 s.
                    _beepTimer = Mathf.Clamp(left * 0.065f, 0.1f, 1.3f);
                    _pulse = 1f;
                    if (_audio != null && Registry.Beep != null)
                    {
                        // Pitch runs from 1 at 20 s or more left up to 1.35 at zero.
                        _audio.pitch = Mathf.Lerp(1.35f, 1f, Mathf.Clamp01(left / 20f)); // climbs in pitch as it dies
                        _audio.PlayOneShot(Registry.Beep, Mathf.Clamp01(Plugin.Volume.Value) * 0.8f);
                    }
                    // No sparks while pocketed; there are 6 particles per beep in the last 5 s and
                    // 2 before that.
                    if (_sparks != null && !isPocketed) Fx.Burst(_sparks, transform.position, left < 5 ? 6 : 2);
                }
                // A full pulse fades to zero in about a sixth of a second.
                _pulse = Mathf.MoveTowards(_pulse, 0f, Time.deltaTime * 6f);
                // u is 0 with 20 s or more left and 1 at zero. The resting b rises from 1.6 to
                // 4.6, and the peak on a beep rises from 7.6 to 20.6.
                float u = Mathf.Clamp01(1f - Remaining / 20f);
                b = 1.6f + u * 3f + _pulse * (6f + u * 10f); // dim travel light, quick pump on each beep
            }

            // The light is off while pocketed.
            bool visible = !isPocketed;
            // Combined with the divide by 6 in Start, the emissive is the authored color × b × 2.5
            // / 6.
            if (_coreMat != null) _coreMat.SetColor("_EmissiveColor", _coreEmissive * b * 2.5f);
            if (_light != null)
            {
                if (_light.gameObject.activeSelf != visible) _light.gameObject.SetActive(visible);
                // Intensity is 8 + 14b lumens; for example, b = 0.6 gives 16.4.
                if (visible) _light.SetIntensity(8f + b * 14f, LightUnit.Lumen); // only touched while seen
            }
        }

        /// <summary>
        /// Peers receive the host's state here. The host ignores the values because its own fields
        /// are authoritative, but still plays the event sounds.
        /// </summary>
        internal void ApplyState(bool armed, bool paused, float remaining, int handoffs, ulong lastHolder, byte events)
        {
            // The host keeps its own state; clients adopt the host's. Sounds play everywhere.
            if (!IsServer)
            {
                Armed = armed; Paused = paused; Remaining = remaining; Handoffs = handoffs; LastHolder = lastHolder;
            }

            // Without an AudioSource only the state is applied.
            if (_audio == null) return;
            float v = Mathf.Clamp01(Plugin.Volume.Value);
            // Arming resets the pitch that beeps may have raised, and sets the first beep to come
            // 0.8 s after the arm sound.
            if ((events & Net.EvArmed) != 0 && Registry.Arm != null) { _audio.pitch = 1f; _audio.PlayOneShot(Registry.Arm, v); _beepTimer = 0.8f; }
            // A handoff also pumps the glow through _pulse, on every peer.
            if ((events & Net.EvHandoff) != 0 && Registry.Handoff != null) { _audio.pitch = 1f; _audio.PlayOneShot(Registry.Handoff, v * 0.9f); _pulse = 1f; }
        }

        /// <summary>
        /// Can be called repeatedly; Gone makes later calls and every later Update do nothing. It
        /// hides the item, removes its colliders, light and radar icon, and stops it from being
        /// grabbed.
        /// </summary>
        internal void Vanish()
        {
            if (Gone) return;
            Gone = true;
            grabbable = false;
            grabbableToEnemies = false;
            deactivated = true;

            // Without includeInactive, only currently active renderers and colliders are found.
            foreach (var r in GetComponentsInChildren<Renderer>()) r.enabled = false;
            foreach (var c in GetComponentsInChildren<Collider>()) c.enabled = false;
            if (_light != null) _light.gameObject.SetActive(false);
            if (radarIcon != null) Destroy(radarIcon.gameObject);

            // Clear it from any player's slot; if nobody had it, the host despawns it.
            var sor = StartOfRound.Instance;
            // Records whether any player slot held the item, which decides who removes it.
            bool handled = false;
            if (sor != null)
                foreach (var pl in sor.allPlayerScripts)
                {
                    if (pl == null || pl.ItemSlots == null) continue;
                    for (int i = 0; i < pl.ItemSlots.Length; i++)
                    {
                        if (pl.ItemSlots[i] != this) continue;
                        handled = true;
                        // A failure in one slot is logged and the loop carries on with the
                        // remaining players and slots.
                        try { pl.DestroyItemInSlot(i); }
                        catch (Exception e) { Plugin.Log.LogWarning($"HotPotato: clearing {pl.playerUsername}'s slot {i}: {e.Message}"); }
                    }
                }
            // Only the host despawns, and only when no slot held the item and its NetworkObject is
            // still spawned.
            if (!handled && IsServer && NetworkObject != null && NetworkObject.IsSpawned)
                NetworkObject.Despawn(true);
        }

        /// <summary>
        /// Shared by every potato as the overlap buffer for CheckMonsterHit; its length caps the
        /// hits read per check at 16.
        /// </summary>
        readonly static Collider[] Hits = new Collider[16];
    }

    /// <summary>
    /// Static store for loaded assets, curves and effects borrowed from the source item, and the
    /// built prefab and Item; BuildPrefab relies on what Load produced.
    /// </summary>
    internal static class Registry
    {
        internal const string ItemName = "Hot potato";
        internal const float ValueScale = 0.4f;
        internal static readonly Color GlowColor = new Color(1f, 0.42f, 0.1f);

        internal static AudioClip Beep, Arm, Handoff, Explode, FlashBang;
        internal static GameObject FlashEffect;
        /// <summary>
        /// These stay null unless the source item is a stun grenade, which makes FallWithCurve fall
        /// back to the base fall.
        /// </summary>
        internal static AnimationCurve FallCurve, VerticalCurve, VerticalCurveNoBounce;
        internal static Sprite Icon;
        /// <summary>
        /// The mixer group is taken from the source item's AudioSource when it has one.
        /// </summary>
        internal static UnityEngine.Audio.AudioMixerGroup Mixer;

        internal static GameObject ModelAsset { get; private set; }
        public static GameObject Prefab { get; private set; }
        public static Item Item { get; private set; }

        static GameObject _container;

        /// <summary>
        /// Any exception is logged rather than thrown. A missing bundle returns early and skips the
        /// icon and sounds; a missing icon is tolerated.
        /// </summary>
        public static void Load()
        {
            try
            {
                using (var s = Res("hot_potato"))
                {
                    var bundle = s != null ? AssetBundle.LoadFromStream(s) : null;
                    if (bundle == null) { Plugin.Log.LogError("HotPotato: the embedded bundle is missing."); return; }
                    ModelAsset = bundle.LoadAsset<GameObject>("HotPotatoModel");
                }
                using (var s = Res("icon_item.png"))
                {
                    if (s != null)
                    {
                        var ms = new MemoryStream();
                        s.CopyTo(ms);
                        // The 2×2 size is replaced by the image's own size when LoadImage
                        // succeeds; the sprite pivot is its center.
                        var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = "HotPotatoIcon" };
                        if (tex.LoadImage(ms.ToArray()))
                            Icon = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
                    }
                }
                Beep = Wav.Load(Res("beep.wav"), "HotPotatoBeep");
                Arm = Wav.Load(Res("arm.wav"), "HotPotatoArm");
                Handoff = Wav.Load(Res("handoff.wav"), "HotPotatoHandoff");
                Explode = Wav.Load(Res("explode.wav"), "HotPotatoExplode");

                Plugin.Log.LogInfo($"HotPotato: assets loaded (model {ModelAsset != null}, icon {Icon != null}).");
            }
            catch (Exception e) { Plugin.Log.LogError($"HotPotato: assets failed to load: {e}"); }
        }

        /// <summary>
        /// Resource names are prefixed with "HotPotato."; a name with no matching resource yields
        /// null.
        /// </summary>
        static Stream Res(string name)
            => Assembly.GetExecutingAssembly().GetManifestResourceStream("HotPotato." + name);

        internal static void BuildPrefab()
        {
            // Builds once. Without a model or a NetworkManager it logs an error and returns,
            // leaving Prefab and Item null.
            if (Prefab != null) return;
            if (ModelAsset == null) { Plugin.Log.LogError("HotPotato: no model, so no item."); return; }

            var nm = NetworkManager.Singleton;
            if (nm == null) { Plugin.Log.LogError("HotPotato: no NetworkManager at GameNetworkManager.Start."); return; }

            // Base the item on something vanilla: the stun grenade first, then any one-handed item.
            var grab = nm.NetworkConfig.Prefabs.Prefabs.Select(p => p.Prefab ? p.Prefab.GetComponent<GrabbableObject>() : null)
                                           .Where(g => g && g.itemProperties)
                                           .ToList();

            // Prefers the stun grenade, matched by type and name, and otherwise takes the first
            // one-handed grabbable found among the network prefabs.
            GrabbableObject src = grab.FirstOrDefault(g => g is StunGrenadeItem && g.itemProperties.itemName == "Stun grenade");
            if (src == null) src = grab.FirstOrDefault(g => !g.itemProperties.twoHanded);
            if (src == null) { Plugin.Log.LogError("HotPotato: no vanilla item to base the core on."); return; }

            if (src is StunGrenadeItem sg)
            {
                FallCurve = sg.grenadeFallCurve;
                VerticalCurve = sg.grenadeVerticalFallCurve;
                VerticalCurveNoBounce = sg.grenadeVerticalFallCurveNoBounce;
                FlashEffect = sg.stunGrenadeExplosion;
                FlashBang = sg.explodeSFX;
            }

            // The template lives under an inactive, hidden, persistent container, so its
            // components never wake as a live scene object.
            _container = new GameObject("HotPotato.Prefabs");
            _container.SetActive(false);
            _container.hideFlags = HideFlags.HideAndDontSave;
            UnityEngine.Object.DontDestroyOnLoad(_container);

            var root = new GameObject("HotPotato");
            root.transform.SetParent(_container.transform, false);
            root.layer = src.gameObject.layer;
            root.tag = src.gameObject.tag;

            var no = root.AddComponent<NetworkObject>();
            // Netcode matches prefabs across peers by GlobalObjectIdHash, so it is set from a hash
            // of a fixed string that every peer computes identically.
            AccessTools.Field(typeof(NetworkObject), "GlobalObjectIdHash")
                .SetValue(no, StableHash("zenlebex.lethalcompany.hotpotato.HotPotato"));

            var srcAudio = src.GetComponent<AudioSource>();
            var audio = root.AddComponent<AudioSource>();
            audio.playOnAwake = false;
            // Full 3D sound with linear falloff, silent beyond 30 units.
            audio.spatialBlend = 1f;
            audio.rolloffMode = AudioRolloffMode.Linear;
            audio.minDistance = 2f;
            audio.maxDistance = 30f;
            audio.dopplerLevel = 0f;
            if (srcAudio != null)
            {
                Mixer = srcAudio.outputAudioMixerGroup;
                audio.outputAudioMixerGroup = Mixer;
            }

            var model = UnityEngine.Object.Instantiate(ModelAsset, root.transform, false);
            model.name = "Model";
            // Every child of the model takes the root's layer, so raycasts and culling treat the
            // model like the source item.
            foreach (var t in model.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = root.layer;

            var box = root.AddComponent<BoxCollider>();
            box.center = new Vector3(0f, 0.01f, 0f);
            box.size = new Vector3(0.2f, 0.24f, 0.2f);
            // The box collider is a trigger only if the source item's collider is a trigger.
            box.isTrigger = src.GetComponent<Collider>() != null && src.GetComponent<Collider>().isTrigger;

            // Scan node copied from the source item.
            var srcScan = src.GetComponentInChildren<ScanNodeProperties>(true);
            if (srcScan != null)
            {
                // Copies the source's scan node and resets its text, value and range for this
                // item.
                var scan = UnityEngine.Object.Instantiate(srcScan.gameObject, root.transform, false).GetComponent<ScanNodeProperties>();
                scan.transform.localPosition = Vector3.zero;
                scan.headerText = ItemName;
                scan.subText = "Value: ";
                scan.scrapValue = 0;
                scan.nodeType = 2;
                scan.minRange = 1; scan.maxRange = 13;
            }

            // A point light for the glow.
            var glow = new GameObject("Glow");
            glow.transform.SetParent(model.transform, false);
            glow.layer = root.layer;
            var l = glow.AddComponent<Light>();
            l.type = LightType.Point;
            l.color = GlowColor; l.range = 3f;
            l.shadows = LightShadows.None;
            var hd = glow.AddComponent<HDAdditionalLightData>();
            hd.SetIntensity(20f, LightUnit.Lumen);
            hd.SetRange(3f);
            hd.SetColor(GlowColor, -1f);
            hd.EnableShadows(false);

            var srcItem = src.itemProperties;
            // Instantiate copies the source Item asset, so the edits below leave the vanilla item
            // unchanged.
            Item = UnityEngine.Object.Instantiate(srcItem);
            Item.name = "HotPotatoItem";
            Item.itemName = ItemName;
            if (Icon != null) Item.itemIcon = Icon;
            Item.spawnPrefab = root;
            Item.isScrap = true;
            // ValueScale converts the configured values into the item's raw value range.
            Item.minValue = Mathf.RoundToInt(Mathf.Max(1, Plugin.MinValue.Value) / ValueScale);
            // The maximum is never below the configured minimum.
            Item.maxValue = Mathf.RoundToInt(Mathf.Max(Plugin.MinValue.Value, Plugin.MaxValue.Value) / ValueScale);
            Item.creditsWorth = 0;
            Item.twoHanded = false;
            Item.requiresBattery = false;
            Item.isConductiveMetal = true;
            Item.isDefensiveWeapon = false;
            Item.holdButtonUse = false;
            Item.syncUseFunction = false;
            // Needed for GetItemDataToSave and LoadItemSaveData to take part in saves.
            Item.saveItemVariable = true;
            Item.canBeGrabbedBeforeGameStart = true;
            Item.itemSpawnsOnGround = true;
            Item.itemIsTrigger = false;
            Item.automaticallySetUsingPower = false;
            Item.meshVariants = new Mesh[0];
            Item.materialVariants = new Material[0];
            Item.spawnPositionTypes = new List<ItemGroup>();
            Item.toolTips = new[] { "Throw : [LMB]" };
            // Held pose and resting pose.
            Item.verticalOffset = 0.11f;
            Item.restingRotation = Vector3.zero;
            Item.positionOffset = new Vector3(0.02f, 0.11f, 0.02f);
            Item.rotationOffset = new Vector3(0f, 0f, -90f);
            Item.weight = 1.12f;

            var potato = root.AddComponent<PotatoItem>();
            potato.itemProperties = Item;
            potato.grabbable = true;
            potato.grabbableToEnemies = false;
            potato.isInFactory = true;
            // The body's renderer, or any renderer in the model if there is no "Body".
            potato.mainObjectRenderer =
                model.transform.Find("Body")?.GetComponentInChildren<MeshRenderer>() ??
                model.GetComponentInChildren<MeshRenderer>();

            Prefab = root;
            // Registering the prefab with the NetworkManager is what lets peers spawn it.
            nm.AddNetworkPrefab(root);

            // Turns the SpawnRarity string into weights for vanilla levels and for named moons.
            Rarities.Parse(Plugin.SpawnRarity.Value, out var vanilla, out var custom);
            Items.RegisterScrap(Item, vanilla, custom);

            Plugin.Log.LogInfo($"HotPotato: item built from \"{srcItem.itemName}\" (value {Item.minValue}-{Item.maxValue} raw, " +
                               $"{vanilla.Count} vanilla rarities, {custom.Count} named moons).");
        }

        internal static uint StableHash(string s)
        {
            // Takes the first 4 bytes of the MD5 of the UTF-8 string, read in the machine's byte
            // order, so the same text always maps to the same id on the same byte order.
            using (var md5 = System.Security.Cryptography.MD5.Create())
                return BitConverter.ToUInt32(md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(s)), 0);
        }
    }

    internal static class Rarities
    {
        // Vanilla names map onto LethalLib's enum; anything else is taken as a moon name,
        // matched case-insensitively.
        static readonly Dictionary<string, Levels.LevelTypes> Vanilla = new Dictionary<string, Levels.LevelTypes>(StringComparer.OrdinalIgnoreCase)
        {
            { "Experimentation", Levels.LevelTypes.ExperimentationLevel },   //   4
            { "Assurance",       Levels.LevelTypes.AssuranceLevel },         //   8
            { "Vow",             Levels.LevelTypes.VowLevel },               //  16
            { "Offense",         Levels.LevelTypes.OffenseLevel },           //  32
            { "March",           Levels.LevelTypes.MarchLevel },             //  64
            { "Adamance",        Levels.LevelTypes.AdamanceLevel },          //2048
            { "Rend",            Levels.LevelTypes.RendLevel },              // 128
            { "Dine",            Levels.LevelTypes.DineLevel },              // 256
            { "Titan",           Levels.LevelTypes.TitanLevel },             // 512
            { "Artifice",        Levels.LevelTypes.ArtificeLevel },          //4096
            { "Embrion",         Levels.LevelTypes.EmbrionLevel },           //8192
            { "Modded",          Levels.LevelTypes.Modded },                 //1024
        };

        /// <summary>
        /// Reads comma-separated "name:weight" pairs. A null spec yields empty maps. Parts without
        /// exactly one colon, with a non-integer or negative weight, or with a blank name are
        /// skipped, and a repeated name keeps its last weight. For example, "Vow:30, Titan:10,
        /// MyMoon:5" gives vanilla {Vow 30, Titan 10} and custom {MyMoon 5}.
        /// </summary>
        internal static void Parse(string spec, out Dictionary<Levels.LevelTypes, int> vanilla, out Dictionary<string, int> custom)
        {
            vanilla = new Dictionary<Levels.LevelTypes, int>();
            custom = new Dictionary<string, int>();

            foreach (var part in (spec ?? "").Split(','))
            {
                var kv = part.Split(':');
                if (kv.Length != 2 || !int.TryParse(kv[1].Trim(), out var weight) || weight < 0) continue;
                var name = kv[0].Trim();
                if (name.Length == 0) continue;

                if (Vanilla.TryGetValue(name, out var level)) vanilla[level] = weight;
                else custom[name] = weight;
            }
        }
    }
}
