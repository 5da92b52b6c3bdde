// Stand-in for Unity's coroutine scheduler: Coroutine handles, nested iterators and async
// operations, resumed once per frame after Update.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour dueno;
        internal readonly Stack<IEnumerator> pila = new Stack<IEnumerator>();
        internal object espera;
        internal bool terminada;
        // A nested iterator that ended hands control back to its parent on the next frame.
        internal bool reanudarLuego;

        internal Coroutine(MonoBehaviour dueno) { this.dueno = dueno; }
    }

    public class AsyncOperation : YieldInstruction
    {
        internal volatile bool hecho;
        public bool isDone => hecho;
    }

    internal static class Corrutinas
    {
        private static readonly List<Coroutine> vivas = new List<Coroutine>();

        internal static Coroutine Iniciar(MonoBehaviour dueno, IEnumerator rutina)
        {
            var corrutina = new Coroutine(dueno);
            corrutina.pila.Push(rutina);
            vivas.Add(corrutina);
            Avanzar(corrutina);
            return corrutina;
        }

        internal static void Detener(Coroutine corrutina)
        {
            if (corrutina == null) return;
            corrutina.terminada = true;
            vivas.Remove(corrutina);
        }

        internal static void DetenerDe(MonoBehaviour dueno)
        {
            foreach (Coroutine c in vivas.ToArray()) if (c.dueno == (object)dueno) Detener(c);
        }

        internal static void Reiniciar() => vivas.Clear();

        // Runs the top iterator until it waits on something.
        private static void Avanzar(Coroutine c)
        {
            while (!c.terminada)
            {
                IEnumerator arriba = c.pila.Peek();
                bool sigue;
                // Unity logs a coroutine's exception and ends that coroutine.
                try { sigue = arriba.MoveNext(); }
                catch (System.Exception error) { Debug.LogException(error); Detener(c); return; }
                if (!sigue)
                {
                    c.pila.Pop();
                    if (c.pila.Count == 0) { Detener(c); return; }
                    c.reanudarLuego = true;
                    return;
                }
                if (c.terminada) return;
                object actual = arriba.Current;
                if (actual is IEnumerator anidada) { c.pila.Push(anidada); continue; }
                c.espera = actual;
                return;
            }
        }

        internal static void Reanudar()
        {
            foreach (Coroutine c in vivas.ToArray())
            {
                if (c.terminada) continue;
                if (c.dueno == null) { Detener(c); continue; }
                if (!c.dueno.gameObject.activeInHierarchy) continue;
                if (c.reanudarLuego) { c.reanudarLuego = false; Avanzar(c); continue; }
                object espera = c.espera;
                if (espera is AsyncOperation operacion && !operacion.isDone) continue;
                c.espera = null;
                Avanzar(c);
            }
        }
    }
}
