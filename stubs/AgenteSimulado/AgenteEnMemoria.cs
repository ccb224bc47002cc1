// Stand-in del agente SysaDexService (no es el servicio real): el estado en memoria y lo que le hace cada
// comando del canal. Nada se guarda en disco ni se toca ningún archivo del usuario: sólo se leen para escanear.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SysaDex.AgenteSimulado;

/// <summary>Estado del agente simulado. Cada comando lo lee o lo cambia, siempre bajo el mismo candado.</summary>
internal sealed class AgenteEnMemoria : IDisposable
{
    /// <summary>La cadena de prueba EICAR: un archivo que la contiene queda retenido como detección.</summary>
    private static readonly byte[] Eicar =
        Encoding.ASCII.GetBytes(@"X5O!P%@AP[4\PZX54(P^)7CC)7}$EICAR-STANDARD-ANTIVIRUS-TEST-FILE!$H+H*");

    // El catálogo de familias del simulado: sólo la de EICAR.
    private const long FamiliaEicar = 1;
    private const string TipoEicar = "Otro";
    private const string NombreEicar = "Archivo de prueba";

    private const int PorPaginaRetenciones = 50;
    private const int PorPaginaCuarentena = 10;
    private const long TamanoMaximoLeido = 64L * 1024 * 1024;

    /// <summary>El simulado no tiene administrador que apruebe: una solicitud de unión se aprueba a este rato.</summary>
    private static readonly TimeSpan DemoraAprobacion = TimeSpan.FromSeconds(1);

    private readonly object _candado = new();
    private readonly IReadOnlyList<string>? _raices;
    private readonly string _hwid = Guid.NewGuid().ToString("N");

    // Vínculo con la red: la unión como estación y la inscripción como principal.
    private bool _configurado;
    private string _rol = "";
    private string _inscripcion = "";
    private string _faseUnion = "";
    private string _rolPedido = "";
    private DateTime _unionDesde;

    // El escaneo en curso o el último.
    private string? _fase;
    private long _revisados, _total, _detecciones;
    private DateTime? _ultimoEscaneo;
    private CancellationTokenSource? _cancelarEscaneo;

    // Retenciones, la cuarentena de este PC y los pedidos al administrador.
    private long _ultimaRetencion;
    private readonly SortedDictionary<long, Retencion> _retenciones = new();
    private readonly List<Incidente> _cuarentena = new();
    private readonly HashSet<string> _pedidos = new();

    // Programas detenidos por la defensa contra ransomware.
    private long _ultimoDetenido;
    private readonly SortedDictionary<long, Detenido> _detenidos = new();

    // Actualizaciones: la versión instalada, la publicada que aún no se instaló y la última instalación.
    private bool _actualizacionAuto = true;
    private long _comprobada;
    private string _version = "1.0.0";
    private string _disponible = "", _notas = "", _ultima = "", _ultimaVersion = "";
    private DateTime? _instalandoDesde;
    private static readonly TimeSpan DuracionDescarga = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan DuracionInstalacion = TimeSpan.FromSeconds(2);

    private sealed record Retencion(long Id, string Ruta, string Hash, DateTime VenceEn);
    private sealed record Incidente(string Id, string Ruta, string Referencia, DateTime Fecha);
    private static readonly TimeSpan PlazoRansomware = TimeSpan.FromMinutes(5);

    private sealed record Detenido(long Id, string Responsable, string Hash, string Orden, string Gravedad, DateTime Desde);

    public AgenteEnMemoria(IReadOnlyList<string>? raices) => _raices = raices;

    /// <summary>Atiende un comando «VERBO[:argumento]» y devuelve el JSON de la respuesta.</summary>
    public string Atender(string comando)
    {
        var dos = comando.IndexOf(':');
        var verbo = dos < 0 ? comando : comando[..dos];
        var arg = dos < 0 ? "" : comando[(dos + 1)..];
        lock (_candado)
        {
            AvanzarUnion();
            AvanzarActualizacion();
            object respuesta = verbo switch
            {
                "ESTADO" => Estado(),
                "BUSCAR_ACTUALIZACION" => Buscar(),
                "ACTUALIZAR_AHORA" => ActualizarAhora(),
                "ACTUALIZACION_AUTO" => CambiarAutomatica(arg),
                "RETENCIONES" => Retenciones(arg),
                "FAMILIAS" => new { ok = true, datos = new { familias = new[] { new { id = FamiliaEicar, tipo = TipoEicar, nombre = NombreEicar } } } },
                "CONFIRMAR" => Confirmar(arg),
                "SINCRONIZAR" => new { ok = true, sincronizando = true },
                "ESCANEAR" => Directory.Exists(arg) ? IniciarEscaneo(new[] { arg }) : Error("RUTA_INVALIDA"),
                "ESCANEAR_RAPIDO" => IniciarEscaneo(Raices(rapido: true)),
                "ESCANEAR_COMPLETO" => IniciarEscaneo(Raices(rapido: false)),
                "CANCELAR_ESCANEO" => Cancelar(),
                "UNIRSE" => PedirUnion("Estacion"),
                "INSCRIBIR_PRINCIPAL" => PedirUnion("Principal"),
                "UNIRSE_ESTADO" => new { fase = _faseUnion, codigo = "" },
                "CUARENTENA" => Cuarentena(arg),
                "PEDIR_REVISION" or "PEDIR_ELIMINACION" => PedirAlAdministrador(arg),
                "POLITICAS" => new { ok = true, datos = new { modo_operacion = "Bloqueo Automatico", nivel_heuristico = "Medio" } },
                "RANSOMWARE" => Ransomware(),
                "TERMINAR_RANSOMWARE" => Terminar(arg),
                "REFRESCAR_EXCLUSIONES" => new { ok = true, refrescando = true },
                _ => Error("COMANDO_DESCONOCIDO"),
            };
            return JsonSerializer.Serialize(respuesta);
        }
    }

    private static object Error(string codigo) => new { error = codigo };
    private static object Ok() => new { ok = true };
    private static string Fecha(DateTime utc) => utc.ToString("o", CultureInfo.InvariantCulture);

    private object Estado() => new
    {
        carpetas_seguras = true,
        configurado = _configurado,
        monitor_activo = true,
        sesion_activa = _configurado,
        proteccion_desactivada = false,
        hwid = _hwid,
        rol = _rol,
        backend_listo = true,
        inscripcion = _inscripcion,
        ultimo_escaneo = _ultimoEscaneo is { } u ? Fecha(u) : null,
        escaneo = _fase is null ? null : new
        {
            fase = _fase,
            revisados = _revisados,
            total = _total,
            detecciones = _detecciones,
            total_conocido = _fase != "contando",
        },
        primer_analisis_hecho = _ultimoEscaneo is not null,
        amsi = "activo",
        ransomware_suspendidos = _detenidos.Count,
        version = _version,
        actualizacion_auto = _actualizacionAuto,
        actualizacion_estado = EstadoActualizacion(),
        actualizacion_disponible = _disponible,
        actualizacion_notas = _notas,
        ultima_actualizacion = _ultima,
        ultima_actualizacion_version = _ultimaVersion,
        actualizacion_comprobada = _comprobada,
    };

    // ---- Actualizaciones -------------------------------------------------------------------

    private object Buscar()
    {
        _comprobada = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        return Ok();
    }

    private string EstadoActualizacion() => _instalandoDesde is { } desde
        ? DateTime.UtcNow - desde < DuracionDescarga ? "descargando" : "aplicando"
        : _disponible.Length > 0 ? "disponible" : _comprobada == 0 ? "" : "al_dia";

    /// <summary>Se publicó una versión más nueva que la instalada: queda disponible, con sus notas.</summary>
    public string? PublicarActualizacion(string version, string notas)
    {
        lock (_candado)
        {
            if (!System.Version.TryParse(version, out var nueva) || version.Split('.').Length != 3 || nueva <= System.Version.Parse(_version))
                return $"«{version}» no es una versión X.Y.Z más nueva que la instalada ({_version})";
            if (_instalandoDesde is not null) return "ya se está instalando otra versión";
            _disponible = version;
            _notas = notas;
            return null;
        }
    }

    /// <summary>Instalar la versión disponible: se descarga, se aplica y queda como la instalada.</summary>
    private object ActualizarAhora()
    {
        if (_disponible.Length == 0 || _instalandoDesde is not null) return Error("SIN_ACTUALIZACION");
        _instalandoDesde = DateTime.UtcNow;
        return Ok();
    }

    private void AvanzarActualizacion()
    {
        if (_instalandoDesde is not { } desde || DateTime.UtcNow - desde < DuracionDescarga + DuracionInstalacion) return;
        _instalandoDesde = null;
        _version = _ultimaVersion = _disponible;
        _ultima = "ok";
        _disponible = _notas = "";
        _comprobada = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    }

    private object CambiarAutomatica(string arg)
    {
        if (arg is not ("on" or "off")) return Error("PARAMETRO_INVALIDO");
        _actualizacionAuto = arg == "on";
        return Ok();
    }

    // ---- Retenciones y cuarentena ------------------------------------------------------------

    private object Retenciones(string arg)
    {
        long cursor = 0;
        if (arg.Length > 0 && !long.TryParse(arg, NumberStyles.None, CultureInfo.InvariantCulture, out cursor))
            return Error("ID_INVALIDO");
        var trozo = _retenciones.Values.Where(r => r.Id > cursor).Take(PorPaginaRetenciones + 1).ToList();
        var sigue = trozo.Count > PorPaginaRetenciones ? trozo[PorPaginaRetenciones - 1].Id : 0;
        return new
        {
            sigue,
            items = trozo.Take(PorPaginaRetenciones).Select(r => new
            {
                id = r.Id, familia_id = FamiliaEicar, ruta = r.Ruta, hash = r.Hash, vence_en = Fecha(r.VenceEn),
            }),
        };
    }

    /// <summary>Confirmar una retención la pasa a la cuarentena de este PC.</summary>
    private object Confirmar(string arg)
    {
        if (!long.TryParse(arg, NumberStyles.None, CultureInfo.InvariantCulture, out var id)) return Error("ID_INVALIDO");
        if (!_retenciones.Remove(id, out var r)) return Error("RETENCION_NO_ENCONTRADA");
        _cuarentena.Add(new Incidente(Guid.NewGuid().ToString(), r.Ruta, "SDX-" + r.Hash[..8].ToUpperInvariant(), DateTime.UtcNow));
        return Ok();
    }

    private object Cuarentena(string arg)
    {
        var pagina = 1;
        if (arg.Length > 0 && (!int.TryParse(arg, NumberStyles.None, CultureInfo.InvariantCulture, out pagina) || pagina < 1))
            return Error("PARAMETRO_INVALIDO");
        var resultados = _cuarentena
            .OrderByDescending(i => i.Fecha)
            .Skip((pagina - 1) * PorPaginaCuarentena)
            .Take(PorPaginaCuarentena)
            .Select(i => new
            {
                id = i.Id,
                ruta_archivo_local = i.Ruta,
                nivel_gravedad = "Alto",
                metodo_deteccion = "Firma",
                referencia_soporte = i.Referencia,
                fecha_deteccion = Fecha(i.Fecha),
                tipo_amenaza = TipoEicar,
                familia = NombreEicar,
            });
        return new { ok = true, datos = new { total = _cuarentena.Count, pagina, resultados } };
    }

    /// <summary>Un pedido de revisión o de eliminación queda pendiente del administrador; no se repite.</summary>
    private object PedirAlAdministrador(string id)
    {
        if (!_cuarentena.Any(i => i.Id == id)) return Error("BACKEND_404");
        if (!_pedidos.Add(id)) return Error("BACKEND_409");
        return Ok();
    }

    // ---- Escaneo ------------------------------------------------------------------------------

    private IReadOnlyList<string> Raices(bool rapido)
    {
        if (_raices is not null) return _raices;
        var perfil = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        return rapido
            ? new[] { "Desktop", "Downloads", "Documents" }.Select(c => Path.Combine(perfil, c)).Where(Directory.Exists).ToList()
            : new[] { perfil };
    }

    private object IniciarEscaneo(IReadOnlyList<string> carpetas)
    {
        if (_fase is "contando" or "escaneando") return Error("ESCANEO_EN_CURSO");
        _fase = "contando";
        _revisados = _total = _detecciones = 0;
        _cancelarEscaneo?.Dispose();
        var cancelar = _cancelarEscaneo = new CancellationTokenSource();
        _ = Task.Run(() => Escanear(carpetas, cancelar.Token));
        return Ok();
    }

    private object Cancelar()
    {
        if (_fase is not ("contando" or "escaneando")) return Error("SIN_ESCANEO");
        _cancelarEscaneo?.Cancel();
        return Ok();
    }

    /// <summary>Recorre las carpetas de verdad: primero cuenta los archivos, luego los lee buscando EICAR.</summary>
    private void Escanear(IReadOnlyList<string> carpetas, CancellationToken ct)
    {
        var opciones = new EnumerationOptions
        {
            RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint,
        };
        var archivos = new List<string>();
        try
        {
            foreach (var carpeta in carpetas)
                foreach (var archivo in Directory.EnumerateFiles(carpeta, "*", opciones))
                {
                    if (ct.IsCancellationRequested) { Fin("cancelado"); return; }
                    archivos.Add(archivo);
                    lock (_candado) _total = archivos.Count;
                }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Una carpeta que desaparece a mitad: se revisa lo que se alcanzó a contar.
        }

        lock (_candado) _fase = "escaneando";
        foreach (var archivo in archivos)
        {
            if (ct.IsCancellationRequested) { Fin("cancelado"); return; }
            var hash = HashSiTieneEicar(archivo);
            lock (_candado)
            {
                _revisados++;
                if (hash is null) continue;
                _detecciones++;
                // Un archivo ya retenido o en la cuarentena de este PC no se retiene otra vez.
                if (_retenciones.Values.Any(r => r.Ruta == archivo) || _cuarentena.Any(i => i.Ruta == archivo)) continue;
                var id = ++_ultimaRetencion;
                _retenciones[id] = new Retencion(id, archivo, hash, DateTime.UtcNow.AddDays(1));
            }
        }
        Fin("terminado");
    }

    private void Fin(string fase)
    {
        lock (_candado)
        {
            _fase = fase;
            if (fase == "terminado") _ultimoEscaneo = DateTime.UtcNow;
        }
    }

    /// <summary>El SHA-256 del archivo si contiene la cadena EICAR; si no, o si no se puede leer, <c>null</c>.</summary>
    private static string? HashSiTieneEicar(string ruta)
    {
        try
        {
            if (new FileInfo(ruta).Length > TamanoMaximoLeido) return null;
            var bytes = File.ReadAllBytes(ruta);
            return bytes.AsSpan().IndexOf(Eicar) >= 0 ? Convert.ToHexStringLower(SHA256.HashData(bytes)) : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    // ---- Unión a la red ------------------------------------------------------------------------

    /// <summary>La unión como estación (con el código) y la inscripción como principal (con el token) siguen las
    /// mismas fases: «Uniendo» hasta que se aprueba, y «Configurada» con el rol ya puesto.</summary>
    private object PedirUnion(string rol)
    {
        if (_configurado) return Error("YA_CONFIGURADO");
        if (_inscripcion == "Uniendo") return Error("EN_CURSO");
        _inscripcion = _faseUnion = "Uniendo";
        _rolPedido = rol;
        _unionDesde = DateTime.UtcNow;
        return new { ok = true, iniciado = true };
    }

    private void AvanzarUnion()
    {
        if (_inscripcion != "Uniendo" || DateTime.UtcNow - _unionDesde < DemoraAprobacion) return;
        _inscripcion = "";
        _faseUnion = "Configurada";
        _configurado = true;
        _rol = _rolPedido;
    }

    // ---- Defensa contra ransomware ---------------------------------------------------------------

    public long DetenerPrograma(string responsable, string orden, string gravedad)
    {
        string hash;
        try { hash = File.Exists(responsable) ? Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(responsable))) : ""; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { hash = ""; }
        lock (_candado)
        {
            var id = ++_ultimoDetenido;
            _detenidos[id] = new Detenido(id, responsable, hash, orden, gravedad, DateTime.UtcNow);
            return id;
        }
    }

    private object Ransomware() => new
    {
        items = _detenidos.Values.Select(d => new
        {
            id = d.Id, responsable = d.Responsable, hash = d.Hash, orden = d.Orden, gravedad = d.Gravedad,
            // Lo que le queda al plazo para decidir antes de que el programa detenido se cierre solo.
            segundos = Math.Max(0, (long)(PlazoRansomware - (DateTime.UtcNow - d.Desde)).TotalSeconds),
        }),
    };

    /// <summary>Terminar un programa detenido lo saca de la lista.</summary>
    private object Terminar(string arg)
    {
        if (!long.TryParse(arg, NumberStyles.None, CultureInfo.InvariantCulture, out var id)) return Error("ID_INVALIDO");
        return _detenidos.Remove(id) ? Ok() : Error("RANSOMWARE_NO_ENCONTRADO");
    }

    public void Dispose()
    {
        lock (_candado) _cancelarEscaneo?.Cancel();
    }
}
