/*
 * Keeps every spawned core in step between host and clients using named custom messages rather
 * than networked variables. The host listens for throw reports and hello requests. Clients listen
 * for state, blast and flash broadcasts, and on registering send a hello so the host answers with
 * the state of each tracked core. Cores live in Live, keyed by network object id; a state for an
 * id not yet tracked waits in Pending until Track sees the item. Blasts and flashes run on the
 * host and are relayed to the other clients, where each side hurts only its own player and the
 * enemies it owns.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace HotPotato
{
    /// Plain messages, no NetworkVariables. The host owns the clock and tells everyone the
    /// fuse state, an explosion, and a thrown core's stun flash.
    internal static class Net
    {
        /// <summary>
        /// Handlers are looked up by these exact strings, so host and clients must use the same
        /// names.
        /// </summary>
        private const string MsgState = "SelriTix.HotPotato.State";
        private const string MsgBoom = "SelriTix.HotPotato.Boom";
        private const string MsgFlash = "SelriTix.HotPotato.Flash";
        private const string MsgThrown = "SelriTix.HotPotato.Thrown";
        private const string MsgHello = "SelriTix.HotPotato.Hello";
        /// <summary>
        /// Event flags are bits that share the one events byte of a state message, so 3 means armed
        /// plus handoff, and 0 means a plain state update.
        /// </summary>
        internal const byte EvArmed = 1;
        internal const byte EvHandoff = 2;
        internal const byte EvPause = 4;
        /// <summary>
        /// Lists every name, so Unregister can remove whichever subset this side registered.
        /// </summary>
        private static readonly string[] All =
            { MsgState, MsgBoom, MsgFlash, MsgThrown, MsgHello };

        /// <summary>
        /// Tracked cores by NetworkObjectId; Track replaces any earlier entry with the same id.
        /// </summary>
        private static readonly Dictionary<ulong, PotatoItem> Live = new Dictionary<ulong, PotatoItem>();

        // States that arrived before the core was spawned, applied once the item appears.
        private static readonly Dictionary<ulong, (bool Armed, bool Paused, float Remaining, int Handoffs, ulong LastHolder)>
            Pending = new Dictionary<ulong, (bool, bool, float, int, ulong)>();

        /// <summary>
        /// Set only after a registration that went through, so a later round start retries if the
        /// manager was not ready, and a second start does not register twice.
        /// </summary>
        private static bool _registered;
        /// <summary>
        /// Shared overlap buffer, reused by each blast and overwritten every call; at most 32
        /// colliders are looked at per blast.
        /// </summary>
        private static readonly Collider[] Hits = new Collider[32];

        /// <summary>
        /// Also true on a listen host, since a host is a server.
        /// </summary>
        public static bool IsHost =>
            NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer;

        /// <summary>
        /// A live view of Live rather than a copy, so Track, Untrack or Unregister must not run
        /// while a caller iterates it.
        /// </summary>
        internal static IEnumerable<PotatoItem> Potatoes => Live.Values;

        /// <summary>
        /// Items without a NetworkObject are skipped. A waiting state is applied with events 0, so
        /// only the latest fuse values carry over and no event replays.
        /// </summary>
        internal static void Track(PotatoItem p)
        {
            if (p.NetworkObject == null) return;
            Live[p.NetworkObjectId] = p;
            if (Pending.TryGetValue(p.NetworkObjectId, out var init))
            {
                Pending.Remove(p.NetworkObjectId);
                p.ApplyState(init.Armed, init.Paused, init.Remaining, init.Handoffs, init.LastHolder, 0);
            }
        }

        internal static void Untrack(PotatoItem p)
        {
            foreach (var kv in Live)
            {
                // Matches by reference; the break right after Remove ends the loop before the
                // changed dictionary is enumerated further.
                if (kv.Value == p) { Live.Remove(kv.Key); break; }
            }
        }

        public static void Register()
        {
            NetworkManager m = NetworkManager.Singleton;
            // Quietly returns when already registered or when no messaging manager exists yet.
            if (_registered || m == null || m.CustomMessagingManager == null) return;
            CustomMessagingManager c = m.CustomMessagingManager;
            if (m.IsServer)
            {
                c.RegisterNamedMessageHandler(MsgThrown, OnThrown);
                c.RegisterNamedMessageHandler(MsgHello, (sender, r) =>
                {
                    // Answers only the sender, with events 0, so a joining client gets the current
                    // fuse state without replaying events.
                    foreach (PotatoItem p in Live.Values)
                        SendState(p, 0, sender);
                });
            }
            else
            {
                c.RegisterNamedMessageHandler(MsgState, OnState);
                c.RegisterNamedMessageHandler(MsgBoom, OnBoom);
                c.RegisterNamedMessageHandler(MsgFlash, OnFlash);
                // Hello has no payload; 0 is the server's client id.
                Send(MsgHello, 0, null);
            }
            _registered = true;
        }

        public static void Unregister()
        {
            CustomMessagingManager c = NetworkManager.Singleton?.CustomMessagingManager;
            if (c != null)
            {
                foreach (string m in All)
                {
                    // Each side registered only some of these names, so each removal is wrapped
                    // and an exception from one does not stop the rest.
                    try { c.UnregisterNamedMessageHandler(m); }
                    catch (Exception) { }
                }
            }
            _registered = false;
            // Both maps are emptied so ids from an ended round cannot carry into the next.
            Pending.Clear();
            Live.Clear();
        }

        // ----- host → clients --------------------------------------------------

        internal static void SendState(PotatoItem p, byte events, ulong? only = null)
        {
            if (!IsHost || p == null) return;
            if (p.NetworkObject == null || !p.NetworkObject.IsSpawned) return;
            // The host never receives its own broadcast (SendAll skips the server, and the host
            // has no State handler), so it applies the same state and events to its own copy here.
            p.ApplyState(p.Armed, p.Paused, p.Remaining, p.Handoffs, p.LastHolder, events);
            // Field order must match the reads in OnState.
            Action<FastBufferWriter> write = w =>
            {
                ulong id = p.NetworkObjectId;
                w.WriteValueSafe(in id);
                w.WriteValueSafe(in p.Armed);
                w.WriteValueSafe(in p.Paused);
                w.WriteValueSafe(in p.Remaining);
                w.WriteValueSafe(in p.Handoffs);
                w.WriteValueSafe(in p.LastHolder);
                w.WriteValueSafe(in events);
            };
            // A single target is used for the hello reply; otherwise every other client gets it.
            if (only != null) Send(MsgState, only.Value, write);
            else SendAll(MsgState, write);
        }

        /// Host: the blast happens here, and is relayed.
        internal static void HostExplode(PotatoItem p)
        {
            // Values come from the host's config and travel in the message, so clients use the
            // host's numbers. Damage is clamped to at least 0 and radius to at least 0.5, so a
            // radius of 0 becomes 0.5.
            var b = new Boom
            {
                Pos = p.transform.position,
                Damage = Mathf.Max(0, Plugin.ExplosionDamage.Value),
                Radius = Mathf.Max(0.5f, Plugin.ExplosionRadius.Value),
                Lethal = Plugin.Lethal.Value,
            };
            // The id and the position in b are taken before DoBoom makes the item vanish.
            ulong id = p.NetworkObjectId;
            Plugin.Log.LogInfo($"HotPotato: fuse ran out at {b.Pos} after {p.Handoffs} handoffs.");
            SendAll(MsgBoom, w => { w.WriteValueSafe(in id); b.Write(w); });
            DoBoom(p, b);
        }

        /// Host: the core hit a monster. Stun flash instead of the blast, and the core is gone.
        internal static void HostFlash(PotatoItem p, ulong thrower)
        {
            ulong id = p.NetworkObjectId;
            Vector3 pos = p.transform.position;
            // A negative setting becomes 0 seconds.
            float stun = Mathf.Max(0f, Plugin.StunSeconds.Value);
            Plugin.Log.LogInfo($"HotPotato: thrown into a monster at {pos}: stun flash.");
            SendAll(MsgFlash, w =>
            {
                w.WriteValueSafe(in id);
                w.WriteValueSafe(in pos);
                w.WriteValueSafe(in stun);
                w.WriteValueSafe(in thrower);
            });
            DoFlash(p, pos, stun, thrower);
        }

        // ----- either side -----------------------------------------------------

        /// A throw (or drop) leaving someone's hand. The host handles it; a client tells the host.
        internal static void SendThrown(PotatoItem p, PlayerControllerB by)
        {
            // The host handles the throw directly; a client reports the core's id and its own
            // player id to the server.
            if (IsHost) { p.HostThrown(by.playerClientId); return; }
            ulong id = p.NetworkObjectId;
            ulong who = by.playerClientId;
            Send(MsgThrown, 0, w => { w.WriteValueSafe(in id); w.WriteValueSafe(in who); });
        }

        private static void OnThrown(ulong sender, FastBufferReader r)
        {
            r.ReadValueSafe(out ulong id);
            r.ReadValueSafe(out ulong who);
            // Ids that are not tracked are ignored.
            if (Live.TryGetValue(id, out PotatoItem p) && p != null) p.HostThrown(who);
        }

        private static void OnState(ulong sender, FastBufferReader r)
        {
            r.ReadValueSafe(out ulong id);
            r.ReadValueSafe(out bool armed);
            r.ReadValueSafe(out bool paused);
            r.ReadValueSafe(out float remaining);
            r.ReadValueSafe(out int handoffs);
            r.ReadValueSafe(out ulong last);
            r.ReadValueSafe(out byte events);
            // A state for an untracked id is stored; a newer message for the same id overwrites
            // it, and its events are dropped.
            if (Live.TryGetValue(id, out PotatoItem p) && p != null)
                p.ApplyState(armed, paused, remaining, handoffs, last, events);
            else
                Pending[id] = (armed, paused, remaining, handoffs, last);
        }

        private static void OnBoom(ulong sender, FastBufferReader r)
        {
            r.ReadValueSafe(out ulong id);
            Boom b = Boom.Read(r);
            // The item may be unknown here; the effect and damage still happen at the sent
            // position.
            Live.TryGetValue(id, out PotatoItem p);
            DoBoom(p, b);
        }

        private static void OnFlash(ulong sender, FastBufferReader r)
        {
            r.ReadValueSafe(out ulong id);
            r.ReadValueSafe(out Vector3 pos);
            r.ReadValueSafe(out float stun);
            r.ReadValueSafe(out ulong thrower);
            Live.TryGetValue(id, out PotatoItem p);
            DoFlash(p, pos, stun, thrower);
        }

        /// <summary>
        /// Write and Read must keep the same field order.
        /// </summary>
        internal struct Boom
        {
            public Vector3 Pos;
            public int Damage;
            public float Radius;
            public bool Lethal;

            public void Write(FastBufferWriter w)
            {
                w.WriteValueSafe(in Pos);
                w.WriteValueSafe(in Damage);
                w.WriteValueSafe(in Radius);
                w.WriteValueSafe(in Lethal);
            }

            public static Boom Read(FastBufferReader r)
            {
                var b = new Boom();
                r.ReadValueSafe(out b.Pos);
                r.ReadValueSafe(out b.Damage);
                r.ReadValueSafe(out b.Radius);
                r.ReadValueSafe(out b.Lethal);
                return b;
            }
        }

        /// Every client blasts: its own player, and enemies that client owns (it is their
        /// authority, so it deals the hit).
        private static void DoBoom(PotatoItem p, Boom b)
        {
            if (p != null) p.Vanish();
            try { Fx.Explosion(b.Pos); }
            catch (Exception e) { Plugin.Log.LogWarning("HotPotato: blast effect: " + e.Message); }
            HurtLocalPlayer(b);
            HurtOwnedEnemies(b);
        }

        private static void HurtLocalPlayer(Boom b)
        {
            PlayerControllerB local = GameNetworkManager.Instance?.localPlayerController;
            if (local == null || local.isPlayerDead) return;
            // Nothing to do when the blast can neither kill nor hurt.
            if (!b.Lethal && b.Damage <= 0) return;
            Vector3 chest = local.transform.position + Vector3.up;
            float d = Vector3.Distance(chest, b.Pos);
            if (d > b.Radius) return;
            // The linecast runs from 0.2 m above the blast to a point 1 m above the player's feet;
            // anything on layer 8 in between counts as cover.
            if (Physics.Linecast(b.Pos + Vector3.up * 0.2f, chest, 1 << 8, QueryTriggerInteraction.Ignore))
                return; // behind cover
            // A strength of 30 is divided by distances over 1 m, so at 2.5 m the push is 12.
            Vector3 force = (chest - b.Pos).normalized * 30f / Mathf.Max(1f, d);
            // With killing on, anyone within 1 m dies outright.
            if (b.Lethal && d < 1f)
            {
                local.KillPlayer(force, true, CauseOfDeath.Blast);
                return;
            }
            // Damage falls linearly from full at the blast to half at the edge: with damage 45 and
            // radius 5, d = 2.5 gives 33.75, rounded to 34.
            int damage = Mathf.RoundToInt(Mathf.Lerp(b.Damage, b.Damage * 0.5f, d / b.Radius));
            // Without killing, the hit stops at 1 health: with 20 health, 34 becomes 19; with 1
            // health it becomes 0 and nothing is dealt.
            if (!b.Lethal) damage = Mathf.Min(damage, local.health - 1);
            if (damage > 0)
                local.DamagePlayer(damage, true, true, CauseOfDeath.Blast, 0, false, force);
        }

        /// The enemies I own (not players): damage goes through their usual hit path and
        /// their explosion reaction.
        private static void HurtOwnedEnemies(Boom b)
        {
            // Trigger colliders are included in the overlap. The count is capped by the 32-slot
            // buffer.
            int n = Physics.OverlapSphereNonAlloc(b.Pos, b.Radius, Hits, 1 << 19, QueryTriggerInteraction.Collide);
            var seen = new HashSet<EnemyAI>();
            for (int i = 0; i < n; i++)
            {
                var col = Hits[i].GetComponentInChildren<EnemyAICollisionDetect>();
                EnemyAI e = col != null ? col.mainScript : null;
                // Only living enemies this client owns are hit, so each enemy is hit once across
                // all clients.
                if (e == null || e.isEnemyDead || !e.IsOwner) continue;
                // An enemy with several colliders in the sphere is counted once.
                if (!seen.Add(e)) continue;
                // Measured to the enemy's origin, not to the collider that was found.
                float d = Vector3.Distance(b.Pos, e.transform.position);
                if (Physics.Linecast(b.Pos + Vector3.up * 0.2f, e.transform.position + Vector3.up * 0.5f,
                        1 << 8, QueryTriggerInteraction.Ignore)) continue;
                try
                {
                    // Force 3 inside half the radius, else 1: with radius 5, d = 2 gives 3 and d =
                    // 4 gives 1. A failure on one enemy is logged and the loop goes on.
                    e.HitEnemyOnLocalClient(d < b.Radius * 0.5f ? 3 : 1);
                    e.HitFromExplosion(d);
                }
                catch (Exception ex) { Plugin.Log.LogWarning($"HotPotato: hitting {e.enemyType?.enemyName}: {ex.Message}"); }
            }
        }

        /// The stock StunGrenadeItem.StunExplosion with the stun time passed, run on every client,
        /// with the thrower named.
        private static void DoFlash(PotatoItem p, Vector3 pos, float stun, ulong thrower)
        {
            if (p != null) p.Vanish();
            // The thrower is found by client id; if nobody matches, the stun runs with no player
            // named.
            PlayerControllerB byPlayer = null;
            StartOfRound sor = StartOfRound.Instance;
            if (sor != null)
                foreach (PlayerControllerB c in sor.allPlayerScripts)
                    if (c != null && c.playerClientId == thrower) { byPlayer = c; break; }
            // Effect and stun sit in separate try blocks, so a failed visual cannot skip the stun.
            try { Fx.Flash(pos); }
            catch (Exception e) { Plugin.Log.LogWarning("HotPotato: flash effect: " + e.Message); }
            try { StunGrenadeItem.StunExplosion(pos, true, 1f, stun, 1f, false, null, byPlayer, 0f); }
            catch (Exception e) { Plugin.Log.LogWarning("HotPotato: stun flash: " + e.Message); }
        }

        private static void Send(string msg, ulong to, Action<FastBufferWriter> write)
        {
            NetworkManager m = NetworkManager.Singleton;
            if (m == null || !m.IsListening) return;
            // The buffer starts at 256 bytes and may grow to 4096; finally disposes it even if
            // writing or sending throws.
            var w = new FastBufferWriter(256, Unity.Collections.Allocator.Temp, 4096);
            try
            {
                // write may be null, as for the hello.
                write?.Invoke(w);
                m.CustomMessagingManager.SendNamedMessage(msg, to, w);
            }
            finally { w.Dispose(); }
        }

        private static void SendAll(string msg, Action<FastBufferWriter> write)
        {
            NetworkManager m = NetworkManager.Singleton;
            // Returns unless this side is a listening server.
            if (m == null || !m.IsListening || !m.IsServer) return;
            var w = new FastBufferWriter(256, Unity.Collections.Allocator.Temp, 4096);
            try
            {
                write(w);
                // The same buffer goes to each client. The server is skipped because the host
                // already acts locally.
                foreach (ulong id in m.ConnectedClientsIds)
                    if (id != NetworkManager.ServerClientId)
                        m.CustomMessagingManager.SendNamedMessage(msg, id, w);
            }
            finally { w.Dispose(); }
        }
    }

    [HarmonyPatch]
    internal static class NetPatches
    {
        [HarmonyPatch(typeof(GameNetworkManager), nameof(GameNetworkManager.Start))]
        [HarmonyPostfix]
        private static void GameNetworkManagerStart()
        {
            // Runs after the network manager starts, before any round.
            Registry.BuildPrefab();
        }

        [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.Start))]
        [HarmonyPostfix]
        private static void StartOfRoundStart()
        {
            // A postfix on each round start; the guard in Register stops a repeat.
            Net.Register();
        }

        [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.OnDestroy))]
        [HarmonyPrefix]
        private static void StartOfRoundDestroy()
        {
            // A prefix, so handlers are removed before the round object is torn down.
            Net.Unregister();
        }
    }
}
