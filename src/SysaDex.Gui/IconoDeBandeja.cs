using System.IO;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Windows;
using System.Windows.Interop;

namespace SysaDex.Gui;

/// <summary>
/// El icono del área de notificación y su menú contextual, a pelo contra la API.
///
/// <c>NOTIFYICONDATAW</c>, con <c>Shell_NotifyIconW</c> para añadir, cambiar y quitar, y el mensaje
/// <c>TaskbarCreated</c> para volver a poner el icono si el Explorador se reinicia. El menú se
/// construye con <c>CreatePopupMenu</c> en el momento de abrirlo. Los iconos salen de los recursos
/// del paquete (Recursos/tray-*-16/32.png).
/// </summary>
internal sealed class IconoDeBandeja : IDisposable
{
    /// <summary>
    /// The same value is passed as uCallbackMessage in every call to Datos, and Procesar only
    /// handles messages that match it.
    /// </summary>
    const uint MensajeDeVuelta = 0x8001; // WM_APP+1

    const int NIM_ADD = 0x00000000;
    const int NIM_MODIFY = 0x00000001;
    const int NIM_DELETE = 0x00000002;
    const int NIM_SETVERSION = 0x00000004;

    const uint NIF_MESSAGE = 0x00000001;
    const uint NIF_ICON = 0x00000002;
    const uint NIF_TIP = 0x00000004;
    const uint NIF_INFO = 0x00000010;
    const uint NIIF_INFO = 0x00000001;

    // Versión 4 del icono: <c>lParam</c> llega codificado con el identificador del mensaje.
    const int WM_CONTEXTMENU = 0x007B;
    const int NIN_SELECT = 0x0400;
    const int NIN_KEYSELECT = 0x0401;
    const int NIN_BALLOONUSERCLICK = 0x0405;

    const uint MF_STRING = 0x00000000;
    const uint MF_GRAYED = 0x00000001;
    const uint MF_CHECKED = 0x00000008;
    const uint MF_SEPARATOR = 0x00000800;
    const uint TPM_RIGHTBUTTON = 0x0002;
    const uint TPM_RETURNCMD = 0x0100;
    const uint TPM_BOTTOMALIGN = 0x0020;

    /// <summary>
    /// This layout mirrors NOTIFYICONDATAW field for field. cbSize is taken from Marshal.SizeOf,
    /// which tells the shell which form of the structure it is receiving. In the native structure,
    /// uVersion shares a union with the balloon timeout.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct DatosIcono
    {
        public uint cbSize;
        public IntPtr hWnd;
        public uint uID;
        public uint uFlags;
        public uint uCallbackMessage;
        public IntPtr hIcon;
        /// <summary>
        /// Each string is a fixed inline buffer whose size counts the terminating null. That is why
        /// Cortar caps the balloon title at 63 and the balloon text at 255.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string szTip;
        public uint dwState;
        public uint dwStateMask;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string szInfo;
        public uint uVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string szInfoTitle;
        public uint dwInfoFlags;
        public Guid guidItem;
        public IntPtr hBalloonIcon;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    static extern bool Shell_NotifyIconW(int mensaje, ref DatosIcono datos);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern uint RegisterWindowMessageW(string texto);

    [DllImport("user32.dll")] static extern IntPtr CreatePopupMenu();
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern bool AppendMenuW(IntPtr menu, uint opciones, nuint id, string? texto);
    [DllImport("user32.dll")] static extern bool DestroyMenu(IntPtr menu);
    [DllImport("user32.dll")]
    static extern int TrackPopupMenuEx(IntPtr menu, uint opciones, int x, int y, IntPtr ventana, IntPtr parametros);
    [DllImport("user32.dll")] static extern bool SetForegroundWindow(IntPtr ventana);
    [DllImport("user32.dll")] static extern bool PostMessageW(IntPtr ventana, uint mensaje, IntPtr w, IntPtr l);
    [DllImport("user32.dll")] static extern bool DestroyIcon(IntPtr icono);
    [DllImport("user32.dll")] static extern int GetSystemMetrics(int indice);
    [DllImport("user32.dll")] static extern bool GetCursorPos(out Punto punto);

    [StructLayout(LayoutKind.Sequential)]
    struct Punto { public int X, Y; }

    readonly HwndSource _ventana;
    /// <summary>
    /// RegisterWindowMessageW returns 0 on failure. Procesar guards against that value.
    /// </summary>
    readonly uint _mensajeExplorador = RegisterWindowMessageW("TaskbarCreated");
    readonly Dictionary<Nucleo.IconoBandeja, IntPtr> _iconos = [];
    readonly Func<IReadOnlyList<Nucleo.ElementoMenuBandeja>> _menu;
    readonly Action<Nucleo.IdMenuBandeja> _alElegir;
    readonly Action _alPulsarGlobo;

    Nucleo.IconoBandeja _actual;
    string? _texto;
    bool _liberado;

    /// <summary>Si el icono está en la bandeja. Si no, no hay nada que pulsar ni que ver.</summary>
    public bool Activo { get; private set; }

    public IconoDeBandeja(Func<IReadOnlyList<Nucleo.ElementoMenuBandeja>> menu,
                          Action<Nucleo.IdMenuBandeja> alElegir, Action alPulsarGlobo)
    {
        _menu = menu;
        _alElegir = alElegir;
        _alPulsarGlobo = alPulsarGlobo;

        var parametros = new HwndSourceParameters("SysaDex.Bandeja")
        {
            // Sin padre ni WS_VISIBLE: ventana de nivel superior oculta. Una de solo mensajes
            // (HWND_MESSAGE) no recibe difusiones como TaskbarCreated.
            ParentWindow = IntPtr.Zero,
            Width = 0, Height = 0, WindowStyle = 0,
        };
        _ventana = new HwndSource(parametros);
        _ventana.AddHook(Procesar);
    }

    /// <summary>Muestra el icono con su tooltip, o lo actualiza si ya está en la bandeja.</summary>
    /// <param name="texto">
    /// El texto del tooltip. Sin él se usa el de <see cref="Nucleo.EstadoBandeja.Tooltip"/> para el icono.
    /// </param>
    public void Mostrar(Nucleo.IconoBandeja icono, string? texto = null)
    {
        // After Dispose the window and its icon handles are gone, so later calls do nothing.
        if (_liberado)
            return;
        _actual = icono;
        _texto = texto;
        var datos = Datos(NIF_MESSAGE | NIF_ICON | NIF_TIP);
        if (Activo)
        {
            Shell_NotifyIconW(NIM_MODIFY, ref datos);
            return;
        }
        // If the add fails, Activo stays false. The TaskbarCreated handler then retries with the
        // stored state and text.
        Activo = Shell_NotifyIconW(NIM_ADD, ref datos);
        if (!Activo)
        {
            // Sin Explorador no hay bandeja que ocupar: la ventana sigue y el icono llega en
            // cuanto aparezca (<c>TaskbarCreated</c>).
            Registro.Escribir("Bandeja: Windows no aceptó el icono (¿Explorador sin iniciar?). Se reintenta cuando aparezca.");
            return;
        }
        // The version has to be set again after every NIM_ADD. Procesar relies on it: the event
        // arrives in the low word of lParam and the coordinates arrive in wParam.
        datos.uVersion = 4;
        Shell_NotifyIconW(NIM_SETVERSION, ref datos);
    }

    /// <summary>Avisa del globo. El propio Windows lo retira al cabo de unos segundos.</summary>
    public void MostrarAviso(string titulo, string texto)
    {
        if (_liberado || !Activo)
            return; // Sin bandeja no hay globo al que llamar.
        // Only NIF_INFO is set, so this modify leaves the icon and the tooltip as they are.
        var datos = Datos(NIF_INFO);
        datos.szInfoTitle = Cortar(titulo, 63);
        datos.szInfo = Cortar(texto, 255);
        datos.dwInfoFlags = NIIF_INFO;
        Shell_NotifyIconW(NIM_MODIFY, ref datos);
    }

    static string Cortar(string t, int max) => t.Length > max ? t[..max] : t;

    /// <summary>
    /// uID is always 1. Every add, modify and delete must use the same hWnd/uID pair, or the shell
    /// treats it as a different icon.
    /// </summary>
    DatosIcono Datos(uint banderas) => new()
    {
        cbSize = (uint)Marshal.SizeOf<DatosIcono>(),
        hWnd = _ventana.Handle,
        uID = 1,
        uFlags = banderas,
        uCallbackMessage = MensajeDeVuelta,
        hIcon = Icono(_actual),
        szTip = _texto ?? Nucleo.EstadoBandeja.Tooltip(_actual),
        szInfo = "",
        szInfoTitle = "",
    };

    /// <summary>Nombre del archivo de <c>Recursos/</c> de cada estado.</summary>
    internal static string NombreDeArchivo(Nucleo.IconoBandeja icono) => icono switch
    {
        Nucleo.IconoBandeja.Protegido => "protegido",
        Nucleo.IconoBandeja.Alerta => "alerta",
        Nucleo.IconoBandeja.Pausado => "pausado",
        _ => "sinservicio",
    };

    internal static Uri UriDelRecurso(Nucleo.IconoBandeja icono, int lado) =>
        new($"pack://application:,,,/Recursos/tray-{NombreDeArchivo(icono)}-{lado}.png");

    /// <summary>
    /// There is one HICON per state, loaded on first use. The 16 or 32 px size is decided at that
    /// first load, and later calls reuse the cached handle.
    /// </summary>
    IntPtr Icono(Nucleo.IconoBandeja icono)
    {
        if (_iconos.TryGetValue(icono, out var enCache))
            return enCache;
        // 32 px para la pantalla de alta densidad; el resto, 16.
        var ancho = (GetSystemMetrics(49) /* SM_CXSMICON */) >= 24 ? 32 : 16;
        var nombre = NombreDeArchivo(icono);
        try
        {
            using var flujo = Application.GetResourceStream(UriDelRecurso(icono, ancho)).Stream;
            using var imagen = new Bitmap(flujo);
            // The handle from GetHicon belongs to this cache and is released in Dispose.
            return _iconos[icono] = imagen.GetHicon();
        }
        catch (Exception e) when (e is IOException or ArgumentException or InvalidOperationException or ExternalException)
        {
            // Sin icono el botón de la bandeja sale vacío y el tooltip explica el estado: no tira
            // la app, pero se anota para que no pase de largo en soporte.
            Registro.Escribir($"Bandeja: no se pudo cargar el icono {nombre}: {e.Message}");
            return _iconos[icono] = IntPtr.Zero; // memo del fallo: no se reintenta en cada Mostrar
        }
    }

    IntPtr Procesar(IntPtr ventana, int mensaje, IntPtr w, IntPtr l, ref bool atendido)
    {
        // The != 0 guard matters because MostrarMenu posts message 0. If registration failed, that
        // posted message would otherwise look like an Explorer restart.
        if (mensaje == _mensajeExplorador && _mensajeExplorador != 0)
        {
            // El Explorador se ha reiniciado: el icono ha desaparecido con él y hay que volver
            // a darlo de alta.
            Activo = false;
            // Activo is cleared first so that Mostrar takes the NIM_ADD path instead of
            // NIM_MODIFY.
            Mostrar(_actual, _texto);
            return IntPtr.Zero;
        }
        if (mensaje != MensajeDeVuelta)
            return IntPtr.Zero;
        atendido = true;
        // Con la versión 4 llega el identificador del mensaje en la parte baja de lParam.
        var evento = (int)(l.ToInt64() & 0xFFFF);
        switch (evento)
        {
        case NIN_SELECT or NIN_KEYSELECT:
            _alElegir(Nucleo.IdMenuBandeja.Abrir);
            break;
        case NIN_BALLOONUSERCLICK:
            _alPulsarGlobo();
            break;
        case WM_CONTEXTMENU:
            // Each coordinate is a signed 16-bit half of wParam, so positions left of or above the
            // primary monitor stay negative. For example, 0xFFF6 becomes -10.
            MostrarMenu((short)(w.ToInt64() & 0xFFFF), (short)((w.ToInt64() >> 16) & 0xFFFF));
            break;
        }
        return IntPtr.Zero;
    }

    void MostrarMenu(int x, int y)
    {
        var menu = CreatePopupMenu();
        if (menu == IntPtr.Zero)
            return;
        try
        {
            var elementos = _menu();
            for (var i = 0; i < elementos.Count; i++)
            {
                var el = elementos[i];
                // Separators carry id 0, the same value TrackPopupMenuEx returns when nothing is
                // chosen, so a separator can never match an element.
                if (el.Id is null) { AppendMenuW(menu, MF_SEPARATOR, UIntPtr.Zero, null); continue; }
                var opciones = MF_STRING
                    | (el.Habilitado ? 0 : MF_GRAYED)
                    | (el.Marcado ? MF_CHECKED : 0);
                // Ids are the index plus 1 because 0 means the menu was dismissed. For example,
                // the third element gets id 3 and maps back to elementos[2].
                AppendMenuW(menu, opciones, (nuint)(i + 1), el.Texto);
            }
            // When both coordinates are 0, the current cursor position is used as the anchor
            // instead.
            if (x == 0 && y == 0 && GetCursorPos(out var cursor)) { x = cursor.X; y = cursor.Y; }
            // The hidden window must be in the foreground, otherwise the popup does not close when
            // the user clicks outside it.
            SetForegroundWindow(_ventana.Handle);
            var elegido = TrackPopupMenuEx(menu, TPM_RETURNCMD | TPM_RIGHTBUTTON | TPM_BOTTOMALIGN,
                                           x, y, _ventana.Handle, IntPtr.Zero);
            PostMessageW(_ventana.Handle, 0, IntPtr.Zero, IntPtr.Zero); // cerrar el menú si se pierde el foco
            // TPM_RETURNCMD returns the chosen id instead of posting WM_COMMAND. The id is
            // range-checked against the list taken when the menu was built.
            if (elegido > 0 && elegido <= elementos.Count && elementos[elegido - 1].Id is { } id)
                _alElegir(id);
        }
        finally
        {
            DestroyMenu(menu);
        }
    }

    public void Dispose()
    {
        if (_liberado) return;
        _liberado = true;
        if (Activo)
        {
            // With flags 0 the structure only identifies the icon by hWnd and uID. This must run
            // before the window is destroyed.
            var datos = Datos(0);
            Shell_NotifyIconW(NIM_DELETE, ref datos);
            Activo = false;
        }
        _ventana.RemoveHook(Procesar);
        _ventana.Dispose();
        // Zero entries are memoised load failures and have no handle to destroy.
        foreach (var hIcon in _iconos.Values)
            if (hIcon != IntPtr.Zero)
                DestroyIcon(hIcon);
        _iconos.Clear();
    }
}
