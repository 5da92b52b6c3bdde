/*
 * Draws a background graphic from a TableroEstelas without taking clicks. Configurar stores the
 * board and an optional texture and marks the graphic dirty, so OnPopulateMesh rebuilds the mesh
 * as vegetation when a texture is set, otherwise as terrain.
 */
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace TaldaLia
{
    /// <summary>
    /// Superficie de fondo que no participa en raycast, de modo que no compite
    /// con tarjetas, selectores ni controles.
    /// </summary>
    [RequireComponent(typeof(CanvasRenderer))]
    sealed class FondoEstelas : MaskableGraphic
    {
        TableroEstelas tablero;
        Texture2D vegetacion;

        /// <summary>
        /// With no vegetation texture, the default graphic texture is used.
        /// </summary>
        public override Texture mainTexture => vegetacion ? vegetacion : base.mainTexture;

        internal void Configurar(TableroEstelas origen, Texture2D textura = null)
        {
            tablero = origen;
            vegetacion = textura;
            raycastTarget = false;
            SetAllDirty();
        }

        protected override void OnPopulateMesh(VertexHelper malla)
        {
            malla.Clear();
            // With no board, or a rect under one unit wide or tall, the cleared mesh is left
            // empty.
            if (!tablero || rectTransform.rect.width < 1
                || rectTransform.rect.height < 1) return;
            if (vegetacion) tablero.DibujarVegetacion(malla, rectTransform.rect);
            else tablero.DibujarTerreno(malla, rectTransform.rect);
        }
    }
}
