/*
 * Stand-in for the game itself: the types and members the plugin names, joined the way the game joins
 * them. A hit reaches Character.RPC_Damage, which calls SEMan.OnDamaged and then ApplyDamage; fire,
 * spirit and poison put on an effect whose ticks call ApplyDamage without trigger effects; health at
 * zero calls OnDeath, which requests the respawn; Game fires _RequestRespawn after that delay and then
 * SpawnPlayer; the Hud fades its loading screen in while the local player is dead. Methods that the
 * plugin patches are NoInlining so the patches hold.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;

/// <summary>
/// Imitates the game in one process with just enough behaviour for the plugin: characters keep
/// health and status effects in plain fields, a hit and its damage run at once while respawn waits
/// on Game's timer, and singletons are set in Awake or made on first use.
/// </summary>
public static class StringExtensionMethods
{
    public static int GetStableHashCode(this string text)
    {
        unchecked
        {
            int hash = (int)2166136261;
            foreach (char c in text)
            {
                hash = (hash ^ c) * 16777619;
            }
            return hash;
        }
    }
}

public static class Version
{
    public static string CurrentVersion => "0.220.5";
}

public sealed class Localization
{
    private static Localization s_instance;
    private readonly Dictionary<string, string> m_words = new Dictionary<string, string>();

    public static Localization instance => s_instance ??= new Localization();

    /// <summary>
    /// This stub always returns English, while the game returns the language the player chose, so
    /// only English translations reach Localization here.
    /// </summary>
    public string GetSelectedLanguage() => "English";

    public void AddWord(string key, string word) => m_words[key] = word;

    /// <summary>Replaces each $key with its word; an unknown key reads [key].</summary>
    public string Localize(string text) =>
        Regex.Replace(text, @"\$(\w+)", m => m_words.TryGetValue(m.Groups[1].Value, out string word) ? word : "[" + m.Groups[1].Value + "]");
}

public class Terminal : MonoBehaviour
{
    public static readonly Dictionary<string, Action<string[]>> commands = new Dictionary<string, Action<string[]>>(StringComparer.OrdinalIgnoreCase);

    /// <summary>Every line this window shows.</summary>
    public readonly List<string> m_lines = new List<string>();

    public void AddString(string text) => m_lines.Add(text);

    public void Print(string text) => AddString(text);

    /// <summary>A line typed into the window: the first word names the command, the rest are its arguments.</summary>
    public void TryRunCommand(string text)
    {
        string[] words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length > 0 && commands.TryGetValue(words[0], out Action<string[]> run))
        {
            run(words.Skip(1).ToArray());
        }
    }
}

public sealed class Console : Terminal
{
    public static Console instance;

    private void Awake() => instance = this;
}

public sealed class Chat : Terminal
{
    public static Chat instance;

    private void Awake() => instance = this;
}

public sealed class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2,
    }

    public static MessageHud instance;

    /// <summary>Every message shown.</summary>
    public readonly List<string> m_messages = new List<string>();

    private void Awake() => instance = this;

    /// <summary>
    /// This stub only records the type and text; amount, icon, higherPriority and ignoreDuplicates
    /// are ignored, while the game shows the message on screen.
    /// </summary>
    public void ShowMessage(MessageType type, string text, int amount, Sprite icon, bool higherPriority, bool ignoreDuplicates) =>
        m_messages.Add(type + ": " + text);
}

public sealed class ObjectDB
{
    private static ObjectDB s_instance;

    public static ObjectDB instance => s_instance ??= new ObjectDB();

    public readonly List<StatusEffect> m_StatusEffects = new List<StatusEffect>();

    public StatusEffect GetStatusEffect(int nameHash) => m_StatusEffects.FirstOrDefault(se => se.NameHash() == nameHash);
}

public class StatusEffect : ScriptableObject
{
    public string m_name;
    public float m_ttl;
    public float m_time;
    public Character m_character;

    public int NameHash() => name.GetStableHashCode();

    public StatusEffect Clone() => (StatusEffect)MemberwiseClone();

    public void Setup(Character character) => m_character = character;

    public virtual void UpdateStatusEffect(float dt) => m_time += dt;

    public bool IsDone() => m_ttl > 0f && m_time > m_ttl;

    public void ResetTime() => m_time = 0f;
}

/// <summary>Damage over time: the given damage every second until the effect ends.</summary>
public class SE_Burning : StatusEffect
{
    public HitData.DamageTypes m_damage;
    private float m_tickTimer;

    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        for (m_tickTimer += dt; m_tickTimer >= 1f; m_tickTimer -= 1f)
        {
            m_character.ApplyDamage(new HitData { m_damage = m_damage }, true, false);
        }
    }
}

public sealed class SEMan
{
    public static readonly int s_statusEffectBurning = "Burning".GetStableHashCode();
    public static readonly int s_statusEffectSpirit = "Spirit".GetStableHashCode();
    public static readonly int s_statusEffectPoison = "Poison".GetStableHashCode();

    private readonly Character m_character;
    private readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public SEMan(Character character) => m_character = character;

    /// <summary>Tells the effects on the character of a hit; none of the stand-in's effects react to it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDamaged(HitData hit, Character attacker)
    {
    }

    /// <summary>
    /// A hash that ObjectDB lacks passes null to the other overload, whose NameHash call then
    /// throws in this stub, while the game returns null.
    /// </summary>
    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false) => AddStatusEffect(ObjectDB.instance.GetStatusEffect(nameHash), resetTime);

    /// <summary>Puts a copy of the effect on the character, or restarts the one already on when resetTime.</summary>
    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false)
    {
        StatusEffect existing = GetStatusEffect(statusEffect.NameHash());
        if (existing != null)
        {
            if (resetTime)
            {
                existing.ResetTime();
            }
            return existing;
        }
        StatusEffect added = statusEffect.Clone();
        added.Setup(m_character);
        m_statusEffects.Add(added);
        return added;
    }

    public StatusEffect GetStatusEffect(int nameHash) => m_statusEffects.FirstOrDefault(se => se.NameHash() == nameHash);

    public bool HaveStatusEffect(int nameHash) => GetStatusEffect(nameHash) != null;

    public void RemoveAllStatusEffects() => m_statusEffects.Clear();

    public void Update(float dt)
    {
        foreach (StatusEffect effect in m_statusEffects.ToArray())
        {
            effect.UpdateStatusEffect(dt);
            if (effect.IsDone())
            {
                m_statusEffects.Remove(effect);
            }
        }
    }
}

public sealed class HitData
{
    public enum HitType
    {
        Undefined,
        PlayerHit,
        EnemyHit,
        Fall,
        Self,
    }

    public struct DamageTypes
    {
        public float m_damage;
        public float m_fire;
        public float m_spirit;
        public float m_poison;

        public float GetTotalDamage() => m_damage + m_fire + m_spirit + m_poison;
    }

    public DamageTypes m_damage;
    public HitType m_hitType;
    private Character m_attacker;

    public void SetAttacker(Character attacker) => m_attacker = attacker;

    public Character GetAttacker() => m_attacker;

    public float GetTotalDamage() => m_damage.GetTotalDamage();
}

public class Character : MonoBehaviour
{
    public float m_health = 100f;
    protected ZNetView m_nview;
    protected SEMan m_seman;
    protected HitData m_lastHit;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_seman = new SEMan(this);
    }

    protected virtual void Update() => m_seman.Update(Time.deltaTime);

    public SEMan GetSEMan() => m_seman;

    public bool IsDead() => m_health <= 0f;

    /// <summary>A hit from anywhere; the character's own machine (this one) runs it.</summary>
    public void Damage(HitData hit) => RPC_Damage(ZNet.GetUID(), hit);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Damage(long sender, HitData hit)
    {
        if (IsDead())
        {
            return;
        }
        m_seman.OnDamaged(hit, hit.GetAttacker());
        AddDamageOverTime("Burning", new HitData.DamageTypes { m_fire = hit.m_damage.m_fire / 5f });
        AddDamageOverTime("Spirit", new HitData.DamageTypes { m_spirit = hit.m_damage.m_spirit / 5f });
        AddDamageOverTime("Poison", new HitData.DamageTypes { m_poison = hit.m_damage.m_poison / 5f });
        hit.m_damage.m_fire = hit.m_damage.m_spirit = hit.m_damage.m_poison = 0f;
        ApplyDamage(hit, true, true);
    }

    private void AddDamageOverTime(string effectName, HitData.DamageTypes perSecond)
    {
        if (perSecond.GetTotalDamage() > 0f)
        {
            var effect = ScriptableObject.CreateInstance<SE_Burning>();
            effect.name = effectName;
            effect.m_ttl = 5f;
            effect.m_damage = perSecond;
            m_seman.AddStatusEffect(effect, true);
        }
    }

    /// <summary>
    /// This stub ignores showDamageText and triggerEffects, while the game uses them to show the
    /// damage number and to play the hit effects.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects)
    {
        if (IsDead())
        {
            return;
        }
        m_lastHit = hit;
        m_health -= hit.GetTotalDamage();
        if (m_health <= 0f)
        {
            OnDeath();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void OnDeath()
    {
    }
}

public class Player : Character
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();

    private long m_playerID;
    private string m_playerName = "";

    protected override void Awake()
    {
        base.Awake();
        s_players.Add(this);
    }

    private void OnDestroy() => s_players.Remove(this);

    public static List<Player> GetAllPlayers() => s_players;

    public static Player GetClosestPlayer(Vector3 point, float maxRange) =>
        s_players.Where(p => Vector3.Distance(p.transform.position, point) <= maxRange)
            .OrderBy(p => Vector3.Distance(p.transform.position, point)).FirstOrDefault();

    public void SetPlayerID(long playerID, string name)
    {
        m_playerID = playerID;
        m_playerName = name;
        m_nview.GetZDO().Set(ZDOVars.s_playerID, playerID);
        m_nview.GetZDO().Set(ZDOVars.s_playerName, name);
    }

    public long GetPlayerID() => m_playerID;

    public string GetPlayerName() => m_playerName;

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void OnDeath() => Game.instance.RequestRespawn(10f, afterDeath: true);

    internal void Revive()
    {
        m_health = 100f;
        m_lastHit = null;
        m_seman.RemoveAllStatusEffects();
    }
}

public sealed class Game : MonoBehaviour
{
    public static Game instance;
    public float m_fadeTimeDeath = 2f;
    private bool m_shuttingDown;
    private float m_respawnAt = -1f;

    private void Awake() => instance = this;

    private void Update()
    {
        if (m_respawnAt >= 0f && Time.time >= m_respawnAt)
        {
            m_respawnAt = -1f;
            _RequestRespawn();
        }
    }

    public bool IsShuttingDown() => m_shuttingDown;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RequestRespawn(float delay, bool afterDeath = false) => m_respawnAt = Time.time + delay;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void _RequestRespawn() => SpawnPlayer();

    /// <summary>
    /// This stub revives the existing local player in place, while the game spawns a new player
    /// object.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SpawnPlayer() => Player.m_localPlayer?.Revive();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Logout()
    {
        m_shuttingDown = true;
        m_respawnAt = -1f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }
}

public sealed class Hud : MonoBehaviour
{
    public static Hud instance;
    public CanvasGroup m_loadingScreen;

    private void Awake() => instance = this;

    private void Update() => UpdateBlackScreen(Player.m_localPlayer, Time.deltaTime);

    /// <summary>Fades the loading screen in while the player is dead, out otherwise, over the death fade time.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateBlackScreen(Player player, float dt)
    {
        if (m_loadingScreen == null)
        {
            return;
        }
        float target = player == null || player.IsDead() ? 1f : 0f;
        float step = dt / (Game.instance != null ? Game.instance.m_fadeTimeDeath : 1f);
        m_loadingScreen.alpha = target > m_loadingScreen.alpha
            ? Math.Min(target, m_loadingScreen.alpha + step)
            : Math.Max(target, m_loadingScreen.alpha - step);
    }
}

public sealed class Piece : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetCreator(long uid) => GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_creator, uid);

    public long GetCreator() => GetComponent<ZNetView>().GetZDO().GetLong(ZDOVars.s_creator);
}

public sealed class Tameable : MonoBehaviour
{
    /// <summary>Taming completes: the creature is marked tame on its ZDO.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Tame() => GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_tamed, true);
}

public sealed class Fireplace : MonoBehaviour
{
}

/// <summary>An area effect; the engine calls OnTriggerEnter when a collider enters it.</summary>
public sealed class Aoe : MonoBehaviour
{
    public HitData.DamageTypes m_damage;
    private Character m_owner;

    public void Setup(Character owner) => m_owner = owner;

    public void OnTriggerEnter(Collider collider) => OnHit(collider, collider.transform.position);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool OnHit(Collider collider, Vector3 hitPoint)
    {
        Character target = Projectile.FindHitObject(collider).GetComponent<Character>();
        if (target == null)
        {
            return false;
        }
        var hit = new HitData { m_damage = m_damage };
        hit.SetAttacker(m_owner);
        target.Damage(hit);
        return true;
    }
}

/// <summary>A projectile; the engine calls OnTriggerEnter when it touches a collider.</summary>
public sealed class Projectile : MonoBehaviour
{
    public HitData.DamageTypes m_damage;

    public static GameObject FindHitObject(Collider collider) =>
        collider.GetComponentInParent<Character>()?.gameObject ?? collider.gameObject;

    public void OnTriggerEnter(Collider collider) => OnHit(collider, collider.transform.position);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnHit(Collider collider, Vector3 hitPoint)
    {
        FindHitObject(collider).GetComponent<Character>()?.Damage(new HitData { m_damage = m_damage });
        Destroy(gameObject);
    }
}

public sealed class Turret : MonoBehaviour
{
    public HitData.DamageTypes m_damage;
    public GameObject m_lastProjectile;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShootProjectile()
    {
        var bolt = new GameObject("TurretBolt", typeof(Projectile));
        bolt.GetComponent<Projectile>().m_damage = m_damage;
        m_lastProjectile = bolt;
    }
}
