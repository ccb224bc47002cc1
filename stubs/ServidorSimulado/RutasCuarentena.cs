// Stand-in del backend de SysaDex (no es el servidor real): cuarentena, exclusiones y políticas.
using System.Globalization;

namespace SysaDex.Simulado;

public sealed partial class ServidorSimulado
{
    private static readonly string[] Modos = { "Bloqueo Automatico", "Solo Alertas" };
    private static readonly string[] Niveles = { "Bajo", "Medio", "Alto" };

    private Respuesta? RutaCuarentena(Peticion p) => (p.Metodo, p.Partes) switch
    {
        ("GET", ["quarantine"]) => Pagina(p, EnCuarentena(p.Cuenta), IncidenteJson),
        ("POST", ["quarantine", "lote", "restaurar"]) => ConReauth(p, "restaurar_cuarentena_lote", () => Lote(p, restaurar: true)),
        ("POST", ["quarantine", "lote", "eliminar"]) => ConReauth(p, "eliminar_cuarentena_lote", () => Lote(p, restaurar: false)),
        ("POST", ["quarantine", var id, "restore"]) => ConReauth(p, "restaurar_cuarentena", () => Restaurar(p, id)),
        ("DELETE", ["quarantine", var id]) => ConReauth(p, "eliminar_cuarentena", () => Eliminar(p.Cuenta, id)),
        ("GET", ["exclusions"]) => Ok(new { resultados = p.Cuenta.Exclusiones.Select(ExclusionJson).ToList() }),
        ("POST", ["exclusions"]) => ConReauth(p, "anadir_exclusion", () => AnadirExclusion(p)),
        ("DELETE", ["exclusions", var id]) => ConReauth(p, "quitar_exclusion", () =>
            p.Cuenta.Exclusiones.RemoveAll(e => e.Id == id) > 0 ? Ok() : NoEncontrado("Esa exclusión ya no existe.")),
        ("PUT", ["dashboard", "policies"]) => Politicas(p),
        _ => null,
    };

    private IEnumerable<Incidente> IncidentesDe(Cuenta c) =>
        _incidentes.Where(i => i.Cuenta == c).OrderByDescending(i => i.Fecha);

    private IEnumerable<Incidente> EnCuarentena(Cuenta c) => IncidentesDe(c).Where(i => i.Accion == "Cuarentena");

    private static object IncidenteJson(Incidente i) => new
    {
        id = i.Id,
        ruta_archivo_local = i.Ruta,
        referencia_soporte = i.Referencia,
        nivel_gravedad = i.Gravedad,
        metodo_deteccion = i.Metodo,
        fecha_deteccion = i.Fecha,
        hash_sha256 = i.Hash,
        equipo_hwid = i.EquipoHwid,
        accion_tomada = i.Accion,
        proceso_padre = i.Detalle.ProcesoPadre,
        usuario_windows = i.Detalle.UsuarioWindows,
        direccion_ip_origen = i.Detalle.IpOrigen,
        dominio_origen = i.Detalle.DominioOrigen,
        url_descarga = i.Detalle.UrlDescarga,
        fecha_descarga = i.Detalle.FechaDescarga,
        fecha_ejecucion = i.Detalle.FechaEjecucion,
        tamano_bytes = i.Detalle.TamanoBytes,
        entropia = i.Detalle.Entropia,
        tipo_amenaza = i.TipoAmenaza,
        familia = i.Familia,
    };

    private static object ExclusionJson(Exclusion e) => new
    {
        id = e.Id, equipo_hwid = e.EquipoHwid, tipo = e.Tipo, valor = e.Valor, origen = e.Origen,
        creado_por = e.CreadoPor, creado_en = e.CreadoEn.ToString("O", CultureInfo.InvariantCulture),
    };

    private static bool ConfirmoAmenaza(Peticion p) => p.Si("confirmo_amenaza") && p.Entero("aviso_version") == 1;

    /// <summary>Restaurar saca el archivo de la cuarentena y deja su hash excluido en la cuenta.</summary>
    private static void Liberar(Incidente i)
    {
        i.Accion = "Restaurado";
        if (!i.Cuenta.Exclusiones.Any(e => e.Tipo == "Hash" && Igual(e.Valor, i.Hash) && e.EquipoHwid is null))
            i.Cuenta.Exclusiones.Add(new Exclusion(NuevoId(), null, "Hash", i.Hash, "Restauracion", i.Cuenta.Usuario, Ahora));
    }

    private Respuesta Restaurar(Peticion p, string id)
    {
        if (!ConfirmoAmenaza(p))
            return Error(400, "CONFIRMACION_REQUERIDA", "Confirma que sabes que SysaDex lo detectó como amenaza.");
        if (EnCuarentena(p.Cuenta).FirstOrDefault(i => i.Id == id) is not { } incidente)
            return NoEncontrado("Ese archivo ya no está en la cuarentena.");
        Liberar(incidente);
        return Ok();
    }

    private Respuesta Eliminar(Cuenta c, string id)
    {
        if (EnCuarentena(c).FirstOrDefault(i => i.Id == id) is not { } incidente)
            return NoEncontrado("Ese archivo ya no está en la cuarentena.");
        incidente.Accion = "Eliminado";
        return Ok();
    }

    /// <summary>Restaura o elimina varios; los que ya no están en cuarentena se cuentan como omitidos.</summary>
    private Respuesta Lote(Peticion p, bool restaurar)
    {
        var ids = p.Lista("incidente_ids").Distinct().ToList();
        if (ids.Count is 0 or > 200)
            return Error(400, "LOTE_INVALIDO", "Elige entre 1 y 200 archivos.");
        if (restaurar && !p.Si("es_falso_positivo_seguro"))
            return Error(400, "CONFIRMACION_REQUERIDA", "Confirma que sabes que SysaDex los detectó como amenazas.");
        var enCuarentena = EnCuarentena(p.Cuenta).Where(i => ids.Contains(i.Id)).ToList();
        foreach (var incidente in enCuarentena)
        {
            if (restaurar) Liberar(incidente);
            else incidente.Accion = "Eliminado";
        }
        return Ok(new { hechos = enCuarentena.Count, omitidos = ids.Count - enCuarentena.Count });
    }

    /// <summary>Si una exclusión (de toda la cuenta o de un equipo) cubre un archivo detectado.</summary>
    private static bool Cubre(string tipo, string valor, string? hwid, Incidente i) =>
        (hwid is null || hwid == i.EquipoHwid) && tipo switch
        {
            "Hash" => Igual(valor, i.Hash),
            "Ruta" => i.Ruta.StartsWith(valor, StringComparison.OrdinalIgnoreCase),
            _ => i.Ruta.EndsWith("." + valor.TrimStart('.'), StringComparison.OrdinalIgnoreCase),
        };

    /// <summary>Añade una exclusión; si cubre algo que está en cuarentena, exige confirmar el aviso de amenaza.</summary>
    private Respuesta AnadirExclusion(Peticion p)
    {
        var c = p.Cuenta;
        string tipo = p.Texto("tipo"), valor = p.Texto("valor").Trim();
        string? hwid = p.Texto("equipo_hwid").Length > 0 ? p.Texto("equipo_hwid") : null;
        if (tipo is not ("Hash" or "Ruta" or "Extension") || valor.Length is 0 or > 1024 || (tipo == "Hash" && !EsHash(valor)))
            return Error(400, "EXCLUSION_INVALIDA", "Esa exclusión no es válida.");
        if (c.Exclusiones.Any(e => e.Tipo == tipo && Igual(e.Valor, valor) && e.EquipoHwid == hwid))
            return Error(409, "EXCLUSION_DUPLICADA", "Esa exclusión ya existe.");
        if (!ConfirmoAmenaza(p) && EnCuarentena(c).Any(i => Cubre(tipo, valor, hwid, i)))
            return Error(409, "CONFIRMACION_REQUERIDA",
                "SysaDex ya detectó como amenaza algo que esta exclusión cubre. Confírmalo para añadirla.");
        var exclusion = new Exclusion(NuevoId(), hwid, tipo, valor, "Manual", c.Usuario, Ahora);
        c.Exclusiones.Add(exclusion);
        return Creado(ExclusionJson(exclusion));
    }

    /// <summary>Un texto vacío deja la política como está; la respuesta es siempre la política vigente.</summary>
    private static Respuesta Politicas(Peticion p)
    {
        var c = p.Cuenta;
        string modo = p.Texto("modo_operacion"), nivel = p.Texto("nivel_heuristico");
        if ((modo.Length > 0 && !Modos.Contains(modo)) || (nivel.Length > 0 && !Niveles.Contains(nivel)))
            return Error(400, "POLITICA_INVALIDA", "Ese modo o nivel no existe.");
        if (modo.Length > 0) c.ModoOperacion = modo;
        if (nivel.Length > 0) c.NivelHeuristico = nivel;
        return Ok(new { modo_operacion = c.ModoOperacion, nivel_heuristico = c.NivelHeuristico });
    }
}
