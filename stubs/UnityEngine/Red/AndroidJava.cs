// Stand-in for Unity's Android bridge (AndroidJavaObject, AndroidJavaClass, AndroidJavaException):
// there is no Java VM here, so every class resolves through PuenteJava and fails unless a C#
// handler is registered for it.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>A C# stand-in for one Java class: its static methods and fields.</summary>
    internal interface IClaseJava
    {
        object LlamarEstatico(string metodo, object[] argumentos);
        object LeerEstatico(string campo);
    }

    /// <summary>The one place where a Java class is resolved: Java class name to handler.</summary>
    internal static class PuenteJava
    {
        internal static readonly Dictionary<string, IClaseJava> Clases = new Dictionary<string, IClaseJava>();

        internal static IClaseJava Resolver(string clase)
        {
            lock (Clases)
                if (clase != null && Clases.TryGetValue(clase, out IClaseJava manejador)) return manejador;
            throw new AndroidJavaException("java.lang.ClassNotFoundException: " + clase);
        }
    }

    public class AndroidJavaObject : IDisposable
    {
        internal readonly IClaseJava manejador;

        internal AndroidJavaObject(string clase) { manejador = PuenteJava.Resolver(clase); }

        public T CallStatic<T>(string methodName, params object[] args) =>
            (T)manejador.LlamarEstatico(methodName, args ?? Array.Empty<object>());

        public void CallStatic(string methodName, params object[] args) =>
            manejador.LlamarEstatico(methodName, args ?? Array.Empty<object>());

        public T GetStatic<T>(string fieldName) => (T)manejador.LeerEstatico(fieldName);

        public void Dispose() { }
    }

    public class AndroidJavaClass : AndroidJavaObject
    {
        public AndroidJavaClass(string className) : base(className) { }
    }

    public sealed class AndroidJavaException : Exception
    {
        internal AndroidJavaException(string message) : base(message) { }
    }
}
