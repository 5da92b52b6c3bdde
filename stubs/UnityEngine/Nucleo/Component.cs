// Stand-in for Unity's Component, Behaviour and MonoBehaviour: owner links, component queries,
// the enabled flag and coroutines.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Component : Object
    {
        private readonly GameObject dueno;

        protected Component()
        {
            // AddComponent sets the owner before running the constructor, so field initialisers
            // of scripts can already reach gameObject and transform.
            dueno = GameObject.construyendo;
        }

        public GameObject gameObject => dueno;
        public Transform transform => dueno.transform;
        public new string name { get => dueno.name; set => dueno.name = value; }

        public T GetComponent<T>() => dueno.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => dueno.GetComponentInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => dueno.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        private bool habilitado = true;

        public bool enabled
        {
            get => habilitado;
            set
            {
                if (habilitado == value) return;
                habilitado = value;
                if (this is MonoBehaviour script) Reproductor.CambioHabilitado(script);
            }
        }

        public bool isActiveAndEnabled => habilitado && !destruido && gameObject != null && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        // Lifecycle state kept by the player: Awake ran, OnEnable ran without a matching OnDisable.
        internal bool despierto;
        internal bool activo;

        public Coroutine StartCoroutine(IEnumerator rutina)
        {
            if (rutina == null) throw new NullReferenceException("StartCoroutine con una rutina nula");
            // Unity logs an error and starts nothing on an inactive object.
            if (!isActiveAndEnabled) return null;
            return Corrutinas.Iniciar(this, rutina);
        }

        public void StopCoroutine(Coroutine rutina) => Corrutinas.Detener(rutina);
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public readonly Type m_Type0;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DisallowMultipleComponent : Attribute { }

    public enum RuntimeInitializeLoadType { AfterSceneLoad, BeforeSceneLoad }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        public RuntimeInitializeLoadType loadType { get; }
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType tipo) { loadType = tipo; }
    }
}
