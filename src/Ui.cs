using UnityEngine;

namespace DownedRevive
{
    /// <summary>
    /// HUD drawn from Plugin.OnGUI: the downed player's title, countdown and give-up prompt, the
    /// rescuer's revive prompt, and the markers over downed teammates.
    /// </summary>
    internal static class Ui
    {
        private static readonly GUIStyle Title = new GUIStyle { fontSize = 40, alignment = TextAnchor.MiddleCenter };
        private static readonly GUIStyle Text = new GUIStyle { fontSize = 20, alignment = TextAnchor.MiddleCenter };

        internal static void Draw()
        {
            var me = Player.m_localPlayer;
            // Con el mod apagado o sin jugador local no se pinta nada.
            if (!Plugin.Enabled.Value || me == null) return;

            if (Downed.IsDowned(me))
            {
                Line(0.3f, Plugin.TextDowned.Value, Title);
                // Segundos restantes redondeados hacia arriba: 44.2 s se muestra como 45.
                Line(0.37f, Mathf.CeilToInt((float)Downed.Remaining(me)) + "s", Text);
                Line(0.75f, Downed.Fmt(Plugin.TextGiveUp.Value, Plugin.GiveUpKey.Value), Text);
                if (Downed.GiveUpProgress > 0f) Line(0.79f, Percent(Downed.GiveUpProgress), Text);
            }
            else if (Downed.Target != null)
            {
                Line(0.75f, Downed.Fmt(Plugin.TextRevivePrompt.Value, Plugin.ReviveKey.Value, Downed.Target.GetPlayerName()), Text);
                if (Downed.ReviveProgress > 0f) Line(0.79f, Percent(Downed.ReviveProgress), Text);
            }

            if (Plugin.ShowMarkers.Value) DrawMarkers(me);
        }

        /// <summary>Marcador sobre cada compañero caído: nombre, segundos restantes y distancia.</summary>
        private static void DrawMarkers(Player me)
        {
            var cam = Camera.main;
            if (cam == null) return;
            foreach (var o in Player.GetAllPlayers())
            {
                if (!o || o == me || o.IsDead() || !Downed.IsDowned(o)) continue;
                // Un poco por encima de la cabeza; detrás de la cámara no se pinta.
                var sp = cam.WorldToScreenPoint(o.transform.position + Vector3.up * 2f);
                if (sp.z <= 0f) continue;
                int metres = Mathf.RoundToInt(Vector3.Distance(me.transform.position, o.transform.position));
                // La pantalla cuenta la y desde abajo y la GUI desde arriba.
                GUI.Label(new Rect(sp.x - 200f, Screen.height - sp.y - 15f, 400f, 30f),
                    Downed.Fmt(Plugin.TextMarker.Value, o.GetPlayerName(), Mathf.CeilToInt((float)Downed.Remaining(o)), metres), Text);
            }
        }

        /// <summary>A centred line at <paramref name="height"/> (fraction of the screen height from the top).</summary>
        private static void Line(float height, string text, GUIStyle style) =>
            GUI.Label(new Rect(0f, Screen.height * height, Screen.width, 50f), text, style);

        private static string Percent(float progress) => Mathf.RoundToInt(progress * 100f) + "%";
    }
}
