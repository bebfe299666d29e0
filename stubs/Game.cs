// Sustituto de los tipos propios del juego, que aquí no corre: solo lo que llama el plug-in, lo justo
// para que funcione. Todos los clientes juegan en un proceso: cada RPC corre en el acto, en el cliente
// dueño de la vista (su jugador es Player.m_localPlayer durante la llamada). Los métodos que parchea
// el plug-in no se expanden en línea.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    public ZNetView m_nview;
    private float m_health = 100f;
    private bool m_dead;

    public float GetHealth() => m_health;
    public float GetMaxHealth() => 100f;
    public void SetHealth(float health) => m_health = health;
    public bool IsDead() => m_dead;
    public void OnDeath() => m_dead = true;

    /// <summary>The game's damage path: the hit goes to the client that owns the character.</summary>
    public void Damage(float damage) => m_nview.InvokeRPC("RPC_Damage", damage);

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void RPC_Damage(long sender, float damage) => ApplyDamage(damage);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ApplyDamage(float damage)
    {
        m_health -= damage;
        CheckDeath();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CheckDeath()
    {
        if (!m_dead && m_health <= 0f) OnDeath();
    }
}

public class Player : Character
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();
    private bool m_attached;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = gameObject.AddComponent<ZNetView>();
        m_nview.Register<float>("RPC_Damage", RPC_Damage);
        s_players.Add(this);
    }

    public static List<Player> GetAllPlayers() => s_players;
    public string GetPlayerName() => gameObject.name;

    /// <summary>Whether the game takes the player's input (move, attack); nothing here blocks it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeInput() => true;

    public bool IsAttached() => m_attached;

    public void AttachStart(Transform attachPoint, GameObject colliderRoot, bool hideWeapons, bool isBed, bool onShip,
        string attachAnimation, Vector3 detachOffset)
    {
        m_attached = true;
        transform.position = attachPoint.position;
    }

    public void AttachStop() => m_attached = false;
}

public class BaseAI : MonoBehaviour
{
    /// <summary>A monster and a player are enemies; two players are not.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsEnemy(Character a, Character b) => (a is Player) != (b is Player);
}

public class ZDO
{
    private readonly Dictionary<string, object> m_values = new Dictionary<string, object>();

    public void Set(string name, object value) => m_values[name] = value;
    public bool GetBool(string name, bool defaultValue = false) => m_values.TryGetValue(name, out var v) ? (bool)v : defaultValue;
    public long GetLong(string name, long defaultValue = 0L) => m_values.TryGetValue(name, out var v) ? (long)v : defaultValue;
}

public class ZNetView : MonoBehaviour
{
    private readonly ZDO m_zdo = new ZDO();
    private readonly Dictionary<string, Action<long, object>> m_functions = new Dictionary<string, Action<long, object>>();

    public bool IsValid() => m_zdo != null;
    public ZDO GetZDO() => m_zdo;

    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = (sender, arg) => f(sender, (T)arg);

    /// <summary>Runs the handler as the client that owns this view would.</summary>
    public void InvokeRPC(string method, params object[] parameters)
    {
        var local = Player.m_localPlayer;
        Player.m_localPlayer = GetComponent<Player>();
        try { m_functions[method](0L, parameters[0]); }
        finally { Player.m_localPlayer = local; }
    }
}

public class ZRoutedRpc
{
    public const long Everybody = 0L;
    public static ZRoutedRpc instance;
    private readonly Dictionary<string, Action<long, object>> m_functions = new Dictionary<string, Action<long, object>>();

    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = (sender, arg) => f(sender, (T)arg);

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters) =>
        m_functions[methodName](0L, parameters[0]);
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;

    private void Awake()
    {
        instance = this;
        ZRoutedRpc.instance = new ZRoutedRpc();
    }

    /// <summary>Each player in the world is a connected player.</summary>
    public int GetNrOfPlayers() => Player.GetAllPlayers().Count;
    public double GetTimeSeconds() => Time.timeAsDouble;
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() => instance = this;

    /// <summary>A blank placeholder: the game's prefabs aren't here.</summary>
    public GameObject GetPrefab(string name) => new GameObject(name);
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft, Center }

    public static MessageHud instance;

    private void Awake() => instance = this;

    public void ShowMessage(MessageType type, string text) => System.Console.WriteLine($"[{type}] {text}");
}

public class Chat : MonoBehaviour
{
    public static Chat instance;
    public bool m_focused;

    private void Awake() => instance = this;

    public bool HasFocus() => m_focused;
}

public static class Console
{
    public static bool visible;
    public static bool IsVisible() => visible;
}

public static class Menu
{
    public static bool visible;
    public static bool IsVisible() => visible;
}

public static class TextInput
{
    public static bool visible;
    public static bool IsVisible() => visible;
}

public static class InventoryGui
{
    public static bool visible;
    public static bool IsVisible() => visible;
}
