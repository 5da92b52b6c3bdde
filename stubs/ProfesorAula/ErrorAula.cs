// Part of the stand-in for the teacher's server "TaldaLia Profesor": a refused request.
using System;

namespace ProfesorAula
{
    /// <summary>
    /// Thrown by the class, the tutor and the submissions when a request cannot be served. The
    /// server answers it as the HTTP status with the body {"error": Message}; the app shows that
    /// text (1 to 240 characters), except for 401 and 403, which it words itself.
    /// </summary>
    public sealed class ErrorAula : Exception
    {
        public int Codigo { get; }

        public ErrorAula(int codigo, string mensaje) : base(mensaje)
        {
            Codigo = codigo;
        }
    }
}
