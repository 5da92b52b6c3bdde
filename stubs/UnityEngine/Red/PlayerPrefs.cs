// Stand-in for Unity's UnityEngine.PlayerPrefs: int and string values kept in a small JSON file,
// loaded on first use and rewritten on every change.
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace UnityEngine
{
    public static class PlayerPrefs
    {
        private static readonly object cerrojo = new object();
        private static string archivo = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TaldaLia", "PlayerPrefs.json");
        private static Dictionary<string, object> valores;

        /// <summary>The file behind the store; setting it drops the loaded values.</summary>
        internal static string Archivo
        {
            get { lock (cerrojo) return archivo; }
            set { lock (cerrojo) { archivo = value; valores = null; } }
        }

        public static int GetInt(string key)
        {
            lock (cerrojo) return Valores().TryGetValue(key, out object valor) && valor is int numero ? numero : 0;
        }

        public static void SetInt(string key, int value)
        {
            lock (cerrojo) { Valores()[key] = value; Escribir(); }
        }

        public static string GetString(string key, string defaultValue)
        {
            lock (cerrojo) return Valores().TryGetValue(key, out object valor) && valor is string texto ? texto : defaultValue;
        }

        public static void SetString(string key, string value)
        {
            lock (cerrojo) { Valores()[key] = value ?? ""; Escribir(); }
        }

        public static void DeleteKey(string key)
        {
            lock (cerrojo) if (Valores().Remove(key)) Escribir();
        }

        public static void Save()
        {
            lock (cerrojo) if (valores != null) Escribir();
        }

        private static Dictionary<string, object> Valores()
        {
            if (valores != null) return valores;
            valores = new Dictionary<string, object>();
            if (!File.Exists(archivo)) return valores;
            try
            {
                foreach (JProperty par in JObject.Parse(File.ReadAllText(archivo)).Properties())
                {
                    if (par.Value.Type == JTokenType.Integer) valores[par.Name] = (int)par.Value;
                    else if (par.Value.Type == JTokenType.String) valores[par.Name] = (string)par.Value;
                }
            }
            catch (JsonException) { } // an unreadable file counts as empty, as a fresh install
            return valores;
        }

        // Written to a side file first, so a crash never leaves half a file.
        private static void Escribir()
        {
            var objeto = new JObject();
            foreach (var par in valores) objeto[par.Key] = JToken.FromObject(par.Value);
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(archivo)));
            string temporal = archivo + ".tmp";
            File.WriteAllText(temporal, objeto.ToString(Formatting.None));
            File.Move(temporal, archivo, true);
        }
    }
}
