/*
 * Defines the classroom data model as [Serializable] classes with public snake_case fields that
 * name their JSON keys. EstadoAula is the root. It holds policy flags, the player profile, tutor
 * questions, challenges, matches, shop catalog and colours, plus scalar result fields such as
 * mensaje, correcta and puntos_ganados. Each PartidaAula carries one optional state object per
 * game type. DueloAula supplies the turn, score and player fields shared by the trail, race and
 * combat games. The basketball and table games declare their own fields instead.
 * AparienciaGuardada saves only politica, perfil and catalogo of an EstadoAula.
 */
using System;
using Newtonsoft.Json.Linq;

namespace TaldaLia
{
    [Serializable]
    public sealed class EstadoAula
    {
        /// <summary>
        /// AparienciaGuardada.Guardar treats a null politica or perfil as nothing to save.
        /// </summary>
        public PoliticaAula politica;
        public PerfilAula perfil;
        public ConsultaTutorAula[] preguntas;
        public RetoAula[] retos;
        public PartidaAula[] partidas;
        /// <summary>
        /// In the copy saved by AparienciaGuardada, this holds only the equipped items, reduced to
        /// their id, tipo and look fields.
        /// </summary>
        public ArticuloTiendaAula[] catalogo;
        public ColorAula[] colores_disponibles;
        public ColeccionTiendaAula tienda;
        public string[] juegos_red;
        public bool combate_con_mana;
        public bool combate_ampliado;
        public bool registro_nombre;
        public string mensaje;
        public string pista;
        public string partida_id;
        public bool correcta;
        public int puntos_ganados;
        public int experiencia_ganada;
    }

    [Serializable]
    public sealed class PoliticaAula
    {
        public bool aula_activa;
        public bool entregas;
        public bool consultas;
        public bool juegos;
        public bool multijugador;
        public bool pausa_juegos;
        public bool retos;
        public bool animaciones;
        public bool tienda;
    }

    [Serializable]
    public sealed class ConsultaTutorAula
    {
        public string id;
        public string tipo;
        public string pregunta;
        public string estado;
        /// <summary>
        /// A Newtonsoft JToken, so the answer can be any JSON shape rather than a fixed class.
        /// </summary>
        public JToken respuesta;
    }

    [Serializable]
    internal sealed class TrabajoTutorAula
    {
        public string id;
        public string estado;
        public string error;
        public ResultadoTutorAula resultado;
    }

    [Serializable]
    internal sealed class ResultadoTutorAula
    {
        public string pregunta;
        public string resumen;
        public string explicacion;
        public string respuesta;
        public string[] pasos;
        public EjemploTutorAula[] ejemplos;
        public string moderacion;
        public string pregunta_id;
    }

    [Serializable]
    internal sealed class EjemploTutorAula
    {
        public string codigo;
        public string explicacion;
    }

    [Serializable]
    public sealed class PerfilAula
    {
        public bool habilitado;
        public string alias;
        public bool nombre_registrado;
        public bool selmelio_vinculado;
        public string color_hex;
        public string color_id;
        public string color_efecto;
        public string[] comprados;
        public VestuarioAula equipado;
        public string id_publico;
        public int puntos;
        /// <summary>
        /// Nullable, so an absent coin count stays distinct from zero coins.
        /// </summary>
        public int? monedas;
        /// <summary>
        /// Falls back to puntos only when monedas is null. With monedas null and puntos 40, the
        /// result is 40. With monedas 0 and puntos 40, the result is 0.
        /// </summary>
        internal int SaldoMonedas => monedas ?? puntos;
        public int nivel;
        public int nivel_acceso;
        public int experiencia;
    }

    [Serializable]
    public sealed class VestuarioAula
    {
        public string capa;
        public string lentes;
        public string bigote;

        /// <summary>
        /// Maps a tipo string to its outfit slot using exact, case-sensitive comparison. Null or
        /// any other tipo returns null. AparienciaGuardada relies on this to skip catalog entries
        /// that fit no slot.
        /// </summary>
        internal string De(string tipo)
        {
            switch (tipo)
            {
                case "capa":
                    return capa;
                case "lentes":
                    return lentes;
                case "bigote":
                    return bigote;
                default:
                    return null;
            }
        }
    }

    [Serializable]
    public sealed class ArticuloTiendaAula
    {
        public string id;
        public string nombre;
        /// <summary>
        /// Only "capa", "lentes" and "bigote" are recognised by VestuarioAula.De.
        /// </summary>
        public string tipo;
        public string color;
        public string acento;
        public string forro;
        public string estilo;
        public string patron;
        public string descripcion;
        public string efecto;
        public int precio;
        public int nivel_minimo;
        public bool disponible;
        public bool adquirido;
        public bool fuera_temporada;
    }

    [Serializable]
    public sealed class ColorAula
    {
        public string id;
        public string nombre;
        public string color;
        public string efecto;
    }

    [Serializable]
    public sealed class ColeccionTiendaAula
    {
        public int edicion;
        public long renueva_en;
        public string[] ofertas;
    }

    [Serializable]
    public sealed class RetoAula
    {
        public string id;
        public string titulo;
        public string pregunta;
        public string tipo;
        public string area;
        public string categoria;
        public string fecha;
        public string pista;
        public string[] opciones;
        public int nivel;
        public int puntos;
        public int? monedas;
        /// <summary>
        /// Uses the same fallback as PerfilAula.SaldoMonedas: monedas when it is present, otherwise
        /// puntos.
        /// </summary>
        internal int PremioMonedas => monedas ?? puntos;
        public int experiencia;
        public int intentos_restantes;
        public bool diario;
        public bool resuelto;
        public bool perdido;
        public bool bloqueado;
        public bool pista_disponible;
    }

    [Serializable]
    public sealed class PartidaAula
    {
        public string id;
        public string tipo;
        public bool combate_con_mana;
        public bool combate_ampliado;
        public string tipo_gota_local;
        public string estado;
        public int participantes;
        public int jugador_local;
        public bool unido;
        public bool pausada;
        public BasquetAula basquet;
        public DueloEstelasAula duelo;
        public CombateAula combate;
        public CarreraAula carrera;
        public MesaAula mesa;
    }

    /// <summary>
    /// Abstract base whose fields the trail, race and combat state classes inherit. Those classes
    /// add only their board or combat details.
    /// </summary>
    [Serializable]
    public abstract class DueloAula
    {
        public string tipo;
        public string fase;
        public string turno_id;
        /// <summary>
        /// Nullable, so "no value" stays distinguishable from 0.
        /// </summary>
        public int? ganador;
        public int ronda;
        public int movimientos;
        public bool[] listos;
        public int[] puntuaciones;
        public JugadorBasquet[] jugadores;
    }

    [Serializable]
    public sealed class DueloEstelasAula : DueloAula
    {
        public int ancho;
        public int alto;
        /// <summary>
        /// Jagged array: each inner array is a separate integer list.
        /// </summary>
        public int[][] cabezas;
        public int[] celdas;
        public UltimaEstelaAula ultima;
    }

    [Serializable]
    public sealed class CarreraAula : DueloAula
    {
        public int ancho;
        public int alto;
        public int tic;
        public int espera_ms;
        public int paso_ms;
        public bool regla_choque_propio;
        /// <summary>
        /// Three levels of nesting: an outer list whose items are lists of integer arrays.
        /// </summary>
        public int[][][] cuerpos;
        public int[][] manzanas;
        public bool[] choques;
        public string[] direcciones;
    }

    /// <summary>
    /// Bundles one match with the policy and profile. It has the same fields as VistaMesaAula.
    /// </summary>
    [Serializable]
    public sealed class VistaCarreraAula
    {
        public PartidaAula partida;
        public PoliticaAula politica;
        public PerfilAula perfil;
    }

    [Serializable]
    public sealed class CombateAula : DueloAula
    {
        public int[] vida;
        public int vida_max;
        public int acciones_disponibles;
        public int[] mana;
        public int mana_max;
        public string[] tipos_gota;
        public int max_rondas;
        /// <summary>
        /// This class's own ultima type is RondaCombateAula, which holds per-round action, damage,
        /// mana, healing, knockback and drain arrays.
        /// </summary>
        public RondaCombateAula ultima;
    }

    [Serializable]
    public sealed class RondaCombateAula
    {
        public int ronda;
        public string[] acciones;
        public int[] danos;
        public int[] mana_delta;
        public int[] curas;
        public int[] retrocesos;
        public int[] mana_drenado;
    }

    [Serializable]
    public sealed class UltimaEstelaAula
    {
        public bool[] choques;
        public int[][] destinos;
        public int ronda;
    }

    /// <summary>
    /// Does not derive from DueloAula, so it declares its own turno_id, fase, puntuaciones and
    /// jugadores.
    /// </summary>
    [Serializable]
    public sealed class BasquetAula
    {
        public GeometriaBasquet geometria;
        public string turno_id;
        public string fase;
        public int turno;
        public int tiros;
        public int max_tiros;
        public int viento;
        public int[] puntuaciones;
        public bool pausada;
        public VueloBasquet vuelo;
        public VueloBasquet ultimo_tiro;
        public JugadorBasquet[] jugadores;
        /// <summary>
        /// A double rather than a float, unlike the geometry and flight values.
        /// </summary>
        public double reloj_servidor;
        public int version;
    }

    [Serializable]
    public sealed class GeometriaBasquet
    {
        public float ancho;
        public float alto;
        public float gravedad;
        public float radio;
        public float suelo;
        public string proyectil;
        public PlataformaBasquet[] plataformas;
        /// <summary>
        /// origenes and aros are separate arrays of points and hoops. AroBasquet adds a width and
        /// an integer side.
        /// </summary>
        public PuntoBasquet[] origenes;
        public AroBasquet[] aros;
    }

    [Serializable]
    public sealed class PlataformaBasquet
    {
        public float x;
        public float y;
        public float ancho;
        public float alto;
    }

    [Serializable]
    public sealed class PuntoBasquet
    {
        public float x;
        public float y;
    }

    [Serializable]
    public sealed class AroBasquet
    {
        public float x;
        public float y;
        public float ancho;
        public int lado;
    }

    [Serializable]
    public sealed class MuestraBasquet
    {
        public float t;
        public float x;
        public float y;
    }

    /// <summary>
    /// muestras holds samples of a trajectory, each with a time t and a position x, y. duracion and
    /// transcurrido are stored next to it as plain floats.
    /// </summary>
    [Serializable]
    public sealed class VueloBasquet
    {
        public MuestraBasquet[] muestras;
        public float duracion;
        public float transcurrido;
        public int jugador;
        public int puntos;
        public bool enceste;
    }

    [Serializable]
    public sealed class JugadorBasquet
    {
        public string nombre;
        public AparienciaBasquet apariencia;
    }

    [Serializable]
    public sealed class AparienciaBasquet
    {
        public string color_hex;
    }

    /// <summary>
    /// Like BasquetAula, this class stands alone rather than deriving from DueloAula. Its ganador
    /// is also nullable.
    /// </summary>
    [Serializable]
    public sealed class MesaAula
    {
        public string tipo;
        public string fase;
        public int? ganador;
        public int tic;
        public float ancho;
        public float alto;
        public float paso_ms;
        public int espera_ms;
        public ObjetoMesaAula disco;
        public ObjetoMesaAula[] mazos;
        public int[] puntuaciones;
        public float radio_disco;
        public float radio_mazo;
        public float porteria;
        public int meta;
        /// <summary>
        /// Obstacles reuse ObjetoMesaAula, so each one also carries velocity fields and its own
        /// radio.
        /// </summary>
        public ObjetoMesaAula[] obstaculos;
    }

    [Serializable]
    public sealed class ObjetoMesaAula
    {
        public float x;
        public float y;
        public float vx;
        public float vy;
        public float radio;
    }

    /// <summary>
    /// Internal, unlike the public VistaCarreraAula, but with the same three fields.
    /// </summary>
    [Serializable]
    internal sealed class VistaMesaAula
    {
        public PartidaAula partida;
        public PoliticaAula politica;
        public PerfilAula perfil;
    }
}
