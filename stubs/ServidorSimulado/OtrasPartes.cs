// Stand-in del backend de SysaDex (no es el servidor real): lo que en el backend llega de otras partes
// que no son el programa (los agentes de los equipos, el equipo de SysaDex, la pasarela de pagos).
// No son rutas HTTP: las llama quien aloja el stand-in, p. ej. una prueba.
namespace SysaDex.Simulado;

public sealed partial class ServidorSimulado
{
    /// <summary>
    /// El agente de un equipo pide unirse con un código de vinculación: queda una solicitud
    /// pendiente en la cuenta dueña del código. Devuelve su id, o null si el código no vale.
    /// </summary>
    public string? UnirEquipo(string codigoVinculacion, string hwid, string nombrePc, string? soVersion = null, string? ipOrigen = null,
        DatosAgente? agente = null, string rol = "Estacion")
    {
        lock (_candado)
        {
            var cuenta = _cuentas.FirstOrDefault(c => c.CodigosVinculacion.Any(v => v.Codigo == codigoVinculacion && v.ExpiraEn > Ahora));
            if (cuenta is null)
            {
                return null;
            }
            var solicitud = new SolicitudVinculacion
            {
                Id = NuevoId(), Cuenta = cuenta, Hwid = hwid, NombrePc = nombrePc, SoVersion = soVersion,
                IpOrigen = ipOrigen, CreadaEn = Ahora, Rol = rol, Agente = agente ?? new(),
            };
            _solicitudes.Add(solicitud);
            return solicitud.Id;
        }
    }

    /// <summary>
    /// El agente de un equipo vinculado manda a cuarentena un archivo que encontró al escanear. Devuelve el id
    /// del incidente, o null si ese equipo no está vinculado.
    /// </summary>
    public string? ReportarDeteccion(string hwid, string ruta, string hashSha256, string gravedad = "Alto",
        string? tipoAmenaza = null, string? familia = null, DetalleDeteccion? detalle = null)
    {
        lock (_candado)
        {
            if (_equipos.FirstOrDefault(e => e.Hwid == hwid) is not { } equipo)
            {
                return null;
            }
            var incidente = new Incidente
            {
                Id = NuevoId(), Cuenta = equipo.Cuenta, EquipoHwid = hwid, Ruta = ruta, Hash = hashSha256.ToLowerInvariant(),
                Gravedad = gravedad, Referencia = "SX-" + Guid.NewGuid().ToString("N")[..8].ToUpperInvariant(),
                Fecha = Ahora, TipoAmenaza = tipoAmenaza, Familia = familia, Detalle = detalle ?? new(),
            };
            _incidentes.Add(incidente);
            equipo.UltimoEscaneo = equipo.UltimaConexion = Ahora;
            return incidente.Id;
        }
    }

    /// <summary>
    /// El agente de un equipo vinculado avisa de una conexión de red que frenó (o solo vio). Devuelve el id de
    /// la alerta, o null si ese equipo no está vinculado.
    /// </summary>
    public string? ReportarAlertaRed(string hwid, string procesoLocal, string ipDestino, int? puertoDestino, string accion = "Bloqueado")
    {
        lock (_candado)
        {
            if (_equipos.FirstOrDefault(e => e.Hwid == hwid) is not { } equipo)
            {
                return null;
            }
            equipo.UltimaConexion = Ahora;
            var alerta = new AlertaRed(NuevoId(), equipo.Cuenta, hwid, procesoLocal, ipDestino, puertoDestino, accion, Ahora);
            _alertas.Add(alerta);
            return alerta.Id;
        }
    }

    /// <summary>
    /// Una Estación pide que el administrador apruebe restaurar ("Restauracion") o eliminar
    /// ("Eliminacion") un archivo de su cuarentena. Devuelve el id, o null si ya no está en cuarentena.
    /// </summary>
    public string? PedirRevision(string incidenteId, string tipo)
    {
        lock (_candado)
        {
            var incidente = _incidentes.FirstOrDefault(i => i.Id == incidenteId && i.Accion == "Cuarentena");
            if (incidente is null)
            {
                return null;
            }
            var revision = new Revision { Id = NuevoId(), Incidente = incidente, Tipo = tipo, PedidaEn = Ahora };
            _revisiones.Add(revision);
            return revision.Id;
        }
    }

    /// <summary>El equipo de SysaDex publica un aviso para todas las cuentas (tipo "sistema" o "promocion").</summary>
    public string PublicarAviso(string tipo, string titulo, string texto, string? accion = null)
    {
        lock (_candado)
        {
            var aviso = new AvisoGeneral(NuevoId(), tipo, titulo, texto, accion);
            _avisosGenerales.Add(aviso);
            return aviso.Id;
        }
    }

    /// <summary>
    /// Los términos cambiaron después de que la cuenta aceptara los de <paramref name="versionAceptada"/>: al
    /// entrar se le piden los vigentes. Devuelve false si no hay cuenta con ese correo o esa versión no es
    /// anterior a la vigente.
    /// </summary>
    public bool TerminosAceptadosEn(string correo, string versionAceptada)
    {
        lock (_candado)
        {
            if (PorCorreo(correo) is not { } cuenta || string.CompareOrdinal(versionAceptada, VersionTerminos) >= 0)
            {
                return false;
            }
            cuenta.TerminosVersion = versionAceptada;
            return true;
        }
    }

    /// <summary>
    /// Solo para pruebas: la pasarela de pagos confirma el cobro pendiente de la cuenta (el alta
    /// pedida en el checkout o la subida de plan). Sin esta llamada ninguna cuenta queda pagada.
    /// </summary>
    public bool ConfirmarCobro(string correo)
    {
        lock (_candado)
        {
            if (PorCorreo(correo) is not { CobroPendiente: { } cobro } cuenta)
            {
                return false;
            }
            cuenta.CobroPendiente = null;
            cuenta.Plan = cobro.Plan;
            cuenta.Periodo = cobro.Periodo;
            cuenta.PlanProgramado = "";
            if (cobro.Alta)
            {
                cuenta.Situacion = "activa";
                cuenta.Renovacion = true;
                cuenta.ExpiraEn = cobro.Periodo == "anual" ? Ahora.AddYears(1) : Ahora.AddMonths(1);
            }
            Escribir($"[cobro] confirmado para {cuenta.Correo}: plan {cobro.Plan} ({cobro.Periodo})");
            return true;
        }
    }

    /// <summary>Solo para pruebas: las próximas <paramref name="respuestas"/> peticiones reciben 502, como tras una pasarela caída.</summary>
    public void SimularPasarelaCaida(int respuestas)
    {
        lock (_candado)
        {
            _pasarelaCaida = respuestas;
        }
    }
}
