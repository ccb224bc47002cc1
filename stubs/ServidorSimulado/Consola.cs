// Stand-in del backend de SysaDex (no es el servidor real): las líneas que se escriben en su consola mientras
// corre, una por mensaje de otra parte (el agente de un equipo, una Estación, el equipo de SysaDex). Cada una
// pasa al método de OtrasPartes que hace ese trabajo; la respuesta dice lo que creó o por qué no.
// Ninguna línea marca una cuenta como pagada.
using System.Globalization;
using System.Text.RegularExpressions;

namespace SysaDex.Simulado;

public sealed partial class ServidorSimulado
{
    /// <summary>Las líneas que entiende la consola; un texto con espacios va entre comillas.</summary>
    public const string LineasDeConsola = """
        unir <código> <nombre_pc> [hwid=…] [so=…] [version=…] [ip=…] [ip_publica=…] [mac=…] [firmas=N] [reglas=N] [rol=Estacion|Principal]
        deteccion <equipo> <ruta> <sha256> [gravedad=Alto] [tipo=…] [familia=…] [proceso_padre=…] [usuario=…] [ip_origen=…] [dominio=…] [url=…] [fecha_descarga=…] [fecha_ejecucion=…] [tamano=N] [entropia=N]
        alerta <equipo> <proceso> <ip_destino> [puerto=N] [accion=Bloqueado|Permitido]
        revision <id_incidente> Restauracion|Eliminacion
        aviso sistema|promocion <título> <texto> [accion=abrir_actualizaciones|ver_plan|ver_equipos]
        terminos <correo> <versión_aceptada_anterior>
        (<equipo> es su hwid o su nombre)
        """;

    /// <summary>Atiende una línea de la consola y devuelve lo que hizo.</summary>
    public string Ejecutar(string linea)
    {
        var piezas = Regex.Matches(linea, "(?:[^\\s\"]+|\"[^\"]*\")+").Select(m => m.Value.Replace("\"", "")).ToList();
        bool EsOpcion(string pieza) => Regex.IsMatch(pieza, "^[a-z_]+=");
        var opciones = piezas.Where(EsOpcion).Select(p => p.Split('=', 2)).GroupBy(p => p[0]).ToDictionary(g => g.Key, g => g.Last()[1]);
        var a = piezas.Where(p => !EsOpcion(p)).ToList();
        string? Op(string clave) => opciones.GetValueOrDefault(clave);
        T? Valor<T>(string clave) where T : struct, IParsable<T> => Op(clave) is not { } v ? null
            : T.TryParse(v, CultureInfo.InvariantCulture, out var x) ? x : throw new FormatException($"«{clave}={v}» no es un valor válido");
        try
        {
            lock (_candado)
            {
                var nuevoHwid = Op("hwid") ?? Guid.NewGuid().ToString("N");
                string Hwid(string equipo) => _equipos.FirstOrDefault(e => Igual(e.NombrePc, equipo))?.Hwid ?? equipo;
                return (a.FirstOrDefault(), a.Count) switch
                {
                    (null, _) => "",
                    ("unir", 3) => UnirEquipo(a[1], nuevoHwid, a[2], Op("so"), Op("ip_publica"),
                            new DatosAgente(Op("version"), Op("ip"), Op("mac"), Valor<int>("firmas"), Valor<int>("reglas")), Op("rol") ?? "Estacion")
                            is { } id ? $"solicitud {id} del equipo {nuevoHwid}: apruébala en Monitor de red" : "rechazada: ese código no existe o ya venció",
                    ("deteccion", 4) => ReportarDeteccion(Hwid(a[1]), a[2], a[3], Op("gravedad") ?? "Alto", Op("tipo"), Op("familia"),
                            new DetalleDeteccion(Op("proceso_padre"), Op("usuario"), Op("ip_origen"), Op("dominio"), Op("url"),
                                Valor<DateTime>("fecha_descarga"), Valor<DateTime>("fecha_ejecucion"), Valor<long>("tamano"), Valor<double>("entropia")))
                        is { } id ? $"incidente {id}" : "rechazada: ese equipo no está vinculado",
                    ("alerta", 4) => ReportarAlertaRed(Hwid(a[1]), a[2], a[3], Valor<int>("puerto"), Op("accion") ?? "Bloqueado")
                        is { } id ? $"alerta {id}" : "rechazada: ese equipo no está vinculado",
                    ("revision", 3) when a[2] is "Restauracion" or "Eliminacion" => PedirRevision(a[1], a[2])
                        is { } id ? $"revisión {id}" : "rechazada: ese incidente no está en cuarentena",
                    ("aviso", 4) when a[1] is "sistema" or "promocion" => $"aviso {PublicarAviso(a[1], a[2], a[3], Op("accion"))}",
                    ("terminos", 3) => TerminosAceptadosEn(a[1], a[2])
                        ? $"{a[1]} aceptó los términos {a[2]}; los vigentes son los {VersionTerminos}"
                        : $"rechazada: no hay cuenta con ese correo o «{a[2]}» no es anterior a {VersionTerminos}",
                    _ => "línea no válida; estas son las que hay:\n" + LineasDeConsola,
                };
            }
        }
        catch (FormatException ex)
        {
            return "rechazada: " + ex.Message;
        }
    }
}
