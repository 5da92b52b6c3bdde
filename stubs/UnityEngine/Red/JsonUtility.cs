// Stand-in for Unity's UnityEngine.JsonUtility: Unity's serializer rules (public instance fields of
// [Serializable] types, base fields first, no nulls) over Newtonsoft's reader.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace UnityEngine
{
    public static class JsonUtility
    {
        // Unity stops nesting serialised classes at this depth.
        private const int ProfundidadMaxima = 10;

        public static string ToJson(object obj)
        {
            if (obj == null) return "";
            var texto = new StringBuilder();
            EscribirObjeto(texto, obj, obj.GetType(), 0);
            return texto.ToString();
        }

        public static T FromJson<T>(string json)
        {
            if (json == null) throw new ArgumentNullException(nameof(json));
            JToken raiz;
            try
            {
                using (var lector = new JsonTextReader(new StringReader(json))
                    { DateParseHandling = DateParseHandling.None, FloatParseHandling = FloatParseHandling.Double })
                {
                    raiz = JToken.ReadFrom(lector);
                    if (lector.Read()) throw new ArgumentException("JSON parse error: The document root must not be followed by other values.");
                }
            }
            catch (JsonException fallo)
            {
                throw new ArgumentException("JSON parse error: " + fallo.Message, fallo);
            }
            if (!(raiz is JObject objeto)) throw new ArgumentException("JSON must represent an object type.");
            object resultado = Activator.CreateInstance(typeof(T), true);
            Llenar(resultado, typeof(T), objeto, 0);
            return (T)resultado;
        }

        // Serialised fields of a type: public instance fields of a supported type, base class first,
        // in declaration order.
        private static IEnumerable<FieldInfo> Campos(Type tipo)
        {
            // Private fields marked [SerializeField] are left out here, though Unity serialises
            // them; only public fields are read and written.
            var linaje = new Stack<Type>();
            for (Type t = tipo; t != null && t != typeof(object); t = t.BaseType) linaje.Push(t);
            foreach (Type t in linaje)
                foreach (FieldInfo campo in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly)
                    .OrderBy(c => c.MetadataToken))
                    if (!campo.IsInitOnly && !campo.IsDefined(typeof(NonSerializedAttribute)) && Admitido(campo.FieldType))
                        yield return campo;
        }

        private static bool Simple(Type t) =>
            t == typeof(string) || t.IsEnum ||
            t.IsPrimitive && t != typeof(IntPtr) && t != typeof(UIntPtr) && t != typeof(char);

        // A [Serializable] class or struct of the game's own (not the BCL's Dictionary, Nullable...).
        private static bool Compuesto(Type t) =>
            (t.IsClass && !t.IsAbstract || t.IsValueType && !t.IsPrimitive && !t.IsEnum) &&
            t.IsDefined(typeof(SerializableAttribute), false) && t.Assembly != typeof(object).Assembly &&
            !typeof(Object).IsAssignableFrom(t);

        // Element type of a T[] or List<T> field; jagged and multi-dimensional arrays are not serialised.
        private static Type Elemento(Type t)
        {
            Type e = t.IsArray && t.GetArrayRank() == 1 ? t.GetElementType() :
                t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>) ? t.GetGenericArguments()[0] : null;
            return e != null && (Simple(e) || Compuesto(e)) ? e : null;
        }

        private static bool Admitido(Type t) => Simple(t) || Compuesto(t) || Elemento(t) != null;

        private static object Nuevo(Type t) => Activator.CreateInstance(t, true);

        private static void EscribirObjeto(StringBuilder texto, object valor, Type tipo, int profundidad)
        {
            texto.Append('{');
            bool primero = true;
            foreach (FieldInfo campo in Campos(tipo))
            {
                if (profundidad >= ProfundidadMaxima && Compuesto(campo.FieldType)) continue;
                if (!primero) texto.Append(',');
                primero = false;
                texto.Append(JsonConvert.ToString(campo.Name)).Append(':');
                EscribirValor(texto, campo.GetValue(valor), campo.FieldType, profundidad);
            }
            texto.Append('}');
        }

        private static void EscribirValor(StringBuilder texto, object valor, Type tipo, int profundidad)
        {
            if (tipo == typeof(string)) texto.Append(JsonConvert.ToString((string)valor ?? ""));
            else if (tipo == typeof(bool)) texto.Append((bool)valor ? "true" : "false");
            else if (tipo == typeof(float)) texto.Append(ConPunto(((float)valor).ToString("R", CultureInfo.InvariantCulture)));
            else if (tipo == typeof(double)) texto.Append(ConPunto(((double)valor).ToString("R", CultureInfo.InvariantCulture)));
            else if (tipo.IsEnum) texto.Append(Convert.ToString(Convert.ChangeType(valor, Enum.GetUnderlyingType(tipo)), CultureInfo.InvariantCulture));
            else if (tipo.IsPrimitive) texto.Append(Convert.ToString(valor, CultureInfo.InvariantCulture));
            else if (Elemento(tipo) is Type elemento)
            {
                texto.Append('[');
                if (valor != null)
                {
                    bool primero = true;
                    foreach (object item in (IEnumerable)valor)
                    {
                        if (!primero) texto.Append(',');
                        primero = false;
                        EscribirValor(texto, item, elemento, profundidad);
                    }
                }
                texto.Append(']');
            }
            else EscribirObjeto(texto, valor ?? Nuevo(tipo), tipo, profundidad + 1);
        }

        // Unity writes whole floats with a decimal point: 1.0, not 1.
        private static string ConPunto(string numero) =>
            numero.IndexOfAny(new[] { '.', 'E', 'N', 'I' }) < 0 ? numero + ".0" : numero;

        private static void Llenar(object destino, Type tipo, JObject objeto, int profundidad)
        {
            foreach (FieldInfo campo in Campos(tipo))
            {
                Type t = campo.FieldType;
                if (profundidad >= ProfundidadMaxima && Compuesto(t)) continue;
                objeto.TryGetValue(campo.Name, out JToken token);
                if (Leer(token, t, campo.GetValue(destino), profundidad, out object valor)) campo.SetValue(destino, valor);
            }
        }

        // Converts a JSON value to a field's type; false keeps the field as it is. Class fields are
        // always instantiated, even when absent or null.
        private static bool Leer(JToken token, Type tipo, object actual, int profundidad, out object valor)
        {
            valor = actual;
            if (Compuesto(tipo))
            {
                valor = actual ?? Nuevo(tipo);
                Llenar(valor, tipo, token as JObject ?? new JObject(), profundidad + 1);
                return true;
            }
            if (token == null || token.Type == JTokenType.Null) return false;
            if (Elemento(tipo) is Type elemento)
            {
                if (!(token is JArray lista)) return false;
                IList items = tipo.IsArray ? Array.CreateInstance(elemento, lista.Count)
                    : (IList)Activator.CreateInstance(tipo);
                for (int i = 0; i < lista.Count; i++)
                {
                    object por = elemento.IsValueType ? Activator.CreateInstance(elemento) : null;
                    Leer(lista[i], elemento, por, profundidad, out object item);
                    if (tipo.IsArray) items[i] = item;
                    else items.Add(item);
                }
                valor = items;
                return true;
            }
            if (token is JContainer) return false;
            try { valor = token.ToObject(tipo); return true; }
            catch (Exception fallo) when (fallo is JsonException || fallo is FormatException ||
                fallo is InvalidCastException || fallo is OverflowException || fallo is ArgumentException)
            {
                return false;
            }
        }
    }
}
