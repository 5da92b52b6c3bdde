/*
 * Layout helpers that choose whether to show a side panel, size its width, and set up Text for
 * best-fit shrinking.
 */
using UnityEngine;
using UnityEngine.UI;

namespace TaldaLia
{
    internal static class DisposicionJuego
    {
        internal static bool UsarPanelLateral(Vector2 espacio)
        {
            // With 1280×720, 1280 ≥ 740 and 1280 ≥ 914.4, so this returns true, while 800×720
            // fails the ratio test.
            return espacio.x >= 740f && espacio.x >= espacio.y * 1.27f;
        }

        internal static float AnchoPanel(float ancho)
        {
            // A width of 1280 gives 371.2.
            return Mathf.Clamp(ancho * 0.29f, 288f, 408f);
        }

        internal static void AjustarRotulo(Text rotulo, int tamano, int minimo = 14)
        {
            rotulo.fontSize = tamano;
            rotulo.resizeTextMinSize = minimo;
            rotulo.resizeTextMaxSize = tamano;
            rotulo.resizeTextForBestFit = true;
            rotulo.verticalOverflow = VerticalWrapMode.Truncate;
        }
    }
}
