using System;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace DownedRevive
{
    /// <summary>
    /// Estado compartido: quién está caído (keys ZDO), modo "invulnerable caído", y la lógica de revivir.
    /// </summary>
    internal static class Downed
    {
        /// <summary>
        /// The downed flag and end time live on the player's ZDO, so every client can read them.
        /// Only the owning client writes them.
        /// </summary>
        private const string KeyDown = "BR_Downed";     // bool: está caído
        /// <summary>
        /// Stored as milliseconds of network time. For example, if Now() is 1000.5 s and
        /// DownedSeconds is 45, this holds 1045500.
        /// </summary>
        private const string KeyEnd = "BR_DownedEnd";   // long: fin del estado (ms, hora de red)
        internal const string RpcRevive = "BR_Revive";  // compañero -> caído: "me has revivido"
        internal const string RpcAnnounce = "BR_Announce"; // aviso a todos: mensaje en pantalla

        private static readonly AccessTools.FieldRef<Character, ZNetView> NViewRef =
            AccessTools.FieldRefAccess<Character, ZNetView>("m_nview");
        private static readonly MethodInfo CheckDeathMI =
            AccessTools.Method(typeof(Character), "CheckDeath");

        internal static bool AllowDeath;        // Permite la muerte de verdad (tiempo agotado / rendirse)
        /// <summary>
        /// Compared against the local Time.time, so it is only meaningful on this client.
        /// </summary>
        internal static float GraceUntil;       // Tiempo (Time.time) hasta el que dura la protección tras revivir

        internal static Player Target;          // Caído más cercano al que puedes revivir (para HUD y detección)
        internal static float ReviveProgress;   // 0..1 mientras lo estás reviviendo
        internal static float GiveUpProgress;   // 0..1 manteniendo la tecla de rendirse (estando caído)

        private static GameObject _pose;        // Proxy de anclaje para la pose tumbada
        private static float _reviveHold;
        private static float _reviveCooldown;
        private static float _giveUpHold;
        private static float _noAllyTimer;

        // ---------------- API de estado ----------------

        internal static ZNetView NView(Character c) =>
            !c ? null : NViewRef(c) is ZNetView z && z && z.IsValid() ? z : null;

        internal static bool IsDowned(Character c)
        {
            var z = NView(c);
            return z != null && z.GetZDO() is ZDO zdo && zdo.GetBool(KeyDown);
        }

        /// <summary>Hora de red en segundos (igual en todos los clientes y el servidor).</summary>
        internal static double Now()
        {
            var net = ZNet.instance;
            return net != null ? net.GetTimeSeconds() : Time.timeAsDouble;
        }

        /// <summary>Segundos restantes del estado de caído de <paramref name="p"/>.</summary>
        internal static double Remaining(Player p)
        {
            var z = NView(p);
            // Converts the stored milliseconds back to seconds. With no view this gives 0. With no
            // stored end time it gives a negative value.
            return z != null ? z.GetZDO().GetLong(KeyEnd, 0L) / 1000.0 - Now() : 0.0;
        }

        /// <summary>Daño ignorado sobre el personaje local (estado de caído + protección tras revivir).</summary>
        internal static bool IsProtected(Character c)
        {
            // Only the local player is ever protected here. Other players are covered by their own
            // clients.
            return c is Player p && p == Player.m_localPlayer && (IsDowned(p) || Time.time < GraceUntil);
        }

        // ---------------- Decidir si se cae o es muerte normal ----------------

        /// <summary>
        /// Decide si el jugador cae en vez de morir: hace falta más de un jugador conectado, y no
        /// se cae si todos los compañeros conectados están cargados y caídos o muertos.
        /// ModoPrueba anula ambas restricciones.
        /// </summary>
        internal static bool ShouldDown(Player p)
        {
            if (!Plugin.Enabled.Value) return false;
            var znet = ZNet.instance;
            if (znet == null) return false;
            // The player count includes the local player, so 1 or less means alone.
            if (!Plugin.TestMode.Value && znet.GetNrOfPlayers() <= 1) return false;
            // If every loaded teammate is already out, the player dies normally instead.
            if (!Plugin.TestMode.Value && AllLoadedAlliesOut(p, znet)) return false;
            return true;
        }

        /// <summary>Todos los compañeros de sesión cargados están caídos o muertos (y hay al menos uno).</summary>
        private static bool AllLoadedAlliesOut(Player p, ZNet znet)
        {
            int others = 0, alive = 0;
            foreach (var o in Player.GetAllPlayers())
            {
                if (!o || o == p) continue;
                others++;
                if (!o.IsDead() && !IsDowned(o)) alive++;
            }
            // "others" must match the connected count minus this player, so a teammate not loaded
            // here keeps the check false. With no others at all it is also false.
            return others > 0 && others == znet.GetNrOfPlayers() - 1 && alive == 0;
        }

        // ---------------- Estado de caído ----------------

        /// <summary>Intercepta muerte local: si corresponde, queda caído en vez de morir.</summary>
        internal static bool TryBeginDown(Player p)
        {
            try
            {
                var z = NView(p);
                if (z == null) return false;
                var zdo = z.GetZDO();
                zdo.Set(KeyDown, true);
                // For example, Now() = 200 s and 45 s gives an end time of 245000 ms.
                zdo.Set(KeyEnd, (long)((Now() + Plugin.DownedSeconds.Value) * 1000.0));
                // Keeps health above 0 so CheckDeath does not fire again. For example, max 100
                // gives 5 HP, and max 10 gives 0.5, which is raised to 1.
                p.SetHealth(Mathf.Max(1f, p.GetMaxHealth() * 0.05f));
                EnterPose(p);
                // Clears leftover hold timers so a hold from an earlier down cannot complete
                // instantly.
                _reviveHold = _giveUpHold = _noAllyTimer = 0f;
                Target = null;
                ReviveProgress = GiveUpProgress = 0f;
                Announce(Fmt(Plugin.TextFell.Value, p.GetPlayerName()));
                Plugin.Log.LogInfo($"{p.GetPlayerName()} ha caido ({Plugin.DownedSeconds.Value}s para ser revivido).");
                return true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("No se pudo iniciar el estado de caido, muere normal: " + e);
                // Undoes the partial down so the player is not left flagged or posed before the
                // normal death runs.
                try { SetFlag(p, false); } catch { }
                ExitPose(p);
                return false;
            }
        }

        /// <summary>Tumba al jugador anclándolo a un proxy en su posición actual, con la animación de cama.</summary>
        private static void EnterPose(Player p)
        {
            // Releases any current attachment before attaching to the proxy.
            if (p.IsAttached()) p.AttachStop();
            // Only one pose proxy exists at a time.
            if (_pose != null) UnityEngine.Object.Destroy(_pose);
            _pose = new GameObject("BR_DownedPose");
            _pose.transform.position = p.transform.position;
            // Keeps only yaw so the proxy stays level.
            _pose.transform.rotation = Quaternion.Euler(0f, p.transform.eulerAngles.y, 0f);
            var noCollider = new GameObject("BR_NoColliders"); // sin colliders: el cuerpo ya no choca
            noCollider.transform.SetParent(_pose.transform, false);
            p.AttachStart(_pose.transform, noCollider, hideWeapons: true, isBed: false, onShip: false,
                attachAnimation: "attach_bed", detachOffset: new Vector3(0f, 0.3f, 0f));
        }

        private static void ExitPose(Player p)
        {
            // A failing AttachStop must not stop the proxy from being destroyed.
            try { if (p != null && p.IsAttached()) p.AttachStop(); } catch { }
            if (_pose != null) UnityEngine.Object.Destroy(_pose);
            _pose = null;
        }

        private static void SetFlag(Player p, bool value)
        {
            var z = NView(p);
            if (z != null) z.GetZDO().Set(KeyDown, value);
        }

        /// <summary>Se levanta (vía del compañero, o vía tiempo agotado en "StandUp").</summary>
        internal static void Revive(Player p, string byName, bool lowHealth = false)
        {
            ExitPose(p);
            SetFlag(p, false);
            // Standing up on timeout uses a fixed 10%. For example, max 200 gives 20 HP, against
            // 70 HP at the default 35%.
            float pct = lowHealth ? 10f : Plugin.ReviveHealthPercent.Value;
            p.SetHealth(Mathf.Max(1f, p.GetMaxHealth() * pct / 100f));
            // Damage stays blocked through IsProtected until this moment.
            GraceUntil = Time.time + Plugin.GraceSeconds.Value;
            _reviveHold = _giveUpHold = 0f;
            GiveUpProgress = 0f;
            if (!string.IsNullOrEmpty(byName)) Toast(Fmt(Plugin.TextRevivedBy.Value, byName));
            Fx("vfx_HealthUpgrade", p.transform.position);
            Plugin.Log.LogInfo($"{p.GetPlayerName()} se ha levantado.");
        }

        /// <summary>Muerte de verdad (tiempo agotado o rendirse): lápida y tirada normal.</summary>
        private static void Die(Player p)
        {
            ExitPose(p);
            // The flag must be cleared first. While it is set, the CheckDeath prefix blocks the
            // death.
            SetFlag(p, false);
            // Lets the CheckDeath prefix pass. The finally block resets it, even on error, so
            // later deaths are intercepted again.
            AllowDeath = true;
            try
            {
                p.SetHealth(0f);
                CheckDeathMI.Invoke(p, null);       // Muerte normal por la vía del juego
                // Fallback in case the game's CheckDeath left the player alive.
                if (!p.IsDead()) p.OnDeath();       // Y aseguramos la muerte en este cliente
            }
            catch (Exception e) { Plugin.Log.LogError("Error al morir tras el tiempo de espera: " + e); }
            finally { AllowDeath = false; }
        }

        private static void Expire(Player p, bool forceDie)
        {
            // forceDie comes from giving up or having no allies left, and ignores the StandUp
            // setting.
            if (!forceDie && Plugin.OnTimeout.Value == TimeoutMode.StandUp)
                Revive(p, null, lowHealth: true);
            else
                Die(p);
        }

        // ---------------- Bucle por frame ----------------

        internal static void Tick()
        {
            var me = Player.m_localPlayer;
            if (me == null)
            {
                // With no local player, the proxy is dropped so it does not linger.
                if (_pose != null) { UnityEngine.Object.Destroy(_pose); _pose = null; }
                Target = null;
                return;
            }
            float dt = Time.deltaTime;
            // The cooldown keeps counting down in every state except having no local player.
            if (_reviveCooldown > 0f) _reviveCooldown -= dt;

            if (me.IsDead())
            {
                ExitPose(me);
                Target = null;
                return;
            }

            if (IsDowned(me)) TickDowned(me, dt);
            else TickRescuer(me, dt);
        }

        private static void TickDowned(Player me, float dt)
        {
            Target = null;
            ReviveProgress = 0f;

            // Re-ancla si el attach se perdió
            if (!me.IsAttached() && _pose != null) { try { EnterPose(me); } catch { } }
            if (_pose == null) { try { EnterPose(me); } catch { } }
            // Keeps the downed player at 1 HP or more so nothing can finish them.
            if (me.GetHealth() <= 0f) me.SetHealth(1f); // mantiene al caído con vida

            // Expiry is checked before input, so a timeout wins over a give-up in the same frame.
            if (Remaining(me) <= 0)
            {
                Expire(me, forceDie: false);
                return;
            }

            // Nadie que pueda ayudar y sin ModoPrueba -> acaba solo, sin esperar al contador
            if (!Plugin.TestMode.Value && ZNet.instance != null && AllLoadedAlliesOut(me, ZNet.instance))
            {
                // The condition must hold for 2.5 s in a row. Any frame with a helper resets the
                // timer.
                _noAllyTimer += dt;
                if (_noAllyTimer >= 2.5f) { Toast("Nadie puede ayudarte..."); Expire(me, forceDie: true); return; }
            }
            else _noAllyTimer = 0f;

            // Holds are reset while typing or in menus, so the key cannot complete through chat.
            if (TypingOrMenu()) { _giveUpHold = 0f; GiveUpProgress = 0f; return; }

            // Rendirse manteniendo la tecla
            if (Input.GetKey(Plugin.GiveUpKey.Value))
            {
                _giveUpHold += dt;
                // For example, 1 s held out of 2 s gives 0.5.
                GiveUpProgress = Mathf.Clamp01(_giveUpHold / Plugin.GiveUpHoldSeconds.Value);
                if (_giveUpHold >= Plugin.GiveUpHoldSeconds.Value) { Expire(me, forceDie: true); return; }
            }
            else { _giveUpHold = 0f; GiveUpProgress = 0f; }

            // ModoPrueba: te puedes revivir a ti mismo
            if (Plugin.TestMode.Value && Input.GetKey(Plugin.ReviveKey.Value))
            {
                _reviveHold += dt;
                if (_reviveHold >= Plugin.ReviveHoldSeconds.Value) Revive(me, me.GetPlayerName());
            }
            else _reviveHold = 0f;
        }

        private static void TickRescuer(Player me, float dt)
        {
            Target = null;
            ReviveProgress = 0f;
            GiveUpProgress = 0f;
            if (TypingOrMenu()) { _reviveHold = 0f; return; }

            Player best = null;
            // The range shrinks to each closer hit, so "best" ends as the nearest downed player
            // within range.
            float max = Plugin.ReviveRange.Value;
            foreach (var o in Player.GetAllPlayers())
            {
                if (!o || o == me || o.IsDead() || !IsDowned(o)) continue;
                float d = Vector3.Distance(me.transform.position, o.transform.position);
                if (d <= max) { max = d; best = o; }
            }
            Target = best;
            if (best == null) { _reviveHold = 0f; return; }
            // During the cooldown the target is still shown, but no hold accumulates.
            if (_reviveCooldown > 0f) return;

            if (Input.GetKey(Plugin.ReviveKey.Value))
            {
                _reviveHold += dt;
                float need = Plugin.ReviveHoldSeconds.Value;
                // A hold time of 0 means instant, and this avoids dividing by zero.
                ReviveProgress = need <= 0f ? 1f : Mathf.Clamp01(_reviveHold / need);
                if (_reviveHold >= need)
                {
                    SendRevive(best, me);
                    _reviveHold = 0f;
                    // Stops the held key from sending repeated revives right after one succeeds.
                    _reviveCooldown = 2.5f;
                    ReviveProgress = 0f;
                }
            }
            else _reviveHold = 0f;
        }

        private static void SendRevive(Player target, Player me)
        {
            var tz = NView(target);
            if (tz == null) return;
            // The callback registered in the Player Awake patch acts only on the client where the
            // target is the local player.
            tz.InvokeRPC(RpcRevive, me.GetPlayerName());
            Toast(Fmt(Plugin.TextReviving.Value, target.GetPlayerName()));
        }

        /// <summary>True si hay chat abierto, consola, menú o texto escribiéndose (no sabotear la tecla).</summary>
        internal static bool TypingOrMenu()
        {
            try
            {
                // Any failure returns false, so the keys are never blocked by an error here.
                return (Chat.instance != null && Chat.instance.HasFocus())
                       || Console.IsVisible() || Menu.IsVisible() || TextInput.IsVisible()
                       || InventoryGui.IsVisible();
            }
            catch { return false; }
        }

        // ---------------- Red (solo las dos RPC propias) ----------------

        /// <summary>Manda un texto a todos los jugadores mediante una RPC enrutada.</summary>
        internal static void Announce(string text)
        {
            try
            {
                if (ZRoutedRpc.instance != null)
                    ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcAnnounce, text);
            }
            catch (Exception e) { Plugin.Log.LogWarning("No se pudo avisar a los demas: " + e.Message); }
        }

        internal static void Toast(string text)
        {
            try
            {
                if (MessageHud.instance != null)
                    MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, text);
            }
            catch { }
        }

        private static void Fx(string prefab, Vector3 pos)
        {
            try
            {
                var p = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
                if (p != null) UnityEngine.Object.Instantiate(p, pos, Quaternion.identity);
            }
            catch { }
        }

        internal static string Fmt(string fmt, params object[] args)
        {
            // A null or empty template yields an empty string.
            if (string.IsNullOrEmpty(fmt)) return string.Empty;
            try { return string.Format(fmt, args); }
            catch (FormatException) { return fmt; } // plantilla sin marcadores válidos: se muestra tal cual
        }
    }

    // ========================================================================
    //  PARCHES HARMONY
    // ========================================================================

    [HarmonyPatch(typeof(Character), "CheckDeath")]
    internal static class CheckDeathPatch
    {
        static bool Prefix(Character __instance)
        {
            try
            {
                // Only the local player is handled. Each client decides for its own player.
                if (!(__instance is Player p) || p != Player.m_localPlayer) return true;
                if (Downed.IsDowned(p))
                {
                    // Already downed: blocks the death and restores health to 1.
                    if (p.GetHealth() <= 0f) p.SetHealth(1f);
                    return false; // ya está caído: nada de lápida
                }
                // Set only while Die runs, to let the real death through.
                if (Downed.AllowDeath) return true;
                // Intercepts only a living player whose health has reached 0 or less.
                if (p.GetHealth() > 0f || p.IsDead()) return true;
                if (!Downed.ShouldDown(p)) return true;
                // If starting the down fails, the original CheckDeath runs and the player dies
                // normally.
                return !Downed.TryBeginDown(p); // si no se pudo caer, muere normal
            }
            catch (Exception e) { Plugin.Log.LogError("CheckDeath: " + e); return true; }
        }
    }

    /// <summary>
    /// Returning false skips the original, so the hit is dropped while IsProtected is true.
    /// </summary>
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    internal static class RpcDamagePatch
    {
        // Daño recibido por red (RPC_Damage).
        static bool Prefix(Character __instance) => !Downed.IsProtected(__instance);
    }

    [HarmonyPatch(typeof(Character), "ApplyDamage")]
    internal static class ApplyDamagePatch
    {
        // Aplicación directa de daño en este cliente.
        static bool Prefix(Character __instance) => !Downed.IsProtected(__instance);
    }

    [HarmonyPatch(typeof(Player), "TakeInput")]
    internal static class TakeInputPatch
    {
        // Caído: sin entrada del jugador (movimiento, combate).
        static void Postfix(Player __instance, ref bool __result)
        {
            // Only ever turns true into false.
            if (__result && Downed.IsDowned(__instance)) __result = false;
        }
    }

    [HarmonyPatch(typeof(BaseAI), "IsEnemy", typeof(Character), typeof(Character))]
    internal static class IsEnemyPatch
    {
        // IA: nadie trata como enemigo al que está caído.
        static void Postfix(Character a, Character b, ref bool __result)
        {
            // If either side is downed, they are not treated as enemies.
            if (__result && (Downed.IsDowned(a) || Downed.IsDowned(b))) __result = false;
        }
    }

    [HarmonyPatch(typeof(Player), "Awake")]
    internal static class PlayerAwakePatch
    {
        static void Postfix(Player __instance)
        {
            try
            {
                var z = Downed.NView(__instance);
                if (z == null) return;
                z.Register<string>(Downed.RpcRevive, (sender, who) =>
                {
                    // The handler is registered on every player's view but acts only for the local
                    // player.
                    if (__instance != Player.m_localPlayer) return; // seguridad: solo si soy yo el caído
                    // Ignores a revive that arrives after the player is already up.
                    if (!Downed.IsDowned(__instance)) return;
                    Downed.Revive(__instance, who);
                });
            }
            catch (Exception e) { Plugin.Log.LogError("No se pudo registrar el RPC de revivir: " + e); }
        }
    }

    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class ZNetSceneAwakePatch
    {
        // Al cargar el mundo: escucha el aviso global para mostrarlo en todos los clientes.
        static void Postfix()
        {
            try
            {
                if (ZRoutedRpc.instance == null) return;
                ZRoutedRpc.instance.Register<string>(Downed.RpcAnnounce, (sender, text) =>
                {
                    if (MessageHud.instance != null)
                        MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft, text);
                });
            }
            catch (Exception e) { Plugin.Log.LogWarning("No se pudo registrar el aviso global: " + e.Message); }
        }
    }
}
