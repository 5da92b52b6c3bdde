// Stand-in for Unity's GameObject: component container, active flag and hierarchy queries.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        [ThreadStatic] internal static GameObject construyendo;

        internal readonly List<Component> componentes = new List<Component>();
        private Transform transformada;
        private bool activoPropio = true;

        public GameObject(string name) : this(name, Type.EmptyTypes) { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            bool rect = Array.IndexOf(components, typeof(RectTransform)) >= 0;
            transformada = (Transform)Crear(rect ? typeof(RectTransform) : typeof(Transform));
            componentes.Add(transformada);
            Reproductor.Registrar(this);
            foreach (Type tipo in components)
                if (tipo != typeof(RectTransform) && tipo != typeof(Transform)) AddComponent(tipo);
        }

        public Transform transform => transformada;
        public int layer { get; set; }
        public bool activeSelf => activoPropio;

        public bool activeInHierarchy
        {
            get
            {
                if (destruido) return false;
                for (Transform t = transformada; t != null; t = t.parent)
                    if (!t.gameObject.activoPropio) return false;
                return true;
            }
        }

        public void SetActive(bool value)
        {
            if (activoPropio == value) return;
            bool antes = activeInHierarchy;
            activoPropio = value;
            if (antes != activeInHierarchy) Reproductor.CambioActividad(this, !antes);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type tipo)
        {
            foreach (RequireComponent requisito in tipo.GetCustomAttributes<RequireComponent>(true))
            {
                Type necesario = requisito.m_Type0;
                if (necesario == null || BuscarPropio(necesario) != null) continue;
                if (necesario == typeof(RectTransform)) { HacerRect(); continue; }
                if (!necesario.IsAbstract) AddComponent(necesario);
            }
            if (tipo == typeof(RectTransform)) { HacerRect(); return transformada; }
            Component nuevo = Crear(tipo);
            componentes.Add(nuevo);
            if (nuevo is MonoBehaviour script) Reproductor.Agregado(script);
            return nuevo;
        }

        private Component Crear(Type tipo)
        {
            GameObject anterior = construyendo;
            construyendo = this;
            try { return (Component)Activator.CreateInstance(tipo, true); }
            catch (TargetInvocationException e) when (e.InnerException != null)
            { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw(); throw; }
            finally { construyendo = anterior; }
        }

        // Unity swaps the Transform for a RectTransform when a UI component needs one.
        private void HacerRect()
        {
            if (transformada is RectTransform) return;
            Transform viejo = transformada;
            var nuevo = (RectTransform)Crear(typeof(RectTransform));
            nuevo.Reemplazar(viejo);
            componentes[componentes.IndexOf(viejo)] = nuevo;
            transformada = nuevo;
        }

        private object BuscarPropio(Type tipo)
        {
            foreach (Component c in componentes)
                if (!c.destruido && tipo.IsInstanceOfType(c)) return c;
            return null;
        }

        public T GetComponent<T>() => (T)BuscarPropio(typeof(T));

        public T GetComponentInParent<T>()
        {
            for (Transform t = transformada; t != null; t = t.parent)
            {
                if (!t.gameObject.activeInHierarchy) continue;
                object c = t.gameObject.BuscarPropio(typeof(T));
                if (c != null) return (T)c;
            }
            return default;
        }

        // Depth first, the object itself first; inactive objects are skipped unless asked for, as
        // Unity does.
        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            if (!includeInactive && !activeInHierarchy) return default;
            object propio = BuscarPropio(typeof(T));
            if (propio != null) return (T)propio;
            foreach (Transform hijo in transformada.hijos)
            {
                T encontrado = hijo.gameObject.GetComponentInChildren<T>(includeInactive);
                if (encontrado != null) return encontrado;
            }
            return default;
        }

        public T[] GetComponentsInChildren<T>()
        {
            var lista = new List<T>();
            Recoger(lista);
            return lista.ToArray();
        }

        private void Recoger<T>(List<T> lista)
        {
            if (!activeInHierarchy) return;
            foreach (Component c in componentes) if (!c.destruido && c is T t) lista.Add(t);
            foreach (Transform hijo in transformada.hijos) hijo.gameObject.Recoger(lista);
        }
    }
}
