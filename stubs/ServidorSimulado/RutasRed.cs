// Stand-in del backend de SysaDex (no es el servidor real): equipos de la red, incidentes, alertas,
// códigos de vinculación, solicitudes de unión y revisiones pedidas por las Estaciones.
using System.Security.Cryptography;

namespace SysaDex.Simulado;

public sealed partial class ServidorSimulado
{
    /// <summary>La versión más reciente del agente que publica el stand-in: la de los equipos que están al día.</summary>
    private const string VersionAgenteVigente = "1.0.0";

    private Respuesta? RutaRed(Peticion p) => (p.Metodo, p.Partes) switch
    {
        ("GET", ["dashboard", "network"]) => Ok(EquiposDe(p.Cuenta).Select(EquipoJson).ToList()),
        ("GET", ["dashboard", "incidents"]) => Pagina(p, DelEquipo(p, IncidentesDe(p.Cuenta), i => i.EquipoHwid), IncidenteJson),
        ("GET", ["dashboard", "network-alerts"]) => Pagina(p,
            DelEquipo(p, _alertas.Where(a => a.Cuenta == p.Cuenta).OrderByDescending(a => a.Fecha), a => a.EquipoHwid), AlertaJson),
        ("GET", ["equipos", "solicitudes"]) => Ok(_solicitudes
            .Where(s => s.Cuenta == p.Cuenta && s.Estado == "Pendiente").Select(SolicitudJson).ToList()),
        ("POST", ["equipos", "solicitudes", var id, "aprobar"]) => ConReauth(p, "aprobar_equipo", () => AprobarSolicitud(p.Cuenta, id)),
        ("POST", ["equipos", "solicitudes", var id, "rechazar"]) => RechazarSolicitud(p.Cuenta, id),
        ("GET", ["equipos", "solicitudes-restauracion"]) => Ok(_revisiones
            .Where(r => r.Incidente.Cuenta == p.Cuenta && (p.Consulta["estado"] is not { } e || r.Estado == e))
            .Select(RevisionJson).ToList()),
        ("POST", ["equipos", "solicitudes-restauracion", var id, "aprobar"]) =>
            ConReauth(p, "aprobar_restauracion", () => AprobarRevision(p, id, "Restauracion")),
        ("POST", ["equipos", "solicitudes-restauracion", var id, "aprobar-eliminacion"]) =>
            ConReauth(p, "aprobar_eliminacion", () => AprobarRevision(p, id, "Eliminacion")),
        ("POST", ["equipos", "solicitudes-restauracion", var id, "rechazar"]) => RechazarRevision(p.Cuenta, id),
        ("POST", ["equipos", "codigos-vinculacion"]) => GenerarCodigo(p.Cuenta),
        ("GET", ["equipos", var hwid]) => ConEquipo(p, hwid, Detalle),
        ("PUT", ["equipos", var hwid]) => ConReauth(p, "renombrar_equipo", () => ConEquipo(p, hwid, Renombrar)),
        ("DELETE", ["equipos", var hwid]) => ConReauth(p, "desvincular_equipo", () => ConEquipo(p, hwid, Desvincular)),
        ("POST", ["equipos", var hwid, "block"]) => ConReauth(p, "revocar_acceso", () => ConEquipo(p, hwid, (_, e) => Acceso(e, "Bloqueado"))),
        ("POST", ["equipos", var hwid, "unblock"]) => ConReauth(p, "restaurar_acceso", () => ConEquipo(p, hwid, (_, e) => Acceso(e, "Activo"))),
        ("POST", ["equipos", var hwid, "proteccion", "desactivar"]) =>
            ConReauth(p, "desactivar_proteccion", () => ConEquipo(p, hwid, DesactivarProteccion)),
        ("POST", ["equipos", var hwid, "scan", "omisiones"]) => ConReauth(p, "omitir_deteccion", () => ConEquipo(p, hwid, Omitir)),
        _ => null,
    };

    private IEnumerable<Equipo> EquiposDe(Cuenta c) => _equipos.Where(e => e.Cuenta == c);

    private static IEnumerable<T> DelEquipo<T>(Peticion p, IEnumerable<T> filas, Func<T, string> hwid) =>
        p.Consulta["equipo_hwid"] is { Length: > 0 } filtro ? filas.Where(f => hwid(f) == filtro) : filas;

    private Respuesta ConEquipo(Peticion p, string hwid, Func<Peticion, Equipo, Respuesta> hacer) =>
        EquiposDe(p.Cuenta).FirstOrDefault(e => e.Hwid == hwid) is { } equipo
            ? hacer(p, equipo)
            : NoEncontrado("Ese equipo no está en tu cuenta.");

    /// <summary>
    /// Desactualizado: su agente es anterior al vigente. En espera: es una Estación desactualizada cuyo Principal
    /// ya tiene el vigente, así que se pondrá al día sola.
    /// </summary>
    private object EquipoJson(Equipo e) => new
    {
        hwid = e.Hwid, nombre_pc = e.NombrePc, rol = e.Rol, estado = e.Estado, so_version = e.SoVersion,
        ultima_conexion = e.UltimaConexion, version_agente = e.Agente.VersionAgente, desactualizado = Desactualizado(e),
        en_espera = Desactualizado(e) && e.Rol != "Principal"
            && EquiposDe(e.Cuenta).Any(p => p.Rol == "Principal" && p.Agente.VersionAgente is not null && !Desactualizado(p)),
    };

    private static bool Desactualizado(Equipo e) =>
        Version.TryParse(e.Agente.VersionAgente, out var v) && v < Version.Parse(VersionAgenteVigente);

    private static object AlertaJson(AlertaRed a) => new
    {
        id = a.Id, equipo_hwid = a.EquipoHwid, proceso_local = a.Proceso, ip_destino = a.IpDestino,
        puerto_destino = a.Puerto, accion = a.Accion, fecha_intento = a.Fecha,
    };

    private static object SolicitudJson(SolicitudVinculacion s) => new
    {
        id = s.Id, hwid = s.Hwid, nombre_pc = s.NombrePc, so_version = s.SoVersion, ip_origen = s.IpOrigen,
        estado = s.Estado, creada_en = s.CreadaEn,
    };

    private object RevisionJson(Revision r) => new
    {
        id = r.Id,
        incidente_id = r.Incidente.Id,
        equipo_hwid = r.Incidente.EquipoHwid,
        tipo = r.Tipo,
        estado = r.Estado,
        pedida_en = r.PedidaEn,
        nombre_pc = _equipos.FirstOrDefault(e => e.Hwid == r.Incidente.EquipoHwid)?.NombrePc,
        ruta_archivo_local = r.Incidente.Ruta,
        nivel_gravedad = r.Incidente.Gravedad,
        referencia_soporte = r.Incidente.Referencia,
    };

    private Respuesta Detalle(Peticion p, Equipo e)
    {
        var hasta = e.ProteccionDesactivadaHasta > Ahora ? e.ProteccionDesactivadaHasta : null;
        return Ok(new
        {
            vinculado_en = e.VinculadoEn,
            proteccion_desactivada_hasta = hasta,
            incidentes_30d = _incidentes.Count(i => i.EquipoHwid == e.Hwid && i.Fecha > Ahora.AddDays(-30)),
            version_agente = e.Agente.VersionAgente,
            proteccion_activa = hasta is null,
            ultimo_escaneo = e.UltimoEscaneo,
            ip_privada = e.Agente.IpPrivada,
            ip_publica = e.IpPublica,
            mac_address = e.Agente.Mac,
            estado_reportado_en = e.UltimaConexion,
            version_firmas = e.Agente.VersionFirmas,
            version_reglas = e.Agente.VersionReglas,
            version_vigente = VersionAgenteVigente,
        });
    }

    private static Respuesta Renombrar(Peticion p, Equipo e)
    {
        var nombre = p.Texto("nombre_pc").Trim();
        if (nombre.Length is 0 or > 64)
            return Error(400, "NOMBRE_INVALIDO", "El nombre lleva de 1 a 64 caracteres.");
        e.NombrePc = nombre;
        return Ok();
    }

    private Respuesta Desvincular(Peticion p, Equipo e)
    {
        _equipos.Remove(e);
        AvisarCuenta(e.Cuenta, "equipo_desvinculado");
        return Ok();
    }

    private static Respuesta Acceso(Equipo e, string estado)
    {
        e.Estado = estado;
        if (estado == "Bloqueado") AvisarCuenta(e.Cuenta, "equipo_revocado");
        return Ok();
    }

    private static Respuesta DesactivarProteccion(Peticion p, Equipo e)
    {
        var minutos = p.Entero("duracion_minutos");
        if (minutos is < 1 or > 1440)
            return Error(400, "DURACION_INVALIDA", "La duración va de 1 a 1440 minutos.");
        e.ProteccionDesactivadaHasta = Ahora.AddMinutes(minutos);
        return Ok(new { hasta = e.ProteccionDesactivadaHasta.Value.ToString("yyyy-MM-dd HH:mm 'UTC'", System.Globalization.CultureInfo.InvariantCulture) });
    }

    /// <summary>Omitir: el agente de ese equipo ya no avisará de esos archivos (uno, o un lote de hasta 200).</summary>
    private static Respuesta Omitir(Peticion p, Equipo e)
    {
        var hashes = p.Texto("hash_sha256") is { Length: > 0 } uno ? new List<string> { uno } : p.Lista("hashes_sha256");
        if (hashes.Count is 0 or > 200 || !hashes.All(EsHash))
            return Error(400, "HASH_INVALIDO", "Envía entre 1 y 200 huellas SHA-256.");
        e.Omisiones.UnionWith(hashes);
        return Ok(new { omitidas = hashes.Count });
    }

    // -- Vinculación ------------------------------------------------------------------------------

    /// <summary>Un código «ABCD-EFGH2345» que vale 15 minutos para unir Estaciones a la cuenta.</summary>
    private static Respuesta GenerarCodigo(Cuenta c)
    {
        const string letras = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        var codigo = new CodigoVinculacion(
            RandomNumberGenerator.GetString(letras, 4) + "-" + RandomNumberGenerator.GetString(letras, 8), Ahora.AddMinutes(15));
        c.CodigosVinculacion.Add(codigo);
        return Ok(new { codigo = codigo.Codigo, expira_en = codigo.ExpiraEn });
    }

    /// <summary>Aprobar vincula el equipo si el plan lo permite; con la prueba elegida, la prueba empieza a contar.</summary>
    private Respuesta AprobarSolicitud(Cuenta c, string id)
    {
        if (_solicitudes.FirstOrDefault(s => s.Id == id && s.Cuenta == c && s.Estado == "Pendiente") is not { } solicitud)
            return NoEncontrado("Esa solicitud ya no está pendiente.");
        if (c.Situacion is not ("prueba_sin_iniciar" or "prueba_activa" or "activa" or "cancelada_vigente"))
            return Error(409, "PLAN_REQUERIDO", "Elige un plan o empieza la prueba gratuita para vincular equipos.");
        if (EquiposDe(c).Count() >= Limite(c))
            return Error(409, "LIMITE_EQUIPOS", "Tu plan no admite más equipos.");

        _equipos.RemoveAll(e => e.Hwid == solicitud.Hwid);
        _equipos.Add(new Equipo
        {
            Hwid = solicitud.Hwid, Cuenta = c, NombrePc = solicitud.NombrePc, SoVersion = solicitud.SoVersion,
            IpPublica = solicitud.IpOrigen, VinculadoEn = Ahora, UltimaConexion = Ahora, Rol = solicitud.Rol,
            Agente = solicitud.Agente,
        });
        solicitud.Estado = "Aprobada";
        if (c.Situacion == "prueba_sin_iniciar")
        {
            c.Situacion = "prueba_activa";
            c.ExpiraEn = Ahora.AddDays(10);
        }
        AvisarCuenta(c, "equipo_vinculado");
        return Ok();
    }

    private Respuesta RechazarSolicitud(Cuenta c, string id)
    {
        if (_solicitudes.FirstOrDefault(s => s.Id == id && s.Cuenta == c && s.Estado == "Pendiente") is not { } solicitud)
            return NoEncontrado("Esa solicitud ya no está pendiente.");
        solicitud.Estado = "Rechazada";
        return Ok();
    }

    // -- Revisiones pedidas por las Estaciones ----------------------------------------------------

    private Respuesta AprobarRevision(Peticion p, string id, string tipo)
    {
        if (_revisiones.FirstOrDefault(r => r.Id == id && r.Incidente.Cuenta == p.Cuenta && r.Estado == "Pendiente") is not { } revision)
            return NoEncontrado("Esa solicitud ya no está pendiente.");
        if (revision.Tipo != tipo)
            return Error(409, "TIPO_DISTINTO", "Esa solicitud es de otro tipo.");
        if (tipo == "Restauracion" && !ConfirmoAmenaza(p))
            return Error(400, "CONFIRMACION_REQUERIDA", "Confirma que sabes que SysaDex lo detectó como amenaza.");
        if (tipo == "Restauracion") Liberar(revision.Incidente);
        else revision.Incidente.Accion = "Eliminado";
        revision.Estado = "Aprobada";
        return Ok();
    }

    private Respuesta RechazarRevision(Cuenta c, string id)
    {
        if (_revisiones.FirstOrDefault(r => r.Id == id && r.Incidente.Cuenta == c && r.Estado == "Pendiente") is not { } revision)
            return NoEncontrado("Esa solicitud ya no está pendiente.");
        revision.Estado = "Rechazada";
        return Ok();
    }
}
