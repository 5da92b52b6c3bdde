/*
 * Shows one colour-coded button for each TipoGotita.Todas entry. Mostrar refreshes them: it picks
 * how many are visible, splits the row evenly among them and marks the selection.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace TaldaLia
{
    internal sealed class SelectorGotitasMovil
    {
        internal RectTransform Rect { get; }

        private readonly Button[] opciones = new Button[TipoGotita.Todas.Length];
        private readonly Text[] rotulos = new Text[TipoGotita.Todas.Length];

        internal SelectorGotitasMovil(RectTransform rect, EstiloMovil estilo, Action<TipoGotita> elegir)
        {
            Rect = rect;
            for (int i = 0; i < opciones.Length; i++)
            {
                // Declared inside the loop so each click lambda captures its own type.
                TipoGotita gota = TipoGotita.Todas[i];
                Button boton = estilo.Boton(rect, gota.Nombre, EstiloMovil.Elevado, (Color)gota.Color,
                    () => elegir(gota), 0f);
                Text texto = boton.GetComponentInChildren<Text>();
                DisposicionJuego.AjustarRotulo(texto, 19, 14);
                EstiloMovil.Zona(texto.rectTransform, Vector2.zero, Vector2.one,
                    new Vector2(4f, 3f), new Vector2(-4f, -3f));
                opciones[i] = boton;
                rotulos[i] = texto;
            }
        }

        internal void Mostrar(TipoGotita seleccionada, bool activo, bool ampliado)
        {
            // Only the first three types show unless ampliado. With three visible, index 1 spans
            // anchors 0.333–0.667, less a 3-by-2 inset.
            int visibles = ampliado ? opciones.Length : 3;
            for (int i = 0; i < opciones.Length; i++)
            {
                opciones[i].gameObject.SetActive(i < visibles);
                if (i >= visibles) continue;
                RectTransform rectOpcion = (RectTransform)opciones[i].transform;
                EstiloMovil.Zona(rectOpcion, new Vector2((float)i / visibles, 0f), new Vector2((float)(i + 1) / visibles, 1f),
                    new Vector2(3f, 2f), new Vector2(-3f, -2f));
                TipoGotita gota = TipoGotita.Todas[i];
                // The selected button swaps colours, filled with the type colour under a dark
                // label; the others show the reverse.
                opciones[i].image.color = gota == seleccionada ? (Color)gota.Color : EstiloMovil.Elevado;
                rotulos[i].color = gota == seleccionada ? EstiloMovil.Fondo : (Color)gota.Color;
                opciones[i].interactable = activo;
            }
        }
    }
}
