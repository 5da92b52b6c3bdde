// Stand-in for Unity's UnityEngine.SceneManagement: extra scenes created in code, each with its own
// 2D physics world when asked for (LocalPhysicsMode.Physics2D), holding the roots moved into it.
using System;
using System.Collections.Generic;

namespace UnityEngine.SceneManagement
{
    [Flags]
    public enum LocalPhysicsMode { None = 0, Physics2D = 1, Physics3D = 2 }

    public struct CreateSceneParameters
    {
        public LocalPhysicsMode localPhysicsMode;
        public CreateSceneParameters(LocalPhysicsMode physicsMode) { localPhysicsMode = physicsMode; }
    }

    public struct Scene
    {
        internal int handle;

        internal Escena Datos => SceneManager.escenas.TryGetValue(handle, out Escena e) ? e : null;

        public bool isLoaded => Datos != null;
        public bool IsValid() => Datos != null;
    }

    // What the stand-in keeps of a scene: its roots and its private 2D world (or null).
    internal sealed class Escena
    {
        internal readonly List<GameObject> raices = new List<GameObject>();
        internal Mundo2D mundo;
    }

    public static class SceneManager
    {
        internal static readonly Dictionary<int, Escena> escenas = new Dictionary<int, Escena>();
        private static int ultimo;

        public static Scene CreateScene(string sceneName, CreateSceneParameters parameters)
        {
            var escena = new Escena();
            if ((parameters.localPhysicsMode & LocalPhysicsMode.Physics2D) != 0) escena.mundo = new Mundo2D(escena);
            escenas[++ultimo] = escena;
            return new Scene { handle = ultimo };
        }

        public static void MoveGameObjectToScene(GameObject go, Scene scene)
        {
            Escena destino = scene.Datos;
            if (go == null || destino == null) throw new ArgumentException("MoveGameObjectToScene: objeto o escena no válidos");
            foreach (Escena e in escenas.Values) e.raices.Remove(go);
            destino.raices.Add(go);
        }

        // Unity finishes the unload over the next frames; here the roots are destroyed (end of frame)
        // and the scene stops existing at once.
        public static AsyncOperation UnloadSceneAsync(Scene scene)
        {
            Escena escena = scene.Datos;
            if (escena == null) return null;
            escenas.Remove(scene.handle);
            foreach (GameObject raiz in escena.raices) if (raiz != null) Object.Destroy(raiz);
            escena.raices.Clear();
            return new AsyncOperation { hecho = true };
        }
    }
}
