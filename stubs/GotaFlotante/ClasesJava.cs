// Stand-in for the two Java classes the floating droplet reaches through Unity's Android bridge:
// Unity's com.unity3d.player.UnityPlayer (currentActivity) and the app's overlay service class.
using UnityEngine;

namespace GotaFlotante
{
    internal sealed class ClaseUnityPlayer : IClaseJava
    {
        public object LlamarEstatico(string metodo, object[] argumentos) =>
            throw new AndroidJavaException("java.lang.NoSuchMethodError: " + metodo);

        // The activity is only handed back to the overlay service, so a plain object of this class serves.
        public object LeerEstatico(string campo) => campo == "currentActivity"
            ? new AndroidJavaObject(Servicio.UnityPlayer)
            : throw new AndroidJavaException("java.lang.NoSuchFieldError: " + campo);
    }

    /// <summary>The calls GotitaFlotanteAndroid makes, with the activity first where it passes one.</summary>
    internal sealed class ClaseGotaFlotante : IClaseJava
    {
        public object LlamarEstatico(string metodo, object[] a)
        {
            switch (metodo, a.Length)
            {
                case ("tienePermiso", 1): return Servicio.TienePermiso();
                case ("solicitarPermiso", 1): return Servicio.SolicitarPermiso();
                case ("mostrar", 4): return Servicio.Mostrar((string)a[1], (string)a[2], (string)a[3]);
                case ("visible", 0): return Servicio.Visible;
                case ("ocultar", 1): Servicio.Ocultar(); return null;
                case ("animacionesPermitidas", 0): return Servicio.AnimacionesPermitidas();
                default: throw new AndroidJavaException("java.lang.NoSuchMethodError: " + metodo);
            }
        }

        public object LeerEstatico(string campo) =>
            throw new AndroidJavaException("java.lang.NoSuchFieldError: " + campo);
    }
}
