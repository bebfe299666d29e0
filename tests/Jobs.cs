/*
 * Tests write a settings file and start the host once in the static constructor. Before each test
 * they reset the plug-in's settings and empty the world, then drive each case by feeding command
 * lines to Host.Run. They check players' health and state and the console text captured for that
 * call. Seconds in the commands become frames of 0.1 s, so each hold or wait is sized against the
 * plug-in's timers with a frame or more of margin.
 */
using System.IO;
using System.Linq;
using DownedRevive;
using HarmonyLib;
using UnityEngine;
using Xunit;

/// <summary>
/// Each job driven as the game drives it, through the example host: damage, frames of the plug-in's
/// Update and held keys. One class, so the tests run one after another (the patches and the plug-in's
/// state are process-wide).
/// </summary>
public class Jobs
{
    static Jobs()
    {
        // El usuario ha editado el archivo de ajustes antes de arrancar.
        Directory.CreateDirectory("BepInEx/config");
        // Written before Host.Start so the plug-in's config reads it on load; DistanciaMaxima 99
        // is out of range, and the first test expects it back as 15.
        File.WriteAllText($"BepInEx/config/{Plugin.Guid}.cfg", "[2 - Revivir]\nSegundosMantenerTecla = 1.5\nDistanciaMaxima = 99\n");
        Host.Start();
    }

    public Jobs()
    {
        // Settings a test may have changed are set back directly; in the BepInEx stub this
        // assignment neither clamps nor rewrites the file.
        Plugin.Enabled.Value = true;
        Plugin.TestMode.Value = false;
        Plugin.OnTimeout.Value = TimeoutMode.Die;
        Plugin.DownedSeconds.Value = 45f;
        // Un mundo nuevo, cuando ya han pasado la protección y la espera tras revivir de la prueba anterior.
        Player.GetAllPlayers().Clear();
        Player.m_localPlayer = null;
        // A throwaway player and 10 s (100 frames) of Update let timers left by the previous test
        // run out, then the list from GetAllPlayers is cleared in place again.
        Run("join Previo 0 0", "wait 10");
        Player.GetAllPlayers().Clear();
        Player.m_localPlayer = null;
    }

    private static string Run(params string[] commands)
    {
        var output = new StringWriter();
        // Each call swaps Console.Out for a fresh writer, so the returned text covers only this
        // call's commands; the old writer is never restored.
        System.Console.SetOut(output);
        Host.Run(new StringReader(string.Join("\n", commands)));
        return output.ToString();
    }

    private static Player Get(string name) => Player.GetAllPlayers().Find(p => p.GetPlayerName() == name);

    [Fact]
    public void Load_UsesTheSettingsFileInRangeAndPatches()
    {
        Assert.Equal(1.5f, Plugin.ReviveHoldSeconds.Value);
        Assert.Equal(15f, Plugin.ReviveRange.Value);
        Assert.Equal(7, Harmony.GetAllPatchedMethods().Count());
    }

    [Fact]
    public void Death_GoesDownBesideATeammateElseDiesAsUsual()
    {
        Run("join Solo 0 0", "hit Solo 200");
        Assert.True(Get("Solo").IsDead());

        var output = Run("join Ana 0 0", "join Bruno 2 0", "hit Bruno 200");
        Assert.False(Get("Bruno").IsDead());
        Assert.Equal(5f, Get("Bruno").GetHealth());
        Assert.True(Get("Bruno").IsAttached());
        Assert.Contains("[TopLeft] Bruno ha caído, ¡corre a revivirlo!", output);

        // Solo muerto y Bruno caído: nadie puede ayudar a Ana.
        Run("hit Ana 200");
        Assert.True(Get("Ana").IsDead());
    }

    [Fact]
    public void Damage_IsDroppedWhileDownAndDuringTheGrace()
    {
        Run("join Ana 0 0", "join Bruno 2 0", "hit Bruno 200", "hit Bruno 50");
        Assert.Equal(5f, Get("Bruno").GetHealth());
        // Ana, the local player 2 m away, revives Bruno 1.5 s into the 2 s hold; the hit about 5.5
        // s after the revive is dropped, the one about 6.5 s after takes 10 off the 35.
        Run("hold T 2", "wait 5", "hit Bruno 10");
        Assert.Equal(35f, Get("Bruno").GetHealth());
        Run("wait 1", "hit Bruno 10");
        Assert.Equal(25f, Get("Bruno").GetHealth());
    }

    [Fact]
    public void Downed_TakesNoInputAndIsNoEnemy()
    {
        var output = Run("join Ana 0 0", "join Bruno 2 0", "hit Bruno 200", "move Bruno 5 5", "attack Bruno 10", "attack Ana 10");
        Assert.Contains("Bruno no puede moverse.", output);
        Assert.Contains("El monstruo no toma a Bruno por enemigo.", output);
        // Only the hit on Ana lands, taking her from 100 to 90, while the attack on downed Bruno
        // is refused.
        Assert.Equal(90f, Get("Ana").GetHealth());
    }

    [Fact]
    public void Revive_ByATeammateInRangeHoldingTheKey()
    {
        // 20 m apart is beyond the 15 m range, so the held key does nothing; after the move the
        // gap is 2 m.
        Run("join Ana 0 0", "join Bruno 20 0", "hit Bruno 200", "hold T 2");
        Assert.Equal(5f, Get("Bruno").GetHealth());

        var output = Run("move Ana 18 0", "hold T 2");
        Assert.Equal(35f, Get("Bruno").GetHealth());
        Assert.False(Get("Bruno").IsAttached());
        Assert.Contains("[Center] Ana te ha revivido", output);
    }

    [Fact]
    public void GiveUp_HoldingTheKeyKills()
    {
        // 2.1 s is 21 frames, one past the 2 s that giving up takes (the HUD test shows 50% after
        // 1 s).
        Run("join Ana 0 0", "join Bruno 2 0", "hit Bruno 200", "as Bruno", "hold X 2.1");
        Assert.True(Get("Bruno").IsDead());
    }

    [Fact]
    public void Timeout_DiesOrStandsUpWithTenPercent()
    {
        Plugin.DownedSeconds.Value = 5f;
        // 5.1 s is one frame beyond the 5 s downed limit set above.
        Run("join Ana 0 0", "join Bruno 2 0", "join Carla 4 0", "hit Bruno 200", "as Bruno", "wait 5.1");
        Assert.True(Get("Bruno").IsDead());

        Plugin.OnTimeout.Value = TimeoutMode.StandUp;
        Run("hit Carla 200", "as Carla", "wait 5.1");
        Assert.False(Get("Carla").IsDead());
        Assert.Equal(10f, Get("Carla").GetHealth());
    }

    [Fact]
    public void NoTeammateLeft_DiesAfterTwoAndAHalfSeconds()
    {
        // With Bruno downed, Ana has no one to revive her and dies; Bruno, left alone, must die
        // between 2.3 and 2.6 s later.
        Run("join Ana 0 0", "join Bruno 2 0", "hit Bruno 200", "hit Ana 200", "as Bruno", "wait 2.3");
        Assert.False(Get("Bruno").IsDead());
        Assert.Contains("[Center] Nadie puede ayudarte...", Run("wait 0.3"));
        Assert.True(Get("Bruno").IsDead());
    }

    [Fact]
    public void TestMode_GoesDownAloneAndRevivesOneself()
    {
        Plugin.TestMode.Value = true;
        Run("join Ana 0 0", "hit Ana 200");
        Assert.True(Get("Ana").IsAttached());
        // 16 frames pass the 1.5 s hold read from the file.
        Run("hold T 1.6");
        Assert.Equal(35f, Get("Ana").GetHealth());
    }

    [Fact]
    public void Holds_ResetWhileTypingInChatOrInAMenu()
    {
        var chat = new GameObject("Chat").AddComponent<Chat>();
        // 1 s, a reset while chat has focus, then 1 s more; carried over, the hold would reach 2.1
        // s and revive Bruno, just as 1.5 + 0.1 + 1.5 s of X below would pass the 2 s give-up.
        Run("join Ana 0 0", "join Bruno 2 0", "hit Bruno 200", "hold T 1");
        chat.m_focused = true;
        Run("hold T 0.1");
        chat.m_focused = false;
        Run("hold T 1");
        Assert.Equal(5f, Get("Bruno").GetHealth());

        Run("as Bruno", "hold X 1.5");
        Menu.visible = true;
        Run("hold X 0.1");
        Menu.visible = false;
        Run("hold X 1.5");
        Assert.False(Get("Bruno").IsDead());
    }

    [Fact]
    public void Revive_HeldKeyWaitsOutTheCooldownBeforeTheNext()
    {
        // Bruno is revived 1.5 s into the 3.5 s hold, but Carla is not in the 2 s that remain, so
        // the key must stay down past the cooldown; 2.5 s more revives her.
        Run("join Ana 0 0", "join Bruno 2 0", "join Carla 3 0", "hit Bruno 200", "hit Carla 200", "hold T 3.5");
        Assert.Equal(35f, Get("Bruno").GetHealth());
        Assert.Equal(5f, Get("Carla").GetHealth());
        Run("hold T 2.5");
        Assert.Equal(35f, Get("Carla").GetHealth());
    }

    [Fact]
    public void Hud_ShowsTheDownedPlayerAndTheTeammateBeside()
    {
        Run("join Ana 0 0", "join Bruno 2 0", "hit Bruno 200");
        var downed = Run("as Bruno", "hold X 1", "screen");
        Assert.Contains("] EN ESPERA DE SER REVIVIDO", downed);
        // The 45 s limit minus the 1 s of holding X shows as 44s.
        Assert.Contains("] 44s", downed);
        Assert.Contains("] Mantén [X] para rendirte", downed);
        Assert.Contains("] 50%", downed);

        var teammate = Run("as Ana", "hold T 0.6", "screen");
        Assert.Contains("] Mantén [T] para revivir a Bruno", teammate);
        Assert.Contains("] 40%", teammate);
        // After 1.6 s down, 43.4 s remain and still show as 44s; 0.6 of the 1.5 s hold shows 40%.
        Assert.Contains("] Bruno  44s  (2 m)", teammate);
        // Bruno queda detrás de la cámara.
        Assert.DoesNotContain("] Bruno  ", Run("move Ana 2 10", "screen"));
    }

    [Fact]
    public void Hud_DrawsNothingWhileTheModIsOff()
    {
        Run("join Ana 0 0", "join Bruno 2 0", "hit Bruno 200");
        Plugin.Enabled.Value = false;
        // Neither as a teammate nor as the downed player does the HUD print anything.
        Assert.DoesNotContain("[GUI", Run("screen", "as Bruno", "screen"));
    }
}
