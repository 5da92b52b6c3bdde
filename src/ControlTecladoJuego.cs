/*
 * Turns WASD and arrow keys into gameplay axis values, and returns zero whenever the window lacks
 * focus or a focused InputField holds the selection, so typing never moves anything. Direccion
 * combines both axes, while Horizontal reads only the left and right keys.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TaldaLia
{
    internal static class ControlTecladoJuego
    {
        internal static bool PuedeLeer
        {
            get
            {
                if (!Application.isFocused) return false;
                GameObject activo = EventSystem.current?.currentSelectedGameObject;
                InputField campo = activo == null ? null : activo.GetComponentInParent<InputField>();
                // The field is null when nothing is selected or the selection sits outside any
                // InputField, and then keys are read.
                return campo == null || !campo.isFocused;
            }
        }

        internal static Vector2 Direccion()
        {
            if (!PuedeLeer) return Vector2.zero;
            Vector2 direccion = new Vector2(EjeHorizontal(), Eje(KeyCode.W, KeyCode.UpArrow, KeyCode.S, KeyCode.DownArrow));
            // Pressing D and W gives (1, 1) with length about 1.414, which is clamped to about
            // (0.707, 0.707) so diagonals are not faster.
            return Vector2.ClampMagnitude(direccion, 1f);
        }

        internal static float Horizontal()
        {
            return PuedeLeer ? EjeHorizontal() : 0f;
        }

        private static float EjeHorizontal()
        {
            return Eje(KeyCode.D, KeyCode.RightArrow, KeyCode.A, KeyCode.LeftArrow);
        }

        private static int Eje(KeyCode positiva, KeyCode flechaPositiva, KeyCode negativa, KeyCode flechaNegativa)
        {
            bool positivaPulsada = Input.GetKey(positiva) || Input.GetKey(flechaPositiva);
            bool negativaPulsada = Input.GetKey(negativa) || Input.GetKey(flechaNegativa);
            // Holding both opposite keys cancels out to 0.
            return (positivaPulsada ? 1 : 0) - (negativaPulsada ? 1 : 0);
        }
    }
}
