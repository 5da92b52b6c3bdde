/*
 * Validates the text a user types or pastes to join a classroom server. TryLeer accepts two forms.
 * The first is a private IPv4 address with an optional http or https scheme and an optional port.
 * If that pattern fails, it falls back to an https URL with a DNS host name. ClaveValida checks
 * the class key. TryLeerInvitacion pulls an address and key from either a short one-line code or
 * labelled "Dirección:" and "Clave de clase:" fields, and validates both parts with the other two
 * methods.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace TaldaLia
{
    internal static class DireccionAula
    {
        private const int PuertoPredeterminado = 7871;
        private const string EtiquetaDns = "[A-Za-z0-9](?:[A-Za-z0-9-]{0,61}[A-Za-z0-9])?";
        private const string EtiquetaFinalDns = "[A-Za-z](?:[A-Za-z0-9-]{0,61}[A-Za-z0-9])?";
        /// <summary>
        /// Groups are 1 = scheme, 2 = dotted quad, 3 = port. The digit counts are only a shape
        /// check; value ranges are checked after the match.
        /// </summary>
        private static readonly Regex FormatoDireccion = new Regex(
            @"\A(?:(https?)://)?([0-9]{1,3}(?:\.[0-9]{1,3}){3})(?::([0-9]{1,5}))?/?\z",
            RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
        /// <summary>
        /// At least two labels are required, and the last one must start with a letter. Plain
        /// dotted numbers therefore never take this path.
        /// </summary>
        private static readonly Regex FormatoServidorHttps = new Regex(
            @"\Ahttps://(?:[A-Za-z0-9](?:[A-Za-z0-9-]{0,61}[A-Za-z0-9])?\.)+[A-Za-z](?:[A-Za-z0-9-]{0,61}[A-Za-z0-9])?(?::[0-9]{1,5})?/?\z",
            RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

        /// <summary>
        /// Matches an address token free of whitespace and '|', then either a pipe with optional
        /// spaces or plain whitespace, then a key with no whitespace.
        /// </summary>
        private static readonly Regex FormatoBreve = new Regex(
            @"\A(?<direccion>[^\s|]+)(?:\s*\|\s*|\s+)(?<clave>\S+)\z",
            RegexOptions.CultureInvariant);
        /// <summary>
        /// Finds spaces or tabs that come just before a field label, so that a single pasted line
        /// can be split into one field per row.
        /// </summary>
        private static readonly Regex CamposJuntos = new Regex(
            @"[ \t]+(?=(?:Direcci[oó]n|Clave de clase)\s*:)",
            RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

        public static bool TryLeer(string texto, out Uri direccion)
        {
            direccion = null;
            texto = texto?.Trim();
            if (string.IsNullOrEmpty(texto) || texto.Length > 268) return false;
            Match compatible = FormatoDireccion.Match(texto);
            if (!compatible.Success) return TryLeerServidorHttps(texto, out direccion);

            string[] octetos = compatible.Groups[2].Value.Split('.');
            var bytes = new byte[4];
            for (int i = 0; i < octetos.Length; i++)
            {
                // Rejects octets with a leading zero, such as 010. byte.TryParse rejects values
                // above 255, such as 256, even though the pattern accepts them.
                if ((octetos[i].Length > 1 && octetos[i][0] == '0')
                    || !byte.TryParse(octetos[i], NumberStyles.None, CultureInfo.InvariantCulture, out bytes[i]))
                    return false;
            }
            // Only loopback 127/8 and the private ranges 10/8, 172.16–31 and 192.168 are allowed.
            bool privada = bytes[0] == 127 || bytes[0] == 10
                || (bytes[0] == 172 && bytes[1] >= 16 && bytes[1] <= 31)
                || (bytes[0] == 192 && bytes[1] == 168);
            if (!privada) return false;

            int puerto = PuertoPredeterminado;
            // With no port group, the short-circuit skips TryParse and puerto stays at 7871. A
            // port of 99999 matches the five-digit pattern but fails the range check.
            if (compatible.Groups[3].Success && (!int.TryParse(
                    compatible.Groups[3].Value,
                    NumberStyles.None,
                    CultureInfo.InvariantCulture,
                    out puerto) || puerto < 1 || puerto > 65535)) return false;
            // IgnoreCase lets a scheme such as "HTTPS" match, so it is lowercased before building
            // the Uri.
            string esquema = compatible.Groups[1].Success ? compatible.Groups[1].Value.ToLowerInvariant() : "http";
            direccion = new UriBuilder(esquema, compatible.Groups[2].Value, puerto).Uri;
            return true;
        }

        private static bool TryLeerServidorHttps(string texto, out Uri direccion)
        {
            direccion = null;
            // With no explicit port, Uri reports 443 for https, which passes the range check.
            if (!FormatoServidorHttps.IsMatch(texto)
                || !Uri.TryCreate(texto, UriKind.Absolute, out Uri candidata)
                || candidata.HostNameType != UriHostNameType.Dns
                || candidata.Host.Length > 253
                || candidata.Port < 1
                || candidata.Port > 65535) return false;
            direccion = candidata;
            return true;
        }

        public static bool ClaveValida(string clave)
        {
            if (string.IsNullOrEmpty(clave) || clave.Length < 6 || clave.Length > 256) return false;
            // Every character must be printable ASCII from '!' to '~', so spaces, control
            // characters and non-ASCII text are rejected.
            foreach (char c in clave) if (c < '!' || c > '~') return false;
            return true;
        }

        public static bool TryLeerInvitacion(string texto, out string direccion, out string clave)
        {
            direccion = null;
            clave = null;
            if (string.IsNullOrWhiteSpace(texto) || texto.Length > 2048) return false;
            Match codigo = FormatoBreve.Match(texto.Trim());
            // On success, the raw matched strings are returned rather than the normalised Uri.
            if (codigo.Success
                && TryLeer(codigo.Groups["direccion"].Value, out _)
                && ClaveValida(codigo.Groups["clave"].Value))
            {
                direccion = codigo.Groups["direccion"].Value;
                clave = codigo.Groups["clave"].Value;
                return true;
            }
            string campoDireccion = null;
            string campoClave = null;
            string[] filas = CamposJuntos.Replace(texto, "\n").Replace("\r\n", "\n").Replace('\r', '\n')
                .Split('\n');
            foreach (string fila in filas)
            {
                // The line is split at the first colon only, so colons inside an address value,
                // such as a scheme or a port, stay in that value.
                int separador = fila.IndexOf(':');
                if (separador < 0) continue;
                string campo = fila.Substring(0, separador).Trim();
                string valor = fila.Substring(separador + 1).Trim();
                if (campo.Equals("Dirección", StringComparison.OrdinalIgnoreCase)
                    || campo.Equals("Direccion", StringComparison.OrdinalIgnoreCase))
                {
                    // A repeated label makes the input ambiguous and rejects it. Rows with other
                    // labels are ignored.
                    if (campoDireccion != null) return false;
                    campoDireccion = valor;
                }
                else if (campo.Equals("Clave de clase", StringComparison.OrdinalIgnoreCase))
                {
                    if (campoClave != null) return false;
                    campoClave = valor;
                }
            }
            // A missing field remains null, which TryLeer and ClaveValida both reject.
            if (!TryLeer(campoDireccion, out _) || !ClaveValida(campoClave)) return false;
            direccion = campoDireccion;
            clave = campoClave;
            return true;
        }
    }
}
