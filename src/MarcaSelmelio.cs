/*
 * Puts the logo image on an existing zone, picking the light-background or dark-background sprite,
 * keeping its aspect and letting clicks pass through.
 */
using UnityEngine;
using UnityEngine.UI;

namespace TaldaLia
{
    internal static class MarcaSelmelio
    {
        internal static void Montar(RectTransform zona, bool fondoClaro = false)
        {
            var imagen = zona.gameObject.AddComponent<Image>();
            imagen.sprite = Resources.Load<Sprite>(fondoClaro ? "TaldaLia/selmelio_logo_claro" : "TaldaLia/selmelio_logo_oscuro");
            imagen.preserveAspect = true;
            imagen.raycastTarget = false;
        }
    }
}
