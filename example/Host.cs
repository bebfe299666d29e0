// El anfitrión de ejemplo: hace la parte de BepInEx y del juego (carga el plug-in, levanta el mundo y
// corre frames de 0,1 s) y nada más. Lee órdenes de la entrada estándar, una por línea.
using System;
using System.Globalization;
using System.IO;
using DownedRevive;
using UnityEngine;

/// <summary>
/// The static fields hold the plug-in's object, the camera and one monster reused by every attack
/// command.
/// </summary>
public static class Host
{
    private static GameObject _bepInEx;
    private static Camera _camera;
    private static Character _monster;

    public static void Main()
    {
        // Start must come first: the commands rely on the objects it creates.
        Start();
        Run(System.Console.In);
    }

    /// <summary>Loads the plug-in as BepInEx does, then brings the world up as the game does.</summary>
    public static void Start()
    {
        // The plug-in is added first, so its Awake runs before ZNet, ZNetScene and MessageHud
        // exist; the camera's Awake makes it Camera.main.
        _bepInEx = new GameObject("BepInEx");
        _bepInEx.AddComponent<Plugin>();
        new GameObject("ZNet").AddComponent<ZNet>();
        new GameObject("ZNetScene").AddComponent<ZNetScene>();
        new GameObject("MessageHud").AddComponent<MessageHud>();
        _camera = new GameObject("Camera").AddComponent<Camera>();
        _monster = new GameObject("Monstruo").AddComponent<Character>();
    }

    public static void Run(TextReader commands)
    {
        for (string line; (line = commands.ReadLine()) != null;)
        {
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith("#")) continue;
            System.Console.WriteLine("> " + line);
            // Empty words are dropped, so "hit  Ana 5" gives three words; a[1] is looked up as a
            // player for every command, and p stays null when no one has that name.
            var a = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var p = a.Length > 1 ? Player.GetAllPlayers().Find(o => o.GetPlayerName() == a[1]) : null;
            // Bad numbers, missing words and key names Enum.Parse rejects print a message and go
            // on to the next line; any other exception ends Run.
            try { Do(a, p); }
            catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is ArgumentException)
            {
                System.Console.WriteLine("Orden incompleta o mal escrita: " + line);
            }
        }
    }

    private static void Do(string[] a, Player p)
    {
        switch (a[0])
        {
            case "join":
                var go = new GameObject(a[1]);
                go.transform.position = new Vector3(Number(a[2]), 0f, Number(a[3]));
                var joined = go.AddComponent<Player>();
                if (Player.m_localPlayer == null) Player.m_localPlayer = joined;
                break;
            // A player command whose name matches no one falls through to default, which reports
            // that nobody has that name.
            case "as" when p != null:
                Player.m_localPlayer = p;
                break;
            case "hit" when p != null:
                p.Damage(Number(a[2]));
                break;
            case "attack" when p != null:
                _monster.transform.position = p.transform.position;
                if (BaseAI.IsEnemy(_monster, p)) p.Damage(Number(a[2]));
                else System.Console.WriteLine($"El monstruo no toma a {a[1]} por enemigo.");
                break;
            case "move" when p != null:
                if (p.TakeInput()) p.transform.position = new Vector3(Number(a[2]), 0f, Number(a[3]));
                else System.Console.WriteLine($"{a[1]} no puede moverse.");
                break;
            // The key is held only for this command's frames: "hold T 2" holds T for 20 frames,
            // then releases it.
            case "hold":
                var key = (KeyCode)Enum.Parse(typeof(KeyCode), a[1], true);
                Input.heldKeys.Add(key);
                Frames(Number(a[2]));
                Input.heldKeys.Remove(key);
                break;
            case "wait":
                Frames(Number(a[1]));
                break;
            case "screen":
                // La cámara sigue al jugador local, desde atrás y por encima.
                if (Player.m_localPlayer) _camera.transform.position = Player.m_localPlayer.transform.position + new Vector3(0f, 2f, -5f);
                // OnGUI goes to the plug-in's object, so its labels print before the status lines.
                _bepInEx.SendMessage("OnGUI");
                foreach (var o in Player.GetAllPlayers())
                    System.Console.WriteLine($"{o.GetPlayerName()}: vida {o.GetHealth().ToString("0.#", CultureInfo.InvariantCulture)}" +
                        (o.IsDead() ? ", muerto" : o.IsAttached() ? ", caído" : ""));
                break;
            default:
                System.Console.WriteLine(a.Length > 1 && p == null ? $"No hay nadie llamado {a[1]}." : "Orden desconocida: " + a[0]);
                break;
        }
    }

    /// <summary>Runs frames of a tenth of a second, calling the plug-in's Update in each.</summary>
    private static void Frames(float seconds)
    {
        Time.deltaTime = 0.1f;
        // Seconds times 10, rounded, gives the frame count: "wait 5.1" runs 51 frames, "wait 0.04"
        // none.
        for (int i = Mathf.RoundToInt(seconds * 10f); i > 0; i--)
        {
            // The clock moves first, so each Update sees its own frame's time.
            Time.timeAsDouble += Time.deltaTime;
            _bepInEx.SendMessage("Update");
        }
    }

    /// <summary>
    /// Invariant culture: a dot is the decimal separator whatever the machine's locale.
    /// </summary>
    private static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);
}
