/*
 * A BepInEx plugin that binds the settings which the Downed logic reads as static fields, then
 * applies every Harmony patch in the assembly. Each frame it drives Downed.Tick from Update and
 * Ui.Draw from OnGUI. Both calls sit in try/catch, so an exception in either one is logged once
 * and then swallowed. Awake must run before anything touches Downed, because the Log and
 * ConfigEntry fields stay null until it binds them.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace DownedRevive
{
    /// <summary>Qué pasa si nadie te revive a tiempo.</summary>
    public enum TimeoutMode
    {
        /// <summary>
        /// Downed.Expire uses this value only when the countdown runs out. Giving up, or having no
        /// ally able to help, always leads to Die whatever is set here.
        /// </summary>
        Die,    // Muerte normal de Valheim (pierdes objetos, lápida, etc.)
        /// <summary>
        /// Revive runs with lowHealth, which restores 10% of max health (at least 1) instead of
        /// ReviveHealthPercent, and still grants the grace period.
        /// </summary>
        StandUp // Te levantas solo con pocos puntos de vida
    }

    [BepInPlugin(Guid, "Caidos y Revividos", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// The same string is the Harmony instance id passed to PatchAll in Awake.
        /// </summary>
        public const string Guid = "norvenex.valheim.downedrevive";

        internal static ManualLogSource Log;

        #region ConfigEntries

        internal static ConfigEntry<bool> Enabled;
        /// <summary>
        /// TryBeginDown stores the end time as network milliseconds. For example, with Now() at
        /// 1000.0 s and 45 s downed, the ZDO gets 1045000, and Remaining returns 45.0 at that
        /// moment.
        /// </summary>
        internal static ConfigEntry<float> DownedSeconds;
        internal static ConfigEntry<TimeoutMode> OnTimeout;
        /// <summary>
        /// This setting skips the player-count and all-allies-out checks in ShouldDown. It also
        /// skips the 2.5 s no-ally expiry in TickDowned, and it lets the downed player revive
        /// themself with ReviveKey.
        /// </summary>
        internal static ConfigEntry<bool> TestMode;

        internal static ConfigEntry<KeyCode> ReviveKey;
        /// <summary>
        /// With 0, TickRescuer sets the progress to 1 and sends the revive on the first frame the
        /// key is held, because the accumulated hold is already &gt;= 0.
        /// </summary>
        internal static ConfigEntry<float> ReviveHoldSeconds;
        /// <summary>
        /// TickRescuer starts its search at this distance and shrinks it to each closer hit, so the
        /// nearest downed player within range, including exactly at range, becomes Target.
        /// </summary>
        internal static ConfigEntry<float> ReviveRange;
        /// <summary>
        /// For example, max health 200 at 35% gives 70 health. The result never drops below 1.
        /// </summary>
        internal static ConfigEntry<float> ReviveHealthPercent;
        /// <summary>
        /// Revive sets GraceUntil to Time.time plus this value. Until then IsProtected blocks
        /// RPC_Damage and ApplyDamage for the local player only.
        /// </summary>
        internal static ConfigEntry<float> GraceSeconds;

        internal static ConfigEntry<KeyCode> GiveUpKey;
        /// <summary>
        /// The 0.5 minimum keeps the GiveUpProgress division away from zero.
        /// </summary>
        internal static ConfigEntry<float> GiveUpHoldSeconds;

        internal static ConfigEntry<bool> ShowMarkers;
        internal static ConfigEntry<string> TextDowned;
        internal static ConfigEntry<string> TextRevivePrompt;
        internal static ConfigEntry<string> TextGiveUp;
        internal static ConfigEntry<string> TextMarker;
        /// <summary>
        /// The Fmt result is broadcast to every client through the routed announce RPC. If the
        /// template's placeholders are malformed, the raw text is shown instead.
        /// </summary>
        internal static ConfigEntry<string> TextFell;
        internal static ConfigEntry<string> TextRevivedBy;
        internal static ConfigEntry<string> TextReviving;

        #endregion

        /// <summary>
        /// Each flag makes its error path log only the first exception. Later failures in that
        /// callback are dropped silently every frame.
        /// </summary>
        private bool _tickErrorLogged;
        private bool _guiErrorLogged;

        private void Awake()
        {
            Log = Logger;

            Enabled = Config.Bind("1 - General", "Activado", true, "Activa o desactiva todo el mod.");
            DownedSeconds = Config.Bind("1 - General", "SegundosCaido", 45f,
                new ConfigDescription("Segundos que dura el estado de caído (con invulnerabilidad) esperando a que lo revivan.",
                    new AcceptableValueRange<float>(5f, 300f)));
            OnTimeout = Config.Bind("1 - General", "AlAcabarseElTiempo", TimeoutMode.Die,
                "Die = muere de verdad (lápida y respawn normal). StandUp = se levanta solo con poca vida.");
            TestMode = Config.Bind("1 - General", "ModoPrueba", false,
                "SOLO PARA PROBAR EN SOLITARIO: permite caer aunque estés solo en el servidor y te puedes revivir a ti mismo con la tecla de revivir. Desactívalo para jugar de verdad.");

            ReviveKey = Config.Bind("2 - Revivir", "TeclaRevivir", KeyCode.T,
                "Tecla que mantiene pulsada el compañero para revivir.");
            ReviveHoldSeconds = Config.Bind("2 - Revivir", "SegundosMantenerTecla", 2.5f,
                new ConfigDescription("Cuánto hay que mantener la tecla para completar la reanimación (0 = instantáneo).",
                    new AcceptableValueRange<float>(0f, 10f)));
            ReviveRange = Config.Bind("2 - Revivir", "DistanciaMaxima", 3.5f,
                new ConfigDescription("Distancia máxima (metros) para poder revivir a un compañero.",
                    new AcceptableValueRange<float>(1f, 15f)));
            ReviveHealthPercent = Config.Bind("2 - Revivir", "VidaAlRevivirPorcentaje", 35f,
                new ConfigDescription("Porcentaje de vida máxima con el que te levantas.",
                    new AcceptableValueRange<float>(1f, 100f)));
            GraceSeconds = Config.Bind("2 - Revivir", "SegundosProteccionTrasRevivir", 6f,
                new ConfigDescription("Segundos de invulnerabilidad extra al levantarte, para que puedas huir.",
                    new AcceptableValueRange<float>(0f, 30f)));

            GiveUpKey = Config.Bind("3 - Rendirse", "TeclaRendirse", KeyCode.X,
                "Mantén esta tecla estando caído para morir ya y reaparecer sin esperar.");
            GiveUpHoldSeconds = Config.Bind("3 - Rendirse", "SegundosMantenerTecla", 2f,
                new ConfigDescription("Cuánto hay que mantener la tecla de rendirse.",
                    new AcceptableValueRange<float>(0.5f, 10f)));

            ShowMarkers = Config.Bind("4 - Interfaz y textos", "MostrarMarcadorSobreCaidos", true,
                "Muestra nombre, tiempo y distancia sobre los compañeros caídos (se ven a distancia).");
            TextDowned = Config.Bind("4 - Interfaz y textos", "TextoCaido", "EN ESPERA DE SER REVIVIDO",
                "Título grande que ve el jugador caído.");
            TextRevivePrompt = Config.Bind("4 - Interfaz y textos", "TextoRevivir", "Mantén [{0}] para revivir a {1}",
                "{0} = tecla, {1} = nombre del compañero.");
            TextGiveUp = Config.Bind("4 - Interfaz y textos", "TextoRendirse", "Mantén [{0}] para rendirte",
                "{0} = tecla de rendirse.");
            TextMarker = Config.Bind("4 - Interfaz y textos", "TextoMarcador", "{0}  {1}s  ({2} m)",
                "{0} = nombre, {1} = segundos restantes, {2} = distancia.");
            TextFell = Config.Bind("4 - Interfaz y textos", "TextoHaCaido", "{0} ha caído, ¡corre a revivirlo!",
                "Aviso a todos. {0} = nombre.");
            TextRevivedBy = Config.Bind("4 - Interfaz y textos", "TextoRevividoPor", "{0} te ha revivido",
                "{0} = nombre de quien te revivió.");
            TextReviving = Config.Bind("4 - Interfaz y textos", "TextoReviviendo", "Reviviendo a {0}...",
                "{0} = nombre del compañero.");

            // This applies every HarmonyPatch class in the assembly, including the CheckDeath
            // interception, the damage and input blocks, the AI enemy check and both RPC
            // registrations.
            new Harmony(Guid).PatchAll(System.Reflection.Assembly.GetExecutingAssembly());
            Log.LogInfo("Caidos y Revividos cargado.");
        }

        private void Update()
        {
            try
            {
                // Downed.Tick accumulates the hold and no-ally timers from Time.deltaTime, so it
                // must be called exactly once per frame.
                Downed.Tick();
            }
            catch (System.Exception e)
            {
                // Protección del juego principal: el mod nunca debe tumbar el Update del juego.
                if (_tickErrorLogged) return;
                _tickErrorLogged = true;
                Log.LogError("Error en Tick: " + e);
            }
        }

        private void OnGUI()
        {
            try
            {
                Ui.Draw();
            }
            catch (System.Exception e)
            {
                // Protección del juego principal: pintar la UI nunca debe romperse a lo bruto.
                if (_guiErrorLogged) return;
                _guiErrorLogged = true;
                Log.LogError("Error en Ui: " + e);
            }
        }
    }
}
