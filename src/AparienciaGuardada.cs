/*
 * Stores a single saved copy of the classroom appearance as JSON in PlayerPrefs under a fixed key.
 * Leer loads and parses that copy once and then serves the cached object. Guardar reduces a full
 * EstadoAula to policy, colour, equipped outfit and matching catalog items. Escribir writes the
 * result only when its JSON differs from what is already stored.
 */
using UnityEngine;

namespace TaldaLia
{
    internal static class AparienciaGuardada
    {
        private const string Clave = "TaldaLia.Apariencia.1";
        private static bool leida;
        private static string jsonActual;
        private static EstadoAula apariencia;

        internal static EstadoAula Leer()
        {
            // Only the first call reads PlayerPrefs. Later calls return the cached result, which
            // is null if the entry was missing or could not be parsed.
            if (leida) return apariencia;
            leida = true;
            jsonActual = PlayerPrefs.GetString(Clave, "");
            if (!string.IsNullOrEmpty(jsonActual))
            {
                // JsonUtility throws ArgumentException on malformed JSON, and that case counts as
                // having no saved appearance.
                try { apariencia = JsonUtility.FromJson<EstadoAula>(jsonActual); }
                catch (System.ArgumentException) { apariencia = null; }
            }
            return apariencia;
        }

        internal static void Guardar(EstadoAula estado)
        {
            if (estado?.perfil == null || estado.politica == null) return;
            // Loads jsonActual so that the first Escribir compares against the stored JSON rather
            // than against null.
            Leer();
            // If the profile is disabled or the classroom is inactive, the saved appearance is
            // erased.
            if (!estado.perfil.habilitado || !estado.politica.aula_activa)
            {
                Escribir(null);
                return;
            }
            PerfilAula perfil = estado.perfil;
            VestuarioAula vestuario = perfil.equipado;
            var articulos = new System.Collections.Generic.List<ArticuloTiendaAula>(3);
            if (vestuario != null && estado.catalogo != null)
            {
                // Keeps each catalog entry whose id equals the item equipped in the slot named by
                // its tipo. Only the id, tipo and look fields are copied. An entry with an
                // unrecognised tipo never matches, because De returns null for it.
                foreach (ArticuloTiendaAula articulo in estado.catalogo)
                    if (!string.IsNullOrEmpty(articulo?.id) && vestuario.De(articulo.tipo) == articulo.id)
                        articulos.Add(new ArticuloTiendaAula
                        {
                            id = articulo.id, tipo = articulo.tipo, color = articulo.color,
                            acento = articulo.acento, forro = articulo.forro,
                            estilo = articulo.estilo, patron = articulo.patron
                        });
            }
            Escribir(new EstadoAula
            {
                politica = new PoliticaAula
                {
                    aula_activa = true,
                    animaciones = estado.politica.animaciones
                },
                perfil = new PerfilAula
                {
                    color_id = perfil.color_id,
                    color_hex = perfil.color_hex,
                    color_efecto = perfil.color_efecto,
                    habilitado = true,
                    equipado = vestuario
                },
                catalogo = articulos.ToArray()
            });
        }

        private static void Escribir(EstadoAula nueva)
        {
            // Clearing becomes the empty string, which is also GetString's default. So clearing an
            // entry that does not exist writes nothing.
            string json = nueva == null ? "" : JsonUtility.ToJson(nueva);
            if (json == jsonActual) return;
            jsonActual = json;
            apariencia = nueva;
            if (nueva == null) PlayerPrefs.DeleteKey(Clave);
            else PlayerPrefs.SetString(Clave, json);
            PlayerPrefs.Save();
        }
    }
}
