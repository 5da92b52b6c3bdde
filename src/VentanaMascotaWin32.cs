using System;
using System.Runtime.InteropServices;
using System.Threading;
using UnityEngine;

namespace TaldaLia
{
    /// <summary>
    /// The desktop pet's own Win32 window: a borderless, topmost, layered popup that shows a
    /// per-pixel-alpha frame and forwards its clicks. Every point is in screen pixels with y
    /// growing downward, as Win32 gives them.
    /// </summary>
    internal sealed class VentanaMascotaWin32 : IDisposable
    {
        private const uint WS_POPUP = 0x80000000;
        private const uint WS_EX_TOPMOST = 0x8, WS_EX_TOOLWINDOW = 0x80, WS_EX_LAYERED = 0x80000, WS_EX_NOACTIVATE = 0x8000000;
        private const int SW_HIDE = 0, SW_SHOWNOACTIVATE = 4, SW_SHOW = 5, SW_RESTORE = 9;
        private const uint WM_NULL = 0, WM_CLOSE = 16, WM_LBUTTONDOWN = 513, WM_LBUTTONUP = 514, WM_RBUTTONUP = 517;
        private const int VK_LBUTTON = 1, VK_RBUTTON = 2, VK_MBUTTON = 4, VK_XBUTTON1 = 5, VK_XBUTTON2 = 6, SM_SWAPBUTTON = 23;
        private const uint MONITOR_DEFAULTTONEAREST = 2, ULW_ALPHA = 2, DIB_RGB_COLORS = 0;
        private const uint MF_STRING = 0, MF_SEPARATOR = 0x800, TPM_RIGHTBUTTON = 2, TPM_RETURNCMD = 0x100;
        private const int IDC_ARROW = 32512;

        private static int clases;

        private readonly int ancho, alto;
        private readonly string nombreClase;
        private IntPtr modulo, ventana, contexto, mapa, mapaAnterior, bits;
        private bool registrada;
        private Action<uint, Vector2> receptor;
        /// <summary>
        /// Held for the window's life: Windows keeps only the native pointer to it.
        /// </summary>
        private ProcedimientoVentana procedimiento;

        internal VentanaMascotaWin32(int ancho, int alto)
        {
            this.ancho = ancho;
            this.alto = alto;
            // Each window has its own class, since the class carries this instance's WndProc.
            nombreClase = "TaldaLia.Gotita." + Interlocked.Increment(ref clases);
        }

        /// <summary>
        /// The Unity player's window in this process, or IntPtr.Zero when there is none, or no
        /// Win32 at all on this machine.
        /// </summary>
        internal static IntPtr ObtenerPrincipal()
        {
            try
            {
                uint proceso = GetCurrentProcessId();
                IntPtr candidata = IntPtr.Zero;
                while ((candidata = FindWindowExW(IntPtr.Zero, candidata, "UnityWndClass", null)) != IntPtr.Zero)
                {
                    GetWindowThreadProcessId(candidata, out uint duena);
                    if (duena == proceso)
                        return candidata;
                }
                return IntPtr.Zero;
            }
            catch (DllNotFoundException)
            {
                return IntPtr.Zero;
            }
            catch (EntryPointNotFoundException)
            {
                return IntPtr.Zero;
            }
        }

        internal static float Escala(IntPtr ventana)
        {
            uint puntos = GetDpiForWindow(ventana);
            return puntos == 0 ? 1f : puntos / 96f;
        }

        internal static Vector2 Cursor()
        {
            GetCursorPos(out Punto punto);
            return new Vector2(punto.x, punto.y);
        }

        /// <summary>
        /// Work area (without the taskbar) of the monitor nearest the point.
        /// </summary>
        internal static Rect Area(Vector2 punto)
        {
            IntPtr monitor = MonitorFromPoint(Redondear(punto), MONITOR_DEFAULTTONEAREST);
            InfoMonitor info = new InfoMonitor { tamano = Marshal.SizeOf<InfoMonitor>() };
            GetMonitorInfoW(monitor, ref info);
            Rectangulo zona = info.trabajo;
            return new Rect(zona.izquierda, zona.arriba, zona.derecha - zona.izquierda, zona.abajo - zona.arriba);
        }

        internal static void OcultarPrincipal(IntPtr ventana)
        {
            ShowWindow(ventana, SW_HIDE);
        }

        internal static void RestaurarPrincipal(IntPtr ventana)
        {
            // SW_SHOW keeps a maximized window maximized; only a minimized one is restored.
            ShowWindow(ventana, SW_SHOW);
            if (IsIconic(ventana))
                ShowWindow(ventana, SW_RESTORE);
            SetForegroundWindow(ventana);
        }

        /// <summary>
        /// The button that Windows reports as left, which is the physical right one when the
        /// buttons are swapped: GetAsyncKeyState reads physical buttons.
        /// </summary>
        internal static bool Presionado
        {
            get { return Pulsada(GetSystemMetrics(SM_SWAPBUTTON) != 0 ? VK_RBUTTON : VK_LBUTTON); }
        }

        internal static bool BotonPulsado
        {
            get
            {
                return Pulsada(VK_LBUTTON) || Pulsada(VK_RBUTTON) || Pulsada(VK_MBUTTON)
                    || Pulsada(VK_XBUTTON1) || Pulsada(VK_XBUTTON2);
            }
        }

        private static bool Pulsada(int tecla)
        {
            return (GetAsyncKeyState(tecla) & 0x8000) != 0;
        }

        internal bool Crear(Action<uint, Vector2> receptor)
        {
            this.receptor = receptor;
            procedimiento = Procedimiento;
            modulo = GetModuleHandleW(null);
            ClaseVentana clase = new ClaseVentana
            {
                tamano = (uint)Marshal.SizeOf<ClaseVentana>(),
                procedimiento = Marshal.GetFunctionPointerForDelegate(procedimiento),
                instancia = modulo,
                cursor = LoadCursorW(IntPtr.Zero, (IntPtr)IDC_ARROW),
                nombre = nombreClase
            };
            registrada = RegisterClassExW(ref clase) != 0;
            if (!registrada)
                return false;

            ventana = CreateWindowExW(WS_EX_LAYERED | WS_EX_TOOLWINDOW | WS_EX_TOPMOST | WS_EX_NOACTIVATE, nombreClase,
                                      "Gotita", WS_POPUP, 0, 0, ancho, alto, IntPtr.Zero, IntPtr.Zero, modulo, IntPtr.Zero);
            if (ventana == IntPtr.Zero)
                return false;

            // A top-down 32-bit DIB (negative height), so its rows follow the frame's rows and its
            // BGRA bytes are the frame's packed ARGB ints as they lie in memory.
            CabeceraMapa cabecera = new CabeceraMapa
            {
                tamano = (uint)Marshal.SizeOf<CabeceraMapa>(),
                ancho = ancho,
                alto = -alto,
                planos = 1,
                bitsPorPixel = 32
            };
            contexto = CreateCompatibleDC(IntPtr.Zero);
            if (contexto == IntPtr.Zero)
                return false;

            mapa = CreateDIBSection(contexto, ref cabecera, DIB_RGB_COLORS, out bits, IntPtr.Zero, 0);
            if (mapa == IntPtr.Zero || bits == IntPtr.Zero)
                return false;

            mapaAnterior = SelectObject(contexto, mapa);
            return true;
        }

        internal bool MostrarSinActivar()
        {
            if (ventana == IntPtr.Zero)
                return false;

            // ShowWindow answers whether the window was visible before, so visibility is asked
            // afterwards.
            ShowWindow(ventana, SW_SHOWNOACTIVATE);
            return IsWindowVisible(ventana);
        }

        /// <summary>
        /// Shows a frame of Ancho × Alto packed ARGB pixels, premultiplied, row 0 at the top, with
        /// its top-left corner at the rounded origin.
        /// </summary>
        internal bool Presentar(int[] pixeles, Vector2 origen)
        {
            if (bits == IntPtr.Zero || pixeles == null || pixeles.Length < ancho * alto)
                return false;

            Marshal.Copy(pixeles, 0, bits, ancho * alto);
            Punto destino = Redondear(origen);
            Punto fuente = new Punto();
            Tamano tamano = new Tamano { ancho = ancho, alto = alto };
            // AC_SRC_OVER with constant alpha 255 and AC_SRC_ALPHA: the frame's own alpha decides.
            Mezcla mezcla = new Mezcla { operacion = 0, opacidad = 255, formato = 1 };
            return UpdateLayeredWindow(ventana, IntPtr.Zero, ref destino, ref tamano, contexto, ref fuente, 0,
                                       ref mezcla, ULW_ALPHA);
        }

        internal void CapturarPuntero()
        {
            if (ventana != IntPtr.Zero)
                SetCapture(ventana);
        }

        internal void SoltarPuntero()
        {
            // Only this window's own capture is released.
            if (ventana != IntPtr.Zero && GetCapture() == ventana)
                ReleaseCapture();
        }

        /// <summary>
        /// Whether the pet is the window under the cursor; the transparent pixels of a layered
        /// window let the point through to what lies below.
        /// </summary>
        internal bool TieneCursor(Vector2 cursor)
        {
            return ventana != IntPtr.Zero && WindowFromPoint(Redondear(cursor)) == ventana;
        }

        /// <summary>
        /// The pet's menu at the point. The item ids are the AccionMascotaEscritorio values, and a
        /// dismissed menu returns 0, which is Ninguna.
        /// </summary>
        internal AccionMascotaEscritorio MostrarAcciones(Vector2 punto)
        {
            IntPtr menu = CreatePopupMenu();
            if (menu == IntPtr.Zero)
                return AccionMascotaEscritorio.Ninguna;

            AppendMenuW(menu, MF_STRING, (UIntPtr)(uint)AccionMascotaEscritorio.Abrir, "Abrir TaldaLia");
            AppendMenuW(menu, MF_SEPARATOR, UIntPtr.Zero, null);
            AppendMenuW(menu, MF_STRING, (UIntPtr)(uint)AccionMascotaEscritorio.Tutor, "Tutor");
            AppendMenuW(menu, MF_STRING, (UIntPtr)(uint)AccionMascotaEscritorio.Entregas, "Entregas");
            AppendMenuW(menu, MF_STRING, (UIntPtr)(uint)AccionMascotaEscritorio.Tienda, "Tienda");
            AppendMenuW(menu, MF_STRING, (UIntPtr)(uint)AccionMascotaEscritorio.Juegos, "Juegos");
            AppendMenuW(menu, MF_SEPARATOR, UIntPtr.Zero, null);
            AppendMenuW(menu, MF_STRING, (UIntPtr)(uint)AccionMascotaEscritorio.Salir, "Salir");

            // The owner must be in the foreground, or the menu does not close when the user
            // clicks elsewhere; the empty message afterwards lets it close on the next click.
            Punto lugar = Redondear(punto);
            SetForegroundWindow(ventana);
            int elegida = TrackPopupMenuEx(menu, TPM_RETURNCMD | TPM_RIGHTBUTTON, lugar.x, lugar.y, ventana, IntPtr.Zero);
            PostMessageW(ventana, WM_NULL, IntPtr.Zero, IntPtr.Zero);
            DestroyMenu(menu);
            return (AccionMascotaEscritorio)(uint)elegida;
        }

        public void Dispose()
        {
            if (ventana != IntPtr.Zero)
                DestroyWindow(ventana);
            if (mapaAnterior != IntPtr.Zero)
                SelectObject(contexto, mapaAnterior);
            if (mapa != IntPtr.Zero)
                DeleteObject(mapa);
            if (contexto != IntPtr.Zero)
                DeleteDC(contexto);
            if (registrada)
                UnregisterClassW(nombreClase, modulo);
            ventana = contexto = mapa = mapaAnterior = bits = IntPtr.Zero;
            registrada = false;
            receptor = null;
        }

        private IntPtr Procedimiento(IntPtr origen, uint mensaje, IntPtr parametro, IntPtr posicion)
        {
            if (mensaje != WM_CLOSE && mensaje != WM_LBUTTONDOWN && mensaje != WM_LBUTTONUP && mensaje != WM_RBUTTONUP)
                return DefWindowProcW(origen, mensaje, parametro, posicion);

            // Mouse messages carry client coordinates as two signed 16-bit halves; the receiver
            // wants screen points. WM_CLOSE is answered here, so Windows never destroys the window
            // behind Dispose's back.
            long valor = posicion.ToInt64();
            Punto punto = new Punto { x = (short)(valor & 0xFFFF), y = (short)((valor >> 16) & 0xFFFF) };
            if (mensaje == WM_CLOSE)
                GetCursorPos(out punto);
            else
                ClientToScreen(origen, ref punto);
            try
            {
                receptor?.Invoke(mensaje, new Vector2(punto.x, punto.y));
            }
            catch (Exception error)
            {
                // An exception must not cross back into Windows' dispatch.
                Debug.LogWarning("La gotita flotante no pudo atender un mensaje de Windows: " + error.Message);
            }
            return IntPtr.Zero;
        }

        private static Punto Redondear(Vector2 punto)
        {
            return new Punto { x = Mathf.RoundToInt(punto.x), y = Mathf.RoundToInt(punto.y) };
        }

        private delegate IntPtr ProcedimientoVentana(IntPtr ventana, uint mensaje, IntPtr parametro, IntPtr posicion);

        /// <summary>POINT</summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct Punto
        {
            public int x, y;
        }

        /// <summary>SIZE</summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct Tamano
        {
            public int ancho, alto;
        }

        /// <summary>RECT</summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct Rectangulo
        {
            public int izquierda, arriba, derecha, abajo;
        }

        /// <summary>MONITORINFO</summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct InfoMonitor
        {
            public int tamano;
            public Rectangulo monitor, trabajo;
            public uint opciones;
        }

        /// <summary>BLENDFUNCTION</summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct Mezcla
        {
            public byte operacion, opciones, opacidad, formato;
        }

        /// <summary>BITMAPINFOHEADER; with 32 bits and BI_RGB no colour table follows.</summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct CabeceraMapa
        {
            public uint tamano;
            public int ancho, alto;
            public ushort planos, bitsPorPixel;
            public uint compresion, tamanoImagen;
            public int resolucionX, resolucionY;
            public uint coloresUsados, coloresImportantes;
        }

        /// <summary>WNDCLASSEXW</summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct ClaseVentana
        {
            public uint tamano, estilo;
            public IntPtr procedimiento;
            public int extraClase, extraVentana;
            public IntPtr instancia, icono, cursor, fondo;
            public string menu, nombre;
            public IntPtr iconoPequeno;
        }

        // Plain Win32 entry points, the W forms wherever text is passed.
        [DllImport("kernel32")] private static extern uint GetCurrentProcessId();
        [DllImport("kernel32", CharSet = CharSet.Unicode)] private static extern IntPtr GetModuleHandleW(string nombre);
        [DllImport("user32", CharSet = CharSet.Unicode)]
        private static extern IntPtr FindWindowExW(IntPtr padre, IntPtr despues, string clase, string titulo);
        [DllImport("user32")] private static extern uint GetWindowThreadProcessId(IntPtr ventana, out uint proceso);
        [DllImport("user32")] private static extern uint GetDpiForWindow(IntPtr ventana);
        [DllImport("user32")] private static extern bool GetCursorPos(out Punto punto);
        [DllImport("user32")] private static extern bool ClientToScreen(IntPtr ventana, ref Punto punto);
        [DllImport("user32")] private static extern IntPtr MonitorFromPoint(Punto punto, uint opciones);
        [DllImport("user32")] private static extern bool GetMonitorInfoW(IntPtr monitor, ref InfoMonitor info);
        [DllImport("user32")] private static extern bool ShowWindow(IntPtr ventana, int orden);
        [DllImport("user32")] private static extern bool IsIconic(IntPtr ventana);
        [DllImport("user32")] private static extern bool IsWindowVisible(IntPtr ventana);
        [DllImport("user32")] private static extern bool SetForegroundWindow(IntPtr ventana);
        [DllImport("user32")] private static extern short GetAsyncKeyState(int tecla);
        [DllImport("user32")] private static extern int GetSystemMetrics(int indice);
        [DllImport("user32")] private static extern IntPtr LoadCursorW(IntPtr instancia, IntPtr nombre);
        [DllImport("user32", CharSet = CharSet.Unicode)] private static extern ushort RegisterClassExW(ref ClaseVentana clase);
        [DllImport("user32", CharSet = CharSet.Unicode)] private static extern bool UnregisterClassW(string clase, IntPtr instancia);
        [DllImport("user32", CharSet = CharSet.Unicode)]
        private static extern IntPtr CreateWindowExW(uint estiloExtendido, string clase, string titulo, uint estilo,
                                                     int x, int y, int ancho, int alto, IntPtr padre, IntPtr menu,
                                                     IntPtr instancia, IntPtr parametro);
        [DllImport("user32")] private static extern bool DestroyWindow(IntPtr ventana);
        [DllImport("user32")]
        private static extern IntPtr DefWindowProcW(IntPtr ventana, uint mensaje, IntPtr parametro, IntPtr posicion);
        [DllImport("user32")]
        private static extern bool PostMessageW(IntPtr ventana, uint mensaje, IntPtr parametro, IntPtr posicion);
        [DllImport("user32")]
        private static extern bool UpdateLayeredWindow(IntPtr ventana, IntPtr pantalla, ref Punto destino, ref Tamano tamano,
                                                       IntPtr contexto, ref Punto fuente, uint clave, ref Mezcla mezcla,
                                                       uint opciones);
        [DllImport("user32")] private static extern IntPtr SetCapture(IntPtr ventana);
        [DllImport("user32")] private static extern IntPtr GetCapture();
        [DllImport("user32")] private static extern bool ReleaseCapture();
        [DllImport("user32")] private static extern IntPtr WindowFromPoint(Punto punto);
        [DllImport("user32")] private static extern IntPtr CreatePopupMenu();
        [DllImport("user32", CharSet = CharSet.Unicode)]
        private static extern bool AppendMenuW(IntPtr menu, uint opciones, UIntPtr id, string texto);
        [DllImport("user32")]
        private static extern int TrackPopupMenuEx(IntPtr menu, uint opciones, int x, int y, IntPtr ventana, IntPtr parametros);
        [DllImport("user32")] private static extern bool DestroyMenu(IntPtr menu);
        [DllImport("gdi32")] private static extern IntPtr CreateCompatibleDC(IntPtr contexto);
        [DllImport("gdi32")]
        private static extern IntPtr CreateDIBSection(IntPtr contexto, ref CabeceraMapa cabecera, uint uso, out IntPtr bits,
                                                      IntPtr seccion, uint desplazamiento);
        [DllImport("gdi32")] private static extern IntPtr SelectObject(IntPtr contexto, IntPtr objeto);
        [DllImport("gdi32")] private static extern bool DeleteObject(IntPtr objeto);
        [DllImport("gdi32")] private static extern bool DeleteDC(IntPtr contexto);
    }
}
