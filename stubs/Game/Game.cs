// Stand-in for the game's players, items and monsters: what the plugin calls on them, and what the
// example's player does with them (grab, use, drop, throw, place on the counter).
using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public enum CauseOfDeath { Unknown, Blast }

public class Item : ScriptableObject
{
    public string itemName;
    public Sprite itemIcon;
    public GameObject spawnPrefab;
    public bool isScrap, twoHanded, requiresBattery, isConductiveMetal, isDefensiveWeapon, holdButtonUse, syncUseFunction,
        saveItemVariable, canBeGrabbedBeforeGameStart, itemSpawnsOnGround, itemIsTrigger, automaticallySetUsingPower;
    public int minValue, maxValue, creditsWorth;
    public Mesh[] meshVariants;
    public Material[] materialVariants;
    public List<ItemGroup> spawnPositionTypes;
    public string[] toolTips;
    public float verticalOffset, weight = 1f;
    public Vector3 restingRotation, positionOffset, rotationOffset;
}

public class ItemGroup : ScriptableObject { }

public class ScanNodeProperties : MonoBehaviour
{
    public string headerText, subText;
    public int scrapValue, nodeType, minRange, maxRange;
}

public class DepositItemsDesk : MonoBehaviour { }

public class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public bool grabbable = true, grabbableToEnemies = true, deactivated, isHeld, isPocketed, isInShipRoom, isInFactory, hasHitGround = true;
    public PlayerControllerB playerHeldBy;
    public int scrapValue;
    public float fallTime = 1f;
    public Vector3 startFallingPosition, targetFloorPosition;
    public Transform radarIcon;
    public MeshRenderer mainObjectRenderer;

    /// <summary>
    /// Empty in this stub; the game's GrabbableObject.Start does its own setup of the item.
    /// </summary>
    public virtual void Start() { }

    // Held items follow their holder; a dropped one falls to its target.
    public virtual void Update()
    {
        if (isHeld && playerHeldBy != null)
        {
            var eye = playerHeldBy.gameplayCamera.transform;
            transform.position = eye.position + eye.forward * 0.5f + Vector3.down * 0.4f;
        }
        else if (fallTime < 1f)
        {
            FallWithCurve();
            if (fallTime >= 1f) { transform.localPosition = targetFloorPosition; hasHitGround = true; }
        }
    }

    public virtual void FallWithCurve()
    {
        transform.localPosition = Vector3.Lerp(startFallingPosition, targetFloorPosition, fallTime);
        fallTime += Mathf.Abs(Time.deltaTime * 4f);
    }

    public virtual void ItemActivate(bool used, bool buttonDown = true) { }
    public virtual int GetItemDataToSave() => 0;
    public virtual void LoadItemSaveData(int saveData) { }

    public void SetScrapValue(int value)
    {
        scrapValue = value;
        var scan = GetComponentInChildren<ScanNodeProperties>(true);
        if (scan != null) { scan.scrapValue = value; scan.subText = $"Value: ${value}"; }
    }
}

public class StunGrenadeItem : GrabbableObject
{
    public AnimationCurve grenadeFallCurve, grenadeVerticalFallCurve, grenadeVerticalFallCurveNoBounce;
    public GameObject stunGrenadeExplosion;
    public AudioClip explodeSFX;

    // Stuns live monsters near the spot and flashes the local player when near it.
    public static void StunExplosion(Vector3 explosionPosition, bool affectAudio, float flashSeverityMultiplier, float enemyStunTime,
        float flashSeverityDistanceRolloff = 1f, bool isHeldItem = false, PlayerControllerB playerHeldBy = null,
        PlayerControllerB playerThrownBy = null, float addToFlashSeverity = 0f)
    {
        // Uses a fixed 12 m radius for monsters and the player alike. The flash arguments are
        // ignored and the local player is only logged, whereas the game blinds the local player
        // with a severity worked out from distance and these arguments.
        foreach (var e in GameObject.All.Where(g => g.activeInHierarchy).Select(g => g.GetComponent<EnemyAI>()).Where(e => e != null).ToList())
            if (!e.isEnemyDead && Vector3.Distance(e.transform.position, explosionPosition) < 12f)
                e.SetEnemyStunned(true, enemyStunTime, playerThrownBy);
        var me = GameNetworkManager.Instance?.localPlayerController;
        if (me != null && !me.isPlayerDead && Vector3.Distance(me.transform.position, explosionPosition) < 12f)
            Debug.Log($"{me.playerUsername} is flashed at {explosionPosition}.");
    }
}

public class EnemyType : ScriptableObject { public string enemyName; }

public class EnemyAICollisionDetect : MonoBehaviour { public EnemyAI mainScript; }

public class EnemyAI : NetworkBehaviour
{
    public EnemyType enemyType;
    public int enemyHP = 5;
    public bool isEnemyDead;
    public float stunNormalizedTimer;

    public void HitEnemyOnLocalClient(int force = 1, Vector3 hitDirection = default, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
        enemyHP -= force;
        isEnemyDead = enemyHP <= 0;
        Debug.Log($"{enemyType.enemyName} {NetworkObjectId} hit x{force}, hp {enemyHP}{(isEnemyDead ? ", dead" : "")}.");
    }

    // Only a reaction in the game; the damage comes through HitEnemyOnLocalClient.
    public virtual void HitFromExplosion(float distance) { }

    /// <summary>
    /// A stun always takes effect and lasts the given time here. The game skips dead enemies and
    /// those whose type cannot be stunned, and it scales the time by the type's stun multiplier.
    /// </summary>
    public void SetEnemyStunned(bool setToStunned, float setToStunTime = 1f, PlayerControllerB setStunnedByPlayer = null)
    {
        stunNormalizedTimer = setToStunned ? setToStunTime : 0f;
        Debug.Log($"{enemyType.enemyName} {NetworkObjectId} stunned for {setToStunTime:F1} s by {setStunnedByPlayer?.playerUsername ?? "nobody"}.");
    }

    private void Update() => stunNormalizedTimer = Mathf.Max(0f, stunNormalizedTimer - Time.deltaTime);
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB : MonoBehaviour
    {
        public ulong playerClientId;
        public string playerUsername;
        public int health = 100;
        public bool isPlayerDead;
        public Camera gameplayCamera;
        public GrabbableObject[] ItemSlots = new GrabbableObject[4];
        public int currentItemSlot;

        public GrabbableObject Held => ItemSlots[currentItemSlot];

        /// <summary>
        /// Any caller can damage the player here; in the game, DamagePlayer does nothing unless it
        /// runs on the player's owner.
        /// </summary>
        public void DamagePlayer(int damageNumber, bool hasDamageSFX = true, bool callRPC = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown,
            int deathAnimation = 0, bool fallDamage = false, Vector3 force = default)
        {
            if (isPlayerDead) return;
            health -= damageNumber;
            Debug.Log($"{playerUsername} took {damageNumber} damage ({causeOfDeath}), health {Math.Max(0, health)}.");
            if (health <= 0) KillPlayer(force, true, causeOfDeath);
            else GameSync.SendPlayer(this);
        }

        public void KillPlayer(Vector3 bodyVelocity, bool spawnBody = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown, int deathAnimation = 0)
        {
            if (isPlayerDead) return;
            isPlayerDead = true;
            health = 0;
            Debug.Log($"{playerUsername} died ({causeOfDeath}).");
            GameSync.SendPlayer(this);
        }

        // Empties the slot and destroys the item in it (the host despawns it for everyone).
        public void DestroyItemInSlot(int itemSlot)
        {
            var item = ItemSlots[itemSlot];
            ItemSlots[itemSlot] = null;
            if (item == null) return;
            item.isHeld = false;
            item.playerHeldBy = null;
            if (item.IsServer && item.NetworkObject.IsSpawned) item.NetworkObject.Despawn(true);
            else Destroy(item.gameObject);
        }

        // Lets go of the held item: placed where given, or dropped to the floor under it.
        public void DiscardHeldObject(bool placeObject = false, NetworkObject parentObjectTo = null, Vector3 placePosition = default, bool matchRotationOfParent = true)
        {
            var item = Held;
            if (item == null) return;
            var target = placePosition;
            if (!placeObject)
                target = Physics.Raycast(item.transform.position, Vector3.down, out var floor, 80f, 1 << 8, QueryTriggerInteraction.Ignore)
                    ? floor.point + Vector3.up * item.itemProperties.verticalOffset : item.transform.position;
            Release(item, target, parentObjectTo != null);
            GameSync.SendDrop(item, this, target, parentObjectTo != null);
        }

        internal void Release(GrabbableObject item, Vector3 target, bool onCounter)
        {
            int slot = Array.IndexOf(ItemSlots, item);
            if (slot >= 0) ItemSlots[slot] = null;
            item.isHeld = item.isPocketed = false;
            item.playerHeldBy = null;
            var parent = onCounter ? StartOfRound.Instance.Counter.transform : null;
            item.transform.SetParent(parent, true);
            item.startFallingPosition = item.transform.localPosition;
            item.targetFloorPosition = parent == null ? target : target - parent.position;
            item.fallTime = 0f;
            item.hasHitGround = false;
            item.isInShipRoom = StartOfRound.InShipRoom(target);
        }

        // Stand-in only: the player moves and turns.
        public void Teleport(Vector3 position, float yaw)
        {
            transform.position = position;
            transform.rotation = Quaternion.Euler(0, yaw, 0);
            GameSync.SendPlayer(this);
        }

        // Stand-in only: the player picks up an item; the one in hand goes to the pocket.
        public bool GrabItem(GrabbableObject item)
        {
            if (!Take(item)) return false;
            GameSync.SendGrab(item, this);
            return true;
        }

        internal bool Take(GrabbableObject item)
        {
            int slot = Held == null ? currentItemSlot : Array.IndexOf(ItemSlots, null);
            if (slot < 0 || item.isHeld || !item.grabbable) return false;
            if (Held != null) Held.isPocketed = true;
            ItemSlots[currentItemSlot = slot] = item;
            item.transform.SetParent(null, true);
            item.isHeld = true;
            item.isPocketed = false;
            item.fallTime = 1f;
            item.playerHeldBy = this;
            item.NetworkObject.OwnerClientId = playerClientId;
            return true;
        }
    }
}
