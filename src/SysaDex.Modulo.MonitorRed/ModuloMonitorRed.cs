/*
 * Builds the network console as one view made in code and wires it to a message bus. Actions that
 * need data publish a request message, and each reply arrives through a subscription that updates
 * the controls. A single CrearVista call creates four overlapping views: the device list, the
 * device detail, the device information and the incident sheet. It moves between them by toggling
 * Visibility. Its nested functions share local state: the device list, the open device, the loaded
 * pages of that device's incidents and alerts, its latest detail reply, and the expiry of a link
 * code. A one-second timer counts the code down and, every fifteenth tick, requests the pending
 * lists again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using SysaDex.Gui.Nucleo;

namespace SysaDex.Modulo.MonitorRed;

/// <summary>
/// Consola del Principal para su red personal: qué equipos tiene, cuáles están
/// conectados, qué incidentes llegaron desde ellos y qué alertas de red hay.
///
/// Desde aquí se vinculan equipos nuevos, se aprueban las solicitudes y revisiones que
/// piden las Estaciones y se actúa sobre los equipos (revocarlos, restaurarles el
/// acceso, renombrarlos o desvincularlos).
/// </summary>
public sealed partial class ModuloMonitorRed : IModulo
{
    /// <summary>
    /// Accepts 2 to 40 characters, each a Unicode letter, a digit, a space, an underscore or a
    /// hyphen. The pattern is anchored at both ends, so "PC de casa" passes while "PC#1" or a
    /// single letter fails. The rename box accepts up to 60 characters, so a name longer than 40 is
    /// caught here rather than by the box.
    /// </summary>
    [GeneratedRegex("^[\\p{L}\\p{N} _-]{2,40}$")]
    private static partial Regex NombreValido();

    /// <summary>
    /// All state lives in locals captured by the nested functions and handlers below, so each call
    /// builds an independent view with its own subscriptions and timer. The result is the root
    /// Grid, and the first data requests are published before it is returned.
    /// </summary>
    public FrameworkElement CrearVista(ContextoModulo contexto)
    {
        var bus = contexto.Bus;
        // The device list from the last successful reply, empty until then. The
        // EquiposActualizados handler replaces it as a whole rather than editing it. The activity
        // and alert columns read it to turn a Hwid into a name.
        IReadOnlyList<EquipoRed> equipos = Array.Empty<EquipoRed>();
        // The device whose detail is shown, or null while the list is on screen. Most handlers
        // check it first. Replies tagged with a different Hwid are dropped by comparing against
        // it.
        EquipoRed? abierto = null;

        // El detalle del equipo abierto, y sus incidentes y alertas por páginas.
        DetalleEquipoActualizado? detalleActual = null;
        // Incidents of the open device that have been loaded so far, growing page by page.
        // totalEquipo is the server's full count and paginaEquipo the last page received, so
        // "Mostrar más" asks for paginaEquipo + 1.
        var incidentesEquipo = new List<IncidenteRed>();
        int totalEquipo = 0, paginaEquipo = 0;
        // The same paging state for the open device's network alerts. It is kept separate so
        // incidents and alerts page independently of each other.
        var alertasEquipo = new List<AlertaDeRed>();
        int totalAlertasEquipo = 0, paginaAlertasEquipo = 0;

        var estadoLista = Texto(12, true, new Thickness(0, 0, 0, 12));
        var estadoDetalle = Texto(12.5, true, new Thickness(0, 0, 0, 12));
        var filas = new StackPanel();
        var contador = Texto(13, true, new Thickness(0));
        var actividad = new StackPanel();
        var alertasRed = new StackPanel();
        AutomationProperties.SetAutomationId(alertasRed, "red_alertas_lista");
        // Placeholders shown until the first network-wide incident and alert replies replace these
        // panels' children.
        actividad.Children.Add(TextoSuelto("Consultando…"));
        alertasRed.Children.Add(TextoSuelto("Consultando…"));

        var botonActualizar = BotonSimple("Actualizar", "red_actualizar");
        var botonVincular = BotonConIcono("Icono.Plug", "Vincular equipo", "red_vincular");

        var cabecera = new Grid { Margin = new Thickness(0, 4, 0, 14) };
        cabecera.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        cabecera.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        contador.VerticalAlignment = VerticalAlignment.Center;
        var botones = new StackPanel { Orientation = Orientation.Horizontal };
        botonActualizar.Margin = new Thickness(0, 0, 8, 0);
        botones.Children.Add(botonActualizar);
        botones.Children.Add(botonVincular);
        Grid.SetColumn(contador, 0);
        Grid.SetColumn(botones, 1);
        cabecera.Children.Add(contador);
        cabecera.Children.Add(botones);

        var instruccionesCodigo = Texto(12.5, true, new Thickness(0, 0, 0, 10));
        instruccionesCodigo.Text = "En el otro PC, instala SysaDex y elige «Unirse a una red». Escribe este código:";
        // Being read-only still lets the user select and copy the code, while the text itself
        // comes only from the generation reply.
        var cajaCodigo = new TextBox
        {
            IsReadOnly = true,
            FontSize = 24,
            FontFamily = new FontFamily("Cascadia Mono, Consolas"),
            HorizontalAlignment = HorizontalAlignment.Left,
            MinWidth = 280,
            Padding = new Thickness(12, 6, 12, 6),
            Margin = new Thickness(0, 0, 0, 8),
            TextAlignment = TextAlignment.Center,
        };
        AutomationProperties.SetAutomationId(cajaCodigo, "red_codigo");
        var pieCodigo = Texto(12, true, new Thickness(0, 0, 0, 8));
        var errorCodigo = Texto(12, false, new Thickness(0, 0, 0, 8));
        errorCodigo.SetResourceReference(TextBlock.ForegroundProperty, "Brocha.Amenaza");
        var otroCodigo = BotonSimple("Generar otro código", "red_otro_codigo");
        otroCodigo.Margin = new Thickness(0, 0, 8, 0);
        var cerrarCodigo = BotonSimple("Cerrar", "red_cerrar_codigo");
        var panelCodigo = Tarjeta(new StackPanel
        {
            Children =
            {
                Subtitulo("Vincular un equipo", new Thickness(0, 0, 0, 8)),
                instruccionesCodigo,
                cajaCodigo,
                pieCodigo,
                errorCodigo,
                new StackPanel { Orientation = Orientation.Horizontal, Children = { otroCodigo, cerrarCodigo } },
            },
        }, borde: "Brocha.Borde.Alto");
        // The link-code card stays collapsed until GenerarCodigo shows it.
        panelCodigo.Visibility = Visibility.Collapsed;
        panelCodigo.Margin = new Thickness(0, 0, 0, 16);
        // Expiry instant of the code on screen, compared with DateTime.UtcNow by the countdown.
        // Null means no live code, and then the countdown does nothing.
        DateTime? codigoExpira = null;

        // Lo que cada Estación aún no confirmó y que pide mover una cuarentena: restaurar
        // un archivo o eliminarlo para siempre. El Principal decide, nunca ella sola.
        var filasRevisiones = new StackPanel();
        var avisoRevisiones = Texto(12, true, new Thickness(0, 0, 0, 10));
        avisoRevisiones.Text = "Una Estación no restaura ni elimina archivos por su cuenta: te lo pide a ti. Comprueba el archivo antes de aprobar; si dudas, rechaza (el archivo sigue en su cuarentena).";
        var seccionRevisiones = Tarjeta(new StackPanel
        {
            Children =
            {
                Subtitulo("Revisiones pedidas por tus Estaciones", new Thickness(0, 0, 0, 4)),
                avisoRevisiones,
                filasRevisiones,
            },
        }, borde: "Brocha.Advertencia");
        // Hidden until MostrarRevisiones finds at least one pending review. The link-request
        // section below follows the same rule through MostrarSolicitudes.
        seccionRevisiones.Visibility = Visibility.Collapsed;
        seccionRevisiones.Margin = new Thickness(0, 0, 0, 16);

        var filasSolicitudes = new StackPanel();
        var avisoSolicitudes = Texto(12, true, new Thickness(0, 0, 0, 10));
        avisoSolicitudes.Text = "Aprueba solo si reconoces el equipo: quedará como Estación (ve su propia protección y cuarentena, no el resto de tu red).";
        var seccionSolicitudes = Tarjeta(new StackPanel
        {
            Children =
            {
                Subtitulo("Solicitudes de vinculación", new Thickness(0, 0, 0, 4)),
                avisoSolicitudes,
                filasSolicitudes,
            },
        }, borde: "Brocha.Advertencia");
        seccionSolicitudes.Visibility = Visibility.Collapsed;
        seccionSolicitudes.Margin = new Thickness(0, 0, 0, 16);

        // The header and every device row are built from the same FilaEquipos grid, so their four
        // columns line up.
        var encabezadoTabla = FilaEquipos();
        encabezadoTabla.Margin = new Thickness(12, 0, 12, 6);
        AñadirColumna(encabezadoTabla, 0, Encabezado("Equipo"));
        AñadirColumna(encabezadoTabla, 1, Encabezado("Rol"));
        AñadirColumna(encabezadoTabla, 2, Encabezado("Estado"));
        AñadirColumna(encabezadoTabla, 3, Encabezado("Último contacto"));

        var cuerpoTabla = new StackPanel { Children = { encabezadoTabla, filas } };
        var tablaEquipos = Tarjeta(cuerpoTabla, borde: "Brocha.Borde", relleno: new Thickness(14));
        tablaEquipos.VerticalAlignment = VerticalAlignment.Top;

        var panelActividad = new StackPanel { Children =
        {
            Subtitulo("Actividad de la red", new Thickness(0, 0, 0, 10)),
            actividad,
        } };
        var columnaActividad = new Border { Padding = new Thickness(4, 14, 0, 0), Child = panelActividad };

        var avisoAlertasRed = Texto(11.5, true, new Thickness(0, 0, 0, 10));
        avisoAlertasRed.Text = "Conexiones que un programa de tus equipos abrió hacia servidores maliciosos conocidos. SysaDex avisa; en esta versión no bloquea la conexión.";
        var panelAlertasRed = new StackPanel { Children =
        {
            Subtitulo("Alertas de red", new Thickness(0, 0, 0, 4)),
            avisoAlertasRed,
            alertasRed,
        } };
        var columnaAlertasRed = new Border
        {
            Padding = new Thickness(4, 20, 0, 0),
            Margin = new Thickness(0, 22, 0, 0),
            BorderThickness = new Thickness(0, 1, 0, 0),
            Child = panelAlertasRed,
        };
        columnaAlertasRed.SetResourceReference(Border.BorderBrushProperty, "Brocha.Borde");

        // La actividad y las alertas de red van una sobre otra en la columna lateral.
        var cuerpo = new PanelDosColumnas
        {
            AnchoLateral = 320,
            AnchoMinimoPrincipal = 380,
            Separacion = 18,
            Children = { tablaEquipos, new StackPanel { Margin = new Thickness(0), Children = { columnaActividad, columnaAlertasRed } } },
        };

        // The main list view, which starts visible while the detail, information and incident
        // views start collapsed.
        var vistaLista = new ContentControl
        {
            IsTabStop = false,
            Content = new StackPanel
            {
                Margin = new Thickness(32, 18, 28, 24),
                Children =
                {
                    Titulo("Monitor de Red"),
                    cabecera,
                    panelCodigo,
                    estadoLista,
                    seccionSolicitudes,
                    seccionRevisiones,
                    cuerpo,
                },
            },
        };

        // ── Detalle de un equipo ─────────────────────────────────────────────
        var volver = new Button { Content = "‹ Monitor de Red", HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 14) };
        volver.SetResourceReference(FrameworkElement.StyleProperty, "BotonEnlace");
        AutomationProperties.SetAutomationId(volver, "red_volver");
        AutomationProperties.SetName(volver, "Volver a Monitor de Red");

        var nombreEquipo = Titulo("");
        nombreEquipo.Margin = new Thickness(0);

        var iconoEquipo = new Border { Width = 44, Height = 44, CornerRadius = new CornerRadius(12), Margin = new Thickness(0, 0, 14, 0), VerticalAlignment = VerticalAlignment.Center };
        iconoEquipo.SetResourceReference(Border.BackgroundProperty, "Brocha.Wash");
        var estadoEquipoPildora = new ContentControl { HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 4, 0, 0) };
        var bloqueNombre = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Children = { nombreEquipo, estadoEquipoPildora } };
        var cabeceraDetalle = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 16), Children = { iconoEquipo, bloqueNombre } };

        var resumen = new WrapPanel { Margin = new Thickness(0, 0, 0, 4) };
        AutomationProperties.SetAutomationId(resumen, "red_resumen");

        var notaPrincipal = Texto(12, true, new Thickness(0, 10, 0, 0));
        notaPrincipal.Text = "El equipo Principal no se puede revocar ni desvincular.";

        var botonRevocar = BotonConIcono("Icono.Lock", "Revocar acceso", "red_revocar");
        botonRevocar.Margin = new Thickness(0, 0, 8, 0);
        var botonRestaurar = BotonSimple("Restaurar acceso", "red_restaurar");
        botonRestaurar.Margin = new Thickness(0, 0, 8, 0);
        var botonDesvincular = BotonSimple("Desvincular equipo", "red_desvincular");
        botonDesvincular.SetResourceReference(FrameworkElement.StyleProperty, "BotonPeligro");
        var botonRenombrarAbierto = BotonSimple("Renombrar equipo", "red_renombrar");
        botonRenombrarAbierto.Margin = new Thickness(0, 0, 8, 0);

        var accionesAbierto = new WrapPanel();
        // One uniform margin is applied to all four action buttons, replacing the margins given to
        // some of them a few lines earlier.
        foreach (var b in new[] { botonRenombrarAbierto, botonRevocar, botonRestaurar, botonDesvincular })
        {
            b.Margin = new Thickness(0, 0, 8, 8);
            accionesAbierto.Children.Add(b);
        }

        // Renombrar en su propia tarjeta, no como una cajita suelta encima de las acciones.
        var cajaNombre = new TextBox { Width = 260, MaxLength = 60, MinHeight = 34, Margin = new Thickness(0, 0, 8, 0) };
        AutomationProperties.SetAutomationId(cajaNombre, "red_nombre_nuevo");
        AutomationProperties.SetName(cajaNombre, "Nombre nuevo del equipo");
        var guardarNombre = BotonSimple("Guardar", "red_guardar_nombre");
        guardarNombre.Margin = new Thickness(0, 0, 8, 0);
        guardarNombre.SetResourceReference(FrameworkElement.StyleProperty, "BotonPrimario");
        var cancelarNombre = BotonSimple("Cancelar", "red_cancelar_nombre");
        var errorNombre = Texto(12, false, new Thickness(0, 6, 0, 0));
        errorNombre.SetResourceReference(TextBlock.ForegroundProperty, "Brocha.Amenaza");
        var filaNombre = new WrapPanel();
        cajaNombre.Margin = new Thickness(0, 0, 8, 6);
        guardarNombre.Margin = new Thickness(0, 0, 8, 6);
        cancelarNombre.Margin = new Thickness(0, 0, 0, 6);
        filaNombre.Children.Add(cajaNombre);
        filaNombre.Children.Add(guardarNombre);
        filaNombre.Children.Add(cancelarNombre);

        // The rename card starts collapsed and is shown only by the rename button.
        var cajaRenombrar = Tarjeta(new StackPanel { Children = { filaNombre, errorNombre } }, borde: "Brocha.Borde.Alto");
        cajaRenombrar.Visibility = Visibility.Collapsed;
        cajaRenombrar.Margin = new Thickness(0, 0, 0, 12);

        // Los incidentes de este equipo, filtrables y paginados.
        var cuentaIncidentes = Texto(12, true, new Thickness(0, 0, 0, 10));
        // The left padding of 34 leaves room for the search icon, which sits over the box in the
        // same Grid cell.
        var buscar = new TextBox { Width = 260, MinHeight = 34, Padding = new Thickness(34, 6, 10, 6) };
        AutomationProperties.SetAutomationId(buscar, "red_buscar");
        AutomationProperties.SetName(buscar, "Buscar incidente");
        var gravedad = new ComboBox { Width = 150 };
        // Item order matters: AplicarFiltros maps SelectedIndex 1 to 4 to stored severity values,
        // so inserting or reordering items changes what each choice filters.
        foreach (var nombre in new[] { "Toda gravedad", "Crítico", "Alto", "Medio", "Bajo" })
        {
            gravedad.Items.Add(nombre);
        }
        gravedad.SelectedIndex = 0;
        AutomationProperties.SetAutomationId(gravedad, "red_gravedad");
        AutomationProperties.SetName(gravedad, "Filtrar por gravedad");
        var fila = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
        var lupa = Icono("Icono.Search", 16, "Brocha.Texto.Terciario");
        // The icon ignores hit testing so that clicks over it reach the text box underneath.
        lupa.IsHitTestVisible = false;
        lupa.HorizontalAlignment = HorizontalAlignment.Left;
        lupa.VerticalAlignment = VerticalAlignment.Center;
        lupa.Margin = new Thickness(11, 0, 0, 0);
        var buscadorEquipo = new Grid { Margin = new Thickness(0, 0, 8, 0) };
        buscadorEquipo.Children.Add(buscar);
        buscadorEquipo.Children.Add(lupa);
        fila.Children.Add(buscadorEquipo);
        fila.Children.Add(gravedad);

        var encabezadoIncidentes = FilaIncidentes();
        encabezadoIncidentes.Margin = new Thickness(12, 0, 12, 4);
        foreach (var columna in new[] { "Archivo", "Gravedad", "Fecha" })
        {
            // The column index is the header's position in the same array, giving 0, 1 and 2 to
            // match the three columns of FilaIncidentes.
            AñadirColumna(encabezadoIncidentes, Array.IndexOf(new[] { "Archivo", "Gravedad", "Fecha" }, columna), Encabezado(columna));
        }
        var filasIncidentes = new StackPanel();
        var botonMas = BotonSimple("Mostrar más", "red_mas");
        botonMas.HorizontalAlignment = HorizontalAlignment.Left;
        botonMas.Margin = new Thickness(0, 8, 0, 0);
        // The "Mostrar más" button stays hidden until AplicarFiltros finds fewer incidents loaded
        // than the server total.
        botonMas.Visibility = Visibility.Collapsed;

        // Un equipo puede tener muchas alertas de red: se piden y se paginan aparte,
        // con su botón propio.
        var cuentaAlertas = Texto(12, true, new Thickness(0, 0, 0, 10));
        AutomationProperties.SetAutomationId(cuentaAlertas, "red_alertas_cuenta");
        var filasAlertas = new StackPanel();
        AutomationProperties.SetAutomationId(filasAlertas, "red_alertas_equipo");
        var botonMasAlertas = BotonSimple("Mostrar más alertas", "red_alertas_mas");
        botonMasAlertas.HorizontalAlignment = HorizontalAlignment.Left;
        botonMasAlertas.Margin = new Thickness(0, 8, 0, 0);
        botonMasAlertas.Visibility = Visibility.Collapsed;

        var botonInfoCompleta = BotonSimple("Ver información completa ›", "red_mas_info");
        botonInfoCompleta.HorizontalAlignment = HorizontalAlignment.Left;
        botonInfoCompleta.Margin = new Thickness(0, 4, 0, 14);
        botonInfoCompleta.SetResourceReference(FrameworkElement.StyleProperty, "BotonEnlace");

        // The text of this button is set by RefrescarCabeceraEquipo to the open device's name.
        var botonVolverInfo = new Button { HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 14) };
        botonVolverInfo.SetResourceReference(FrameworkElement.StyleProperty, "BotonEnlace");
        AutomationProperties.SetAutomationId(botonVolverInfo, "red_info_volver");
        AutomationProperties.SetName(botonVolverInfo, "Volver al equipo");
        var tituloInfo = Titulo("Información del equipo");
        tituloInfo.Margin = new Thickness(0, 0, 0, 22);
        var rejillaInfo = new WrapPanel();
        AutomationProperties.SetAutomationId(rejillaInfo, "red_info_rejilla");
        var cierreInfo = Texto(12, true, new Thickness(0, 10, 0, 0));
        AutomationProperties.SetAutomationId(cierreInfo, "red_info_cierre");
        var vistaInfo = new ContentControl
        {
            IsTabStop = false,
            Visibility = Visibility.Collapsed,
            Content = new StackPanel { Margin = new Thickness(32, 18, 28, 24), Children = { botonVolverInfo, tituloInfo, rejillaInfo, cierreInfo } },
        };

        // Un incidente abierto desde la tabla del equipo, con su ficha completa.
        var botonVolverIncidente = new Button { HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 14), Content = "‹ Equipo" };
        botonVolverIncidente.SetResourceReference(FrameworkElement.StyleProperty, "BotonEnlace");
        AutomationProperties.SetAutomationId(botonVolverIncidente, "red_incidente_volver");
        AutomationProperties.SetName(botonVolverIncidente, "Volver al equipo");

        var contenidoIncidente = new StackPanel();
        AutomationProperties.SetAutomationId(contenidoIncidente, "red_incidente_ficha");
        var vistaIncidente = new ContentControl
        {
            IsTabStop = false,
            Visibility = Visibility.Collapsed,
            Content = new StackPanel
            {
                Margin = new Thickness(32, 18, 28, 24),
                Children = { botonVolverIncidente, contenidoIncidente },
            },
        };

        var vistaDetalle = new ContentControl
        {
            IsTabStop = false,
            Visibility = Visibility.Collapsed,
            Content = new StackPanel
            {
                Margin = new Thickness(32, 18, 28, 24),
                Children =
                {
                    volver,
                    cabeceraDetalle,
                    resumen,
                    botonInfoCompleta,
                    estadoDetalle,
                    accionesAbierto,
                    notaPrincipal,
                    cajaRenombrar,
                    new StackPanel
                    {
                        Margin = new Thickness(0, 24, 0, 0),
                        Children =
                        {
                            Subtitulo("Incidentes de este equipo", new Thickness(0, 0, 0, 2)),
                            cuentaIncidentes,
                            fila,
                            encabezadoIncidentes,
                            filasIncidentes,
                            botonMas,
                        },
                    },
                    Subtitulo("Alertas de red de este equipo", new Thickness(0, 28, 0, 2)),
                    cuentaAlertas,
                    filasAlertas,
                    botonMasAlertas,
                },
            },
        };

        // The four views share one Grid cell and overlap. Navigation only toggles their
        // Visibility, so each view keeps its controls and contents between visits.
        var raiz = new Grid { Children = { vistaLista, vistaDetalle, vistaInfo, vistaIncidente } };

        void MostrarIncidente(IncidenteRed i)
        {
            // The sheet is given the open device's name, or null when no device is open.
            var ficha = ConstructorFicha.Construir(i.Ruta, i.Gravedad, i.Metodo, i.Accion, i.Referencia, i.Fecha, abierto?.NombrePc, i.Ficha);
            // Abierto desde este equipo: nombrarlo en vez del genérico "Volver al equipo".
            botonVolverIncidente.Content = "‹ " + (abierto?.NombrePc ?? "Equipo");
            AutomationProperties.SetName(botonVolverIncidente, "Volver a " + (abierto?.NombrePc ?? "el equipo"));
            contenidoIncidente.Children.Clear();
            // The previous sheet is removed first, so the panel never holds more than one
            // incident.
            contenidoIncidente.Children.Add(VistaFicha.Crear(ficha, null, null));
            vistaDetalle.Visibility = Visibility.Collapsed;
            vistaIncidente.Visibility = Visibility.Visible;
            DesplazarArriba(vistaIncidente);
        }
        // Going back shows the detail view only while a device is still open.
        botonVolverIncidente.Click += (_, _) =>
        {
            vistaIncidente.Visibility = Visibility.Collapsed;
            if (abierto is not null)
            {
                vistaDetalle.Visibility = Visibility.Visible;
            }
        };

        // Writes to both status lines, so the message is visible whether the list or the detail
        // view is on screen.
        void MostrarEstado(string texto)
        {
            estadoLista.Text = texto;
            estadoDetalle.Text = texto;
        }

        // La información completa del equipo abierto.
        void AlVerInformacion(object sender, RoutedEventArgs args)
        {
            if (abierto is null)
            {
                return;
            }
            // The information is drawn at once from whatever detail is held, which is null before
            // the first reply. It is drawn again when the fresh reply arrives.
            RefrescarFichaEquipo();
            vistaDetalle.Visibility = Visibility.Collapsed;
            vistaInfo.Visibility = Visibility.Visible;
            DesplazarArriba(vistaInfo);
            // El detalle se vuelve a pedir cada vez que se abre esta vista.
            bus.Publicar(new SolicitarDetalleEquipo(abierto.Hwid));
        }

        void AlVolverDeInformacion(object sender, RoutedEventArgs args)
        {
            vistaInfo.Visibility = Visibility.Collapsed;
            if (abierto is not null)
            {
                vistaDetalle.Visibility = Visibility.Visible;
            }
        }

        // Rebuilds the summary cells of the detail view and the grouped cells of the information
        // view from the open device record plus the latest detail reply. It must run whenever
        // either of them changes. The header refresh and the DetalleEquipoActualizado handler both
        // call it.
        void RefrescarFichaEquipo()
        {
            if (abierto is null)
            {
                return;
            }
            // El detalle llega del servidor aparte de la lista: la ficha junta los dos.
            var info = FichaEquipo.Construir(abierto, detalleActual, DateTime.UtcNow);
            resumen.Children.Clear();
            foreach (var dato in info.Resumen)
            {
                resumen.Children.Add(CeldaDato(dato, 205, 14));
            }
            rejillaInfo.Children.Clear();
            foreach (var grupo in info.Grupos)
            {
                rejillaInfo.Children.Add(SeccionDatos(grupo));
            }
            cierreInfo.Text = info.Cierre;
            // An empty closing text hides the line instead of leaving a blank gap.
            cierreInfo.Visibility = info.Cierre.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        void RefrescarCabeceraEquipo()
        {
            if (abierto is null)
            {
                return;
            }
            // Status and role are compared as exact strings. Any status other than "Bloqueado"
            // counts as not revoked, and any role other than "Principal" is treated as a station.
            bool bloqueado = abierto.Estado == "Bloqueado";
            bool principal = abierto.Rol == "Principal";
            nombreEquipo.Text = abierto.NombrePc;
            estadoEquipoPildora.Content = Pildora(
                bloqueado ? "Acceso revocado" : "Conectado a tu cuenta",
                bloqueado ? Nivel.Mal : Nivel.Bien);
            // El icono dice de un vistazo el tipo de equipo, igual que en la lista.
            iconoEquipo.Child = Icono(principal ? "Icono.Desktop" : "Icono.Laptop", 22, "Brocha.Texto.Secundario");
            // Icono returns a Viewbox, which is then centred inside the 44 by 44 rounded border.
            if (iconoEquipo.Child is FrameworkElement iconoEquipoElemento)
            {
                iconoEquipoElemento.HorizontalAlignment = HorizontalAlignment.Center;
                iconoEquipoElemento.VerticalAlignment = VerticalAlignment.Center;
            }
            botonVolverInfo.Content = "‹ " + abierto.NombrePc;
            AutomationProperties.SetName(botonVolverInfo, "Volver a " + abierto.NombrePc);
            RefrescarFichaEquipo();
            // El Principal no se revoca ni se desvincula; a una Estación le corresponde
            // el botón de su estado.
            botonRevocar.Visibility = !principal && !bloqueado ? Visibility.Visible : Visibility.Collapsed;
            botonRestaurar.Visibility = !principal && bloqueado ? Visibility.Visible : Visibility.Collapsed;
            botonDesvincular.Visibility = principal ? Visibility.Collapsed : Visibility.Visible;
            notaPrincipal.Visibility = principal ? Visibility.Visible : Visibility.Collapsed;
        }

        void AplicarFiltros()
        {
            // Filtering works only on incidents already loaded, not on the server. The search is a
            // case-insensitive substring match on the file path.
            var busqueda = buscar.Text.Trim();
            // «Toda gravedad» (y cualquier elección inesperada) quita el filtro.
            string? filtroGravedad = gravedad.SelectedIndex switch
            {
                1 => "Critico",
                2 => "Alto",
                3 => "Medio",
                4 => "Bajo",
                _ => null,
            };
            filasIncidentes.Children.Clear();
            var mostrados = incidentesEquipo
                .Where(i => (filtroGravedad is null || i.Gravedad == filtroGravedad)
                    && (busqueda.Length == 0 || i.Ruta.Contains(busqueda, StringComparison.OrdinalIgnoreCase)))
                .ToList();
            foreach (var i in mostrados)
            {
                filasIncidentes.Children.Add(FilaIncidenteEquipo(i, MostrarIncidente));
            }
            // Example: a total of 120, with 50 loaded and 12 passing the filters, gives "120
            // incidente(s) en total · mostrando 12 de 50 cargado(s).". The no-incidents message is
            // chosen from the server total, not from the filtered count.
            cuentaIncidentes.Text = totalEquipo == 0
                ? "Este equipo no tiene incidentes."
                : $"{totalEquipo} incidente(s) en total · mostrando {mostrados.Count} de {incidentesEquipo.Count} cargado(s).";
            // El encabezado solo sirve de algo si hay filas que leer debajo.
            encabezadoIncidentes.Visibility = mostrados.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            // The button depends on loaded versus total rather than on the filtered rows. It stays
            // visible while pages remain, even when the filter hides every row.
            botonMas.Visibility = incidentesEquipo.Count < totalEquipo ? Visibility.Visible : Visibility.Collapsed;
        }

        void RefrescarAlertasEquipo()
        {
            filasAlertas.Children.Clear();
            foreach (var alerta in alertasEquipo)
            {
                // Null is passed as the device so the rows omit the device-name prefix, since
                // every row belongs to the open device.
                filasAlertas.Children.Add(FilaAlertaRed(alerta, null));
            }
            cuentaAlertas.Text = totalAlertasEquipo == 0
                ? "Sin alertas de red en este equipo."
                : $"{totalAlertasEquipo} alerta(s) en total · mostrando {alertasEquipo.Count}. SysaDex avisa; en esta versión no bloquea la conexión.";
            // Visible while fewer alerts are loaded than the server total. For example, 20 loaded
            // of 45 keeps it visible.
            botonMasAlertas.Visibility = alertasEquipo.Count < totalAlertasEquipo ? Visibility.Visible : Visibility.Collapsed;
        }

        void AbrirEquipo(EquipoRed equipo)
        {
            // All per-device state is reset before anything is shown, so rows, detail and filters
            // from the previously opened device cannot appear under this one. The emptied lists
            // are drawn first, then the views switch, and only then are page 1 of incidents, page
            // 1 of alerts and the detail requested.
            abierto = equipo;
            incidentesEquipo.Clear();
            totalEquipo = 0;
            paginaEquipo = 0;
            cajaRenombrar.Visibility = Visibility.Collapsed;
            vistaInfo.Visibility = Visibility.Collapsed;
            vistaIncidente.Visibility = Visibility.Collapsed;
            detalleActual = null;
            // Clearing the search box and resetting the combo can fire their change events, which
            // just run AplicarFiltros again on the emptied list.
            buscar.Text = "";
            gravedad.SelectedIndex = 0;
            estadoDetalle.Text = "";
            alertasEquipo.Clear();
            totalAlertasEquipo = 0;
            paginaAlertasEquipo = 0;
            AplicarFiltros();
            RefrescarAlertasEquipo();
            RefrescarCabeceraEquipo();
            vistaLista.Visibility = Visibility.Collapsed;
            vistaDetalle.Visibility = Visibility.Visible;
            DesplazarArriba(vistaDetalle);
            bus.Publicar(new SolicitarIncidentesRed(equipo.Hwid, 1));
            bus.Publicar(new SolicitarAlertasRed(equipo.Hwid, 1));
            bus.Publicar(new SolicitarDetalleEquipo(equipo.Hwid));
        }

        void CerrarEquipo()
        {
            // With abierto cleared, late replies for this device fail the Hwid checks in the
            // handlers and are ignored.
            abierto = null;
            detalleActual = null;
            // Ningún otro panel queda a la vista: taparía la lista.
            vistaInfo.Visibility = Visibility.Collapsed;
            vistaIncidente.Visibility = Visibility.Collapsed;
            vistaDetalle.Visibility = Visibility.Collapsed;
            vistaLista.Visibility = Visibility.Visible;
            DesplazarArriba(vistaLista);
        }

        // ── Lista ────────────────────────────────────────────────────────────
        void RefrescarListaEquipos()
        {
            // Rebuilds the whole table from equipos every time. For example, one device gives "1
            // equipo vinculado a tu cuenta", while zero or three give the plural wording.
            filas.Children.Clear();
            contador.Inlines.Clear();
            contador.Inlines.Add(new Run(equipos.Count.ToString(CultureInfo.InvariantCulture)) { FontWeight = FontWeights.SemiBold });
            contador.Inlines.Add(new Run(equipos.Count == 1 ? " equipo vinculado a tu cuenta" : " equipos vinculados a tu cuenta"));

            // With no devices, the column header is hidden and a single text line takes the place
            // of the rows.
            encabezadoTabla.Visibility = equipos.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            if (equipos.Count == 0)
            {
                filas.Children.Add(TextoSuelto("Todavía no hay equipos vinculados a tu cuenta."));
            }

            foreach (var equipo in equipos)
            {
                bool bloqueado = equipo.Estado == "Bloqueado";
                bool principal = equipo.Rol == "Principal";

                var fila = FilaEquipos();
                var nombre = new TextBlock { Text = equipo.NombrePc, FontSize = 13.5, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
                nombre.SetResourceReference(TextBlock.ForegroundProperty, "Brocha.Texto.Principal");
                var icono = Icono(principal ? "Icono.Desktop" : "Icono.Laptop", 18, "Brocha.Texto.Secundario");
                icono.Margin = new Thickness(0, 0, 10, 0);
                var celdaNombre = new StackPanel { Orientation = Orientation.Horizontal, Children = { icono, nombre } };
                var rol = Texto(12.5, true, new Thickness(0));
                rol.Text = principal ? "Principal" : "Estación";
                // Status precedence: revoked beats waiting, waiting beats outdated, and only a
                // device with none of the three shows as connected.
                var estado = bloqueado
                    ? Pildora("Acceso revocado", Nivel.Mal)
                    : equipo.EnEspera
                        ? Pildora("Por actualizar", Nivel.Neutro)
                        : equipo.Desactualizado
                            ? Pildora("Desactualizado", Nivel.Aviso)
                            : Pildora("Conectado", Nivel.Bien);
                // Tooltips are added only to waiting or outdated devices that are not revoked. The
                // outdated message ends differently for the Principal.
                if (!bloqueado && equipo.EnEspera)
                {
                    estado.ToolTip = "Conectado. Tiene la versión " + equipo.VersionAgente + " y se actualizará sola en cuanto el equipo Principal lleve un rato funcionando bien con la nueva.";
                }
                else if (!bloqueado && equipo.Desactualizado)
                {
                    estado.ToolTip = "Tiene la versión " + equipo.VersionAgente + " y hay una más nueva. Se actualizará sola" + (principal ? "." : " cuando el equipo Principal ya la tenga.");
                }
                var contacto = Texto(12.5, true, new Thickness(0));
                contacto.Text = HaceCuanto(equipo.UltimaConexion);
                AñadirColumna(fila, 0, celdaNombre);
                AñadirColumna(fila, 1, rol);
                AñadirColumna(fila, 2, estado);
                AñadirColumna(fila, 3, contacto);

                // Each row is one Button styled as a table row. The lambda captures this
                // iteration's equipo, so each row opens its own device.
                var boton = new Button { Content = fila, Margin = new Thickness(0, 1, 0, 1) };
                boton.SetResourceReference(FrameworkElement.StyleProperty, "FilaTabla");
                AutomationProperties.SetName(boton, equipo.NombrePc);
                // Each row's automation id embeds the device Hwid, which keeps the ids distinct
                // across rows.
                AutomationProperties.SetAutomationId(boton, "red_equipo_" + equipo.Hwid);
                boton.Click += (_, _) => AbrirEquipo(equipo);
                filas.Children.Add(boton);
            }
        }

        // Requests everything the main view shows: devices, page 1 of network-wide incidents and
        // alerts (a null Hwid), link requests and reviews. It runs on creation, from the refresh
        // button, and whenever this module is shown again.
        void SolicitarDatosIniciales()
        {
            bus.Publicar(new SolicitarListaEquipos());
            bus.Publicar(new SolicitarIncidentesRed(null, 1));
            bus.Publicar(new SolicitarAlertasRed(null, 1));
            bus.Publicar(new SolicitarListaSolicitudes());
            bus.Publicar(new SolicitarListaRevisiones());
        }
        void MostrarRevisiones(IReadOnlyList<SolicitudRevision> todas)
        {
            filasRevisiones.Children.Clear();
            // Only pending reviews are listed, oldest request first. The section hides when none
            // remain.
            var pendientes = todas.Where(r => r.Estado == "Pendiente").OrderBy(r => r.PedidaEn).ToList();
            seccionRevisiones.Visibility = pendientes.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
            foreach (var r in pendientes)
            {
                bool esEliminacion = r.Tipo == "Eliminacion";
                // When the review carries no device name, the raw Hwid is shown instead.
                string equipoNombre = r.NombrePc ?? r.EquipoHwid;
                var titulo = new TextBlock
                {
                    Text = (esEliminacion ? "Eliminar de la cuarentena · " : "Restaurar archivo · ") + equipoNombre,
                    FontWeight = FontWeights.SemiBold,
                    TextWrapping = TextWrapping.Wrap,
                };
                titulo.SetResourceReference(TextBlock.ForegroundProperty, "Brocha.Texto.Principal");
                var ruta = new TextBlock { Text = r.Ruta ?? "(ruta desconocida)", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0) };
                ruta.SetResourceReference(TextBlock.ForegroundProperty, "Brocha.Texto.Principal");
                var explicacion = new TextBlock
                {
                    Text = $"{r.Gravedad ?? "?"} · Ref. {r.Referencia ?? "—"} · pedida {HaceCuanto(r.PedidaEn)}. " + (esEliminacion
                        ? "Si apruebas, la Estación borra su copia para siempre; el registro queda en tu historial."
                        : "Si apruebas, el archivo vuelve a su carpeta y deja de detectarse en tu cuenta."),
                    FontSize = 12,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 2, 0, 8),
                };
                explicacion.SetResourceReference(TextBlock.ForegroundProperty, "Brocha.Texto.Secundario");
                var botonAprobar = BotonSimple(esEliminacion ? "Aprobar eliminación" : "Aprobar restauración", "red_revision_aprobar_" + r.Id);
                botonAprobar.Margin = new Thickness(0, 0, 8, 0);
                var botonRechazar = BotonSimple("Rechazar", "red_revision_rechazar_" + r.Id);
                // These handlers capture this iteration's r and only publish its id, type and
                // display name. The rows are rebuilt only by MostrarRevisiones, so a handled
                // review stays on screen until a later list reply, such as the fifteen-second
                // refresh, drops it.
                botonAprobar.Click += (_, _) => bus.Publicar(new SolicitarAprobarRevision(r.Id, r.Tipo, r.NombrePc ?? r.EquipoHwid, r.Ruta ?? "(ruta desconocida)"));
                botonRechazar.Click += (_, _) => bus.Publicar(new SolicitarRechazarRevision(r.Id, r.Tipo, r.NombrePc ?? r.EquipoHwid));
                var acciones = new StackPanel { Orientation = Orientation.Horizontal, Children = { botonAprobar, botonRechazar } };
                var fila = new StackPanel { Margin = new Thickness(0, 0, 0, 14), Children = { titulo, ruta, explicacion, acciones } };
                filasRevisiones.Children.Add(fila);
            }
        }

        void MostrarSolicitudes(IReadOnlyList<SolicitudVinculacion> todas)
        {
            filasSolicitudes.Children.Clear();
            // Only pending link requests are listed, oldest first, and the section hides when none
            // remain.
            var pendientes = todas.Where(s => s.Estado == "Pendiente").OrderBy(s => s.CreadaEn).ToList();
            seccionSolicitudes.Visibility = pendientes.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
            foreach (var s in pendientes)
            {
                var titulo = new TextBlock { Text = s.NombrePc, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
                titulo.SetResourceReference(TextBlock.ForegroundProperty, "Brocha.Texto.Principal");
                // Missing system, IP or other fields are replaced by fixed wording, so the line
                // always reads completely.
                var datos = new TextBlock
                {
                    Text = $"{s.SoVersion ?? "Sistema desconocido"} · IP {s.IpOrigen ?? "desconocida"} · pidió unirse {HaceCuanto(s.CreadaEn)}\nIdentificador: {s.Hwid}",
                    FontSize = 12,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 2, 0, 8),
                };
                datos.SetResourceReference(TextBlock.ForegroundProperty, "Brocha.Texto.Secundario");
                var aprobar = BotonSimple("Aprobar", "red_aprobar_" + s.Id);
                aprobar.Margin = new Thickness(0, 0, 8, 0);
                var rechazar = BotonSimple("Rechazar", "red_rechazar_" + s.Id);
                aprobar.Click += (_, _) => bus.Publicar(new SolicitarAprobarSolicitud(s.Id, s.NombrePc));
                rechazar.Click += (_, _) => bus.Publicar(new SolicitarRechazarSolicitud(s.Id, s.NombrePc));
                var acciones = new StackPanel { Orientation = Orientation.Horizontal, Children = { aprobar, rechazar } };
                var fila = new StackPanel { Margin = new Thickness(0, 0, 0, 12), Children = { titulo, datos, acciones } };
                filasSolicitudes.Children.Add(fila);
            }
        }

        void ActualizarTemporizadorCodigo()
        {
            // Nothing is done while the panel is hidden or while no code is live.
            if (panelCodigo.Visibility != Visibility.Visible || codigoExpira is null)
            {
                return;
            }
            // Example: 4 minutes 5 seconds left gives "Vence en 04:05". When the time runs out,
            // the code is wiped and codigoExpira is cleared, so later ticks stop at the guard
            // above.
            var resto = codigoExpira.Value - DateTime.UtcNow;
            if (resto <= TimeSpan.Zero)
            {
                cajaCodigo.Text = "";
                codigoExpira = null;
                pieCodigo.Text = "El código venció. Genera otro.";
            }
            else
            {
                pieCodigo.Text = $"Vence en {(int)resto.TotalMinutes:00}:{resto.Seconds:00} · sirve una sola vez · tendrás que aprobar el equipo antes de que se una. Nadie necesita tu contraseña.";
            }
        }
        void GenerarCodigo()
        {
            // Wipes any previous code and error and shows the panel in a waiting state before
            // publishing, so an old code never stays visible next to a new request. The reply is
            // handled by the CodigoVinculacionGenerado subscription.
            errorCodigo.Text = "";
            cajaCodigo.Text = "";
            codigoExpira = null;
            pieCodigo.Text = "Generando el código...";
            panelCodigo.Visibility = Visibility.Visible;
            bus.Publicar(new SolicitarCodigoVinculacion());
        }
        botonVincular.Click += (_, _) => GenerarCodigo();
        otroCodigo.Click += (_, _) => GenerarCodigo();
        // Closing discards the code as well, so the countdown has nothing left to update.
        cerrarCodigo.Click += (_, _) =>
        {
            cajaCodigo.Text = "";
            codigoExpira = null;
            panelCodigo.Visibility = Visibility.Collapsed;
        };
        // A single one-second timer drives both the code countdown and, every fifteenth tick, the
        // periodic refresh.
        var temporizador = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        int tics = 0;
        temporizador.Tick += (_, _) =>
        {
            ActualizarTemporizadorCodigo();
            // tics counts up to 15 and restarts, so the lists below are requested about every 15
            // seconds while the timer runs.
            if (++tics >= 15)
            {
                tics = 0;
                bus.Publicar(new SolicitarListaSolicitudes());
                bus.Publicar(new SolicitarListaRevisiones());
                bus.Publicar(new SolicitarAlertasRed(null, 1));
                // Con más páginas de alertas cargadas, la primera de nuevo las borraría.
                if (abierto is not null && paginaAlertasEquipo <= 1)
                {
                    bus.Publicar(new SolicitarAlertasRed(abierto.Hwid, 1));
                }
            }
        };

        // Starting on Loaded and stopping on Unloaded ties the timer to the view being in the
        // visual tree.
        raiz.Loaded += (_, _) => temporizador.Start();
        raiz.Unloaded += (_, _) => temporizador.Stop();

        botonInfoCompleta.Click += AlVerInformacion;
        botonVolverInfo.Click += AlVolverDeInformacion;
        botonActualizar.Click += (_, _) => SolicitarDatosIniciales();
        volver.Click += (_, _) => CerrarEquipo();
        buscar.TextChanged += (_, _) => AplicarFiltros();
        gravedad.SelectionChanged += (_, _) => AplicarFiltros();
        // Asks for the next page. Its reply has a page number above 1, so the handler appends it
        // instead of replacing the list.
        botonMas.Click += (_, _) =>
        {
            if (abierto is not null)
            {
                bus.Publicar(new SolicitarIncidentesRed(abierto.Hwid, paginaEquipo + 1));
            }
        };
        botonMasAlertas.Click += (_, _) =>
        {
            if (abierto is not null)
            {
                bus.Publicar(new SolicitarAlertasRed(abierto.Hwid, paginaAlertasEquipo + 1));
            }
        };
        botonRenombrarAbierto.Click += (_, _) =>
        {
            if (abierto is null)
            {
                return;
            }
            // The box is prefilled with the current name and fully selected, so typing replaces
            // it.
            cajaNombre.Text = abierto.NombrePc;
            errorNombre.Text = "";
            cajaRenombrar.Visibility = Visibility.Visible;
            cajaNombre.Focus();
            cajaNombre.SelectAll();
        };
        cancelarNombre.Click += (_, _) => cajaRenombrar.Visibility = Visibility.Collapsed;
        guardarNombre.Click += (_, _) =>
        {
            if (abierto is null)
            {
                return;
            }
            // The name is trimmed before validation, so "  PC 2  " is checked and sent as "PC 2".
            var nombre = cajaNombre.Text.Trim();
            if (!NombreValido().IsMatch(nombre))
            {
                errorNombre.Text = "El nombre debe tener entre 2 y 40 caracteres: letras, números, espacios, guion o guion bajo.";
                return;
            }
            // An unchanged name closes the card without publishing anything.
            if (nombre == abierto.NombrePc)
            {
                cajaRenombrar.Visibility = Visibility.Collapsed;
                return;
            }
            errorNombre.Text = "";
            // The card stays open until AccionEquipoCompletada reports a successful "renombrar".
            // The request carries both the old name and the new one.
            bus.Publicar(new SolicitarRenombrarEquipo(abierto.Hwid, abierto.NombrePc, nombre));
        };
        // These buttons only publish. The outcome comes back through AccionEquipoCompletada, which
        // shows the message.
        botonRevocar.Click += (_, _) => { if (abierto is not null) { bus.Publicar(new SolicitarRevocarEquipo(abierto.Hwid, abierto.NombrePc)); } };
        botonRestaurar.Click += (_, _) => { if (abierto is not null) { bus.Publicar(new SolicitarRestaurarEquipo(abierto.Hwid, abierto.NombrePc)); } };
        botonDesvincular.Click += (_, _) => { if (abierto is not null) { bus.Publicar(new SolicitarDesvincularEquipo(abierto.Hwid, abierto.NombrePc)); } };

        // Each subscription runs its body through Dispatcher.Invoke, so controls are touched on
        // the view's thread whatever thread delivers the message.
        bus.Suscribir<EquiposActualizados>(e => raiz.Dispatcher.Invoke(() =>
        {
            // An error leaves the current list in place and only shows the message.
            if (e.Error is not null)
            {
                MostrarEstado(e.Error);
                return;
            }
            equipos = e.Items;
            RefrescarListaEquipos();
            if (abierto is not null)
            {
                // The open device is matched by Hwid. Its fresh record replaces abierto, so the
                // header, buttons and information reflect changes such as a rename or a revoke.
                var refrescado = equipos.FirstOrDefault(x => x.Hwid == abierto.Hwid);
                if (refrescado is null)
                {
                    // Lo desvincularon desde aquí o desde otro lado.
                    CerrarEquipo();
                }
                else
                {
                    abierto = refrescado;
                    RefrescarCabeceraEquipo();
                }
            }
        }));

        bus.Suscribir<IncidentesRedActualizados>(e => raiz.Dispatcher.Invoke(() =>
        {
            // A null Hwid marks the network-wide reply that feeds the side column, not the open
            // device's list.
            if (e.Hwid is null)
            {
                // Lista global: la columna de actividad de la red.
                actividad.Children.Clear();
                if (e.Error is not null)
                {
                    actividad.Children.Add(TextoSuelto(e.Error));
                    return;
                }
                if (e.Items.Count == 0)
                {
                    actividad.Children.Add(TextoSuelto("Sin actividad reciente."));
                    return;
                }
                // Only the first 8 items are drawn. Each device name comes from the equipos list
                // held at that moment, with fallback text when no device matches.
                foreach (var i in e.Items.Take(8))
                {
                    string? nombre = equipos.FirstOrDefault(x => x.Hwid == i.EquipoHwid)?.NombrePc;
                    actividad.Children.Add(FilaActividad(i, nombre ?? "equipo desvinculado"));
                }
                return;
            }
            // Replies for another device, or replies that arrive after the detail was closed, are
            // ignored.
            if (abierto is null || e.Hwid != abierto.Hwid)
            {
                return;
            }
            if (e.Error is not null)
            {
                estadoDetalle.Text = e.Error;
                return;
            }
            // Page 1 or lower replaces the loaded list, and later pages are appended, as "Mostrar
            // más" requests them.
            if (e.Pagina <= 1)
            {
                incidentesEquipo.Clear();
            }
            incidentesEquipo.AddRange(e.Items);
            totalEquipo = e.Total;
            paginaEquipo = e.Pagina;
            AplicarFiltros();
        }));

        // Sin equipo, son las alertas de toda la red para el lateral; con equipo, la
        // página de alertas del equipo abierto.
        bus.Suscribir<AlertasRedActualizadas>(e => raiz.Dispatcher.Invoke(() =>
        {
            // The same split as for incidents: a null Hwid fills the side column with at most 8
            // alerts, named from the current device list.
            if (e.Hwid is null)
            {
                alertasRed.Children.Clear();
                if (e.Error is not null)
                {
                    alertasRed.Children.Add(TextoSuelto(e.Error));
                    return;
                }
                if (e.Items.Count == 0)
                {
                    alertasRed.Children.Add(TextoSuelto("Sin alertas de red."));
                    return;
                }
                foreach (var a in e.Items.Take(8))
                {
                    string? nombre = equipos.FirstOrDefault(x => x.Hwid == a.EquipoHwid)?.NombrePc;
                    alertasRed.Children.Add(FilaAlertaRed(a, nombre ?? "equipo desvinculado"));
                }
                return;
            }
            if (abierto is null || e.Hwid != abierto.Hwid)
            {
                return;
            }
            if (e.Error is not null)
            {
                cuentaAlertas.Text = e.Error;
                return;
            }
            // Page 1 or lower replaces the open device's alerts, and later pages are appended.
            if (e.Pagina <= 1)
            {
                alertasEquipo.Clear();
            }
            alertasEquipo.AddRange(e.Items);
            totalAlertasEquipo = e.Total;
            paginaAlertasEquipo = e.Pagina;
            RefrescarAlertasEquipo();
        }));

        bus.Suscribir<AccionEquipoCompletada>(e => raiz.Dispatcher.Invoke(() =>
        {
            // The message is shown with a ✓ or ✗ prefix, and on failure nothing else changes.
            MostrarEstado((e.Exito ? "✓ " : "✗ ") + e.Mensaje);
            if (!e.Exito)
            {
                return;
            }
            if (e.Accion == "renombrar")
            {
                // El servidor ya aplicó el nombre nuevo: la caja de renombrar sobra.
                cajaRenombrar.Visibility = Visibility.Collapsed;
            }
            if (e.Accion == "desvincular")
            {
                CerrarEquipo();
            }
            // After any successful action, page 1 of the network-wide incidents and alerts is
            // requested again.
            bus.Publicar(new SolicitarIncidentesRed(null, 1));
            bus.Publicar(new SolicitarAlertasRed(null, 1));
        }));
        bus.Suscribir<DetalleEquipoActualizado>(e => raiz.Dispatcher.Invoke(() =>
        {
            // A detail reply for a device other than the open one is ignored.
            if (abierto is null || e.Hwid != abierto.Hwid)
            {
                return;
            }
            // An error is shown both in the detail status and as the closing line of the
            // information view.
            if (e.Error is not null)
            {
                estadoDetalle.Text = e.Error;
                cierreInfo.Text = e.Error;
                cierreInfo.Visibility = Visibility.Visible;
                return;
            }
            // The reply itself is kept as detalleActual, and RefrescarFichaEquipo merges it with
            // the device record.
            detalleActual = e;
            estadoDetalle.Text = "";
            RefrescarFichaEquipo();
        }));
        // Errors from the link-request list go only to the list status line. The review handler
        // below does the same.
        bus.Suscribir<SolicitudesActualizadas>(e => raiz.Dispatcher.Invoke(() =>
        {
            if (e.Error is not null)
            {
                estadoLista.Text = e.Error;
                return;
            }
            MostrarSolicitudes(e.Items);
        }));
        bus.Suscribir<RevisionesActualizadas>(e => raiz.Dispatcher.Invoke(() =>
        {
            if (e.Error is not null)
            {
                estadoLista.Text = e.Error;
                return;
            }
            MostrarRevisiones(e.Items);
        }));
        bus.Suscribir<AccionRevisionCompletada>(e => raiz.Dispatcher.Invoke(() =>
        {
            MostrarEstado((e.Exito ? "✓ " : "✗ ") + e.Mensaje);
        }));
        bus.Suscribir<CodigoVinculacionGenerado>(e => raiz.Dispatcher.Invoke(() =>
        {
            // The reply counts as failed when it carries an error or lacks either the code or its
            // expiry. A generic message is used when no error text came with it.
            if (e.Error is not null || e.Codigo is null || e.ExpiraEn is null)
            {
                cajaCodigo.Text = "";
                codigoExpira = null;
                pieCodigo.Text = "";
                errorCodigo.Text = e.Error ?? "No se pudo generar el código.";
                return;
            }
            errorCodigo.Text = "";
            cajaCodigo.Text = e.Codigo;
            codigoExpira = e.ExpiraEn;
            // The countdown text is updated at once instead of waiting up to a second for the next
            // tick.
            ActualizarTemporizadorCodigo();
        }));
        bus.Suscribir<AccionSolicitudCompletada>(e => raiz.Dispatcher.Invoke(() =>
        {
            MostrarEstado((e.Exito ? "✓ " : "✗ ") + e.Mensaje);
            // Un código ya usado no sirve para otro equipo: al aprobarlo o rechazarlo
            // se acaba la ventana y no vale la pena dejarlo a la vista.
            if (e.Exito && e.Accion is "aprobar" or "rechazar")
            {
                cajaCodigo.Text = "";
                codigoExpira = null;
                panelCodigo.Visibility = Visibility.Collapsed;
            }
        }));
        // This subscription receives every ModuloMostrado message and compares the id with this
        // module's manifest, so data is requested again only when this module is the one shown. It
        // switches to the view's thread only for the requests, because the check itself touches no
        // control.
        bus.Suscribir<ModuloMostrado>(e =>
        {
            if (e.IdModulo == contexto.Manifiesto.Id)
            {
                raiz.Dispatcher.Invoke(() => SolicitarDatosIniciales());
            }
        });

        // The first requests are published before the view is returned, so replies may arrive
        // before it is loaded.
        SolicitarDatosIniciales();
        return raiz;
    }

    /// <summary>
    /// Lleva al principio el primer <see cref="ScrollViewer"/> que contiene la vista.
    /// </summary>
    private static void DesplazarArriba(DependencyObject vista)
    {
        // Walks up the visual parents from the view, scrolls the nearest ScrollViewer ancestor to
        // the top, and stops there. With no such ancestor, or before the view has a visual parent,
        // nothing happens.
        for (var nodo = VisualTreeHelper.GetParent(vista); nodo is not null; nodo = VisualTreeHelper.GetParent(nodo))
        {
            if (nodo is ScrollViewer desplazable)
            {
                desplazable.ScrollToTop();
                break;
            }
        }
    }

    // ── Fábrica de elementos visuales ────────────────────────────────────

    private static TextBlock Titulo(string texto)
    {
        var titulo = new TextBlock
        {
            Text = texto,
            FontSize = 22,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 8),
            TextWrapping = TextWrapping.Wrap,
        };
        titulo.SetResourceReference(TextBlock.ForegroundProperty, "Brocha.Texto.Principal");
        return titulo;
    }

    private static TextBlock Subtitulo(string texto, Thickness margen)
    {
        var subtitulo = new TextBlock { Text = texto, FontSize = 14.5, FontWeight = FontWeights.SemiBold, Margin = margen };
        subtitulo.SetResourceReference(TextBlock.ForegroundProperty, "Brocha.Texto.Principal");
        return subtitulo;
    }

    private static TextBlock Texto(double tamano, bool secundario, Thickness margen)
    {
        var texto = new TextBlock { FontSize = tamano, Margin = margen, TextWrapping = TextWrapping.Wrap };
        // The flag picks between the secondary and the principal text brush.
        texto.SetResourceReference(TextBlock.ForegroundProperty, secundario ? "Brocha.Texto.Secundario" : "Brocha.Texto.Principal");
        return texto;
    }

    private static TextBlock TextoSuelto(string texto)
    {
        var suelto = Texto(12.5, true, new Thickness(0));
        suelto.Text = texto;
        return suelto;
    }

    private static TextBlock Encabezado(string texto)
    {
        var encabezado = Texto(10.5, true, new Thickness(0));
        // Headers are upper-cased with invariant rules, so "Último contacto" becomes "ÚLTIMO
        // CONTACTO" whatever the current culture.
        encabezado.Text = texto.ToUpperInvariant();
        encabezado.FontFamily = new FontFamily("Cascadia Mono, Consolas");
        encabezado.SetResourceReference(TextBlock.ForegroundProperty, "Brocha.Texto.Terciario");
        return encabezado;
    }

    private static StackPanel CeldaDato(DatoFicha d, double ancho, double tamanoValor)
    {
        var etiqueta = Texto(12, true, new Thickness(0, 0, 0, 2));
        etiqueta.Text = d.Etiqueta;
        var valor = Texto(tamanoValor, false, new Thickness(0));
        valor.Text = d.Valor;
        valor.FontWeight = FontWeights.Medium;
        // Monospaced values are drawn one point smaller. For example, a requested size of 14
        // becomes 13.
        if (d.Mono)
        {
            valor.FontFamily = new FontFamily("Cascadia Mono, Consolas");
            valor.FontSize = tamanoValor - 1;
        }
        // Only the Bien and Aviso tones recolour the value. Any other tone keeps the principal
        // text brush.
        if (d.Tono == TonoDato.Bien)
        {
            valor.SetResourceReference(TextBlock.ForegroundProperty, "Brocha.Exito");
        }
        else if (d.Tono == TonoDato.Aviso)
        {
            valor.SetResourceReference(TextBlock.ForegroundProperty, "Brocha.Advertencia");
        }
        if (d.Tooltip is not null)
        {
            valor.ToolTip = d.Tooltip;
        }
        var celda = new StackPanel { Width = ancho, Margin = new Thickness(0, 0, 14, 14), Children = { etiqueta, valor } };
        // Screen readers get the label and value as one name, for example "Etiqueta: Valor".
        AutomationProperties.SetName(celda, d.Etiqueta + ": " + d.Valor);
        return celda;
    }

    private static StackPanel SeccionDatos(GrupoFicha g)
    {
        // A fixed width of 204 holds cells that are 190 wide, and the WrapPanel flows these
        // sections into columns.
        var seccion = new StackPanel { Width = 204, Margin = new Thickness(0, 0, 12, 20) };
        var titulo = Encabezado(g.Titulo);
        titulo.Margin = new Thickness(0, 0, 0, 12);
        seccion.Children.Add(titulo);
        foreach (var dato in g.Datos)
        {
            seccion.Children.Add(CeldaDato(dato, 190, 13.5));
        }
        return seccion;
    }

    private static Border Tarjeta(UIElement contenido, string borde, Thickness? relleno = null)
    {
        // When no padding is given, the card uses 18 on every side.
        var tarjeta = new Border
        {
            CornerRadius = new CornerRadius(16),
            BorderThickness = new Thickness(1),
            Padding = relleno ?? new Thickness(18),
            Child = contenido,
        };
        tarjeta.SetResourceReference(Border.BackgroundProperty, "Brocha.Panel");
        tarjeta.SetResourceReference(Border.BorderBrushProperty, borde);
        return tarjeta;
    }

    private static Button BotonSimple(string texto, string idAutomatizacion)
    {
        var boton = new Button { Content = texto };
        AutomationProperties.SetAutomationId(boton, idAutomatizacion);
        return boton;
    }

    private static Button BotonConIcono(string iconoClave, string texto, string idAutomatizacion)
    {
        // FindResource throws when the key is absent, so every icon key passed here must exist in
        // the application resources.
        var trazo = new System.Windows.Shapes.Path { Data = (Geometry)Application.Current.FindResource(iconoClave) };
        trazo.SetResourceReference(FrameworkElement.StyleProperty, "Icono");
        // The stroke is bound to the Foreground of the nearest Button ancestor, so the icon takes
        // the same colour as the button text.
        trazo.SetBinding(Shape.StrokeProperty, new Binding("Foreground") { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(Button), 1) });
        var contenido = new StackPanel { Orientation = Orientation.Horizontal };
        contenido.Children.Add(new Viewbox { Width = 16, Height = 16, Margin = new Thickness(0, 0, 8, 0), Child = trazo });
        contenido.Children.Add(new TextBlock { Text = texto, VerticalAlignment = VerticalAlignment.Center });
        var boton = new Button { Content = contenido };
        AutomationProperties.SetAutomationId(boton, idAutomatizacion);
        // The content is a panel rather than a string, so the accessible name is set from the
        // text.
        AutomationProperties.SetName(boton, texto);
        return boton;
    }

    /// <summary>El icono vectorial de la interfaz (<c>Icono.*</c>), del tamaño y con el
    /// color pedidos.</summary>
    private static Viewbox Icono(string clave, double tamano, string colorClave)
    {
        var trazo = new System.Windows.Shapes.Path { Data = (Geometry)Application.Current.FindResource(clave) };
        trazo.SetResourceReference(FrameworkElement.StyleProperty, "Icono");
        trazo.SetResourceReference(Shape.StrokeProperty, colorClave);
        return new Viewbox { Width = tamano, Height = tamano, Child = trazo };
    }

    /// <summary>La etiqueta de estado: un punto del color y el texto a la par
    /// ("Conectado", "Por actualizar"…), sobre un fondo del mismo nivel.</summary>
    private static Border Pildora(string texto, Nivel nivel)
    {
        // Each level selects a brush for the dot and text and a colour key for the background.
        // Neutro, and any other value, falls to the secondary text brush.
        var (textoRecurso, pildoraRecurso) = nivel switch
        {
            Nivel.Bien => ("Brocha.Exito", "Color.Pildora.Exito"),
            Nivel.Mal => ("Brocha.Amenaza", "Color.Pildora.Amenaza"),
            Nivel.Aviso => ("Brocha.Advertencia", "Color.Pildora.Advertencia"),
            _ => ("Brocha.Texto.Secundario", "Color.Pildora.Neutro"),
        };
        var punto = new Ellipse { Width = 6, Height = 6, Margin = new Thickness(0, 1, 6, 0) };
        punto.SetResourceReference(Shape.FillProperty, textoRecurso);
        var etiqueta = new TextBlock { Text = texto, FontSize = 11.5, FontWeight = FontWeights.SemiBold };
        etiqueta.SetResourceReference(TextBlock.ForegroundProperty, textoRecurso);
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Children = { punto, etiqueta } };
        var pildora = new Border
        {
            CornerRadius = new CornerRadius(11),
            Padding = new Thickness(9, 2, 9, 2),
            Child = panel,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        // The background is built once from the Color resource. Unlike the dot and text, which use
        // resource references, it does not follow later resource changes.
        pildora.Background = new SolidColorBrush((Color)Application.Current.FindResource(pildoraRecurso));
        return pildora;
    }

    /// <summary>Con cuánto riesgo viene asociada una gravedad, para colorear solo la
    /// pastilla.</summary>
    private static Nivel NivelDeGravedad(string? gravedad)
    {
        // A rank of 3 or more gives Mal, exactly 2 gives Aviso, and anything else gives Neutro.
        return FiltroCuarentena.Rango(gravedad) switch
        {
            >= 3 => Nivel.Mal,
            2 => Nivel.Aviso,
            _ => Nivel.Neutro,
        };
    }

    private static Grid FilaEquipos()
    {
        var grid = new Grid();
        // Four columns are shared by the header and the device rows: a flexible name column of at
        // least 90, then fixed widths of 66, 130 and 108.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 90 });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(66) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(130) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(108) });
        return grid;
    }

    private static Grid FilaIncidentes()
    {
        var grid = new Grid();
        // Three columns are shared by the incident header and its rows: a flexible file column of
        // at least 120, then 92 and 100.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 120 });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(92) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(100) });
        return grid;
    }

    private static void AñadirColumna(Grid g, int columna, UIElement e)
    {
        // Every cell's margin is replaced with a right gap of 10, which discards any margin set
        // earlier on that element.
        if (e is FrameworkElement elemento)
        {
            elemento.Margin = new Thickness(0, 0, 10, 0);
        }
        Grid.SetColumn(e, columna);
        g.Children.Add(e);
    }

    private static Button FilaIncidenteEquipo(IncidenteRed i, Action<IncidenteRed> alAbrir)
    {
        var fila = FilaIncidentes();
        // The file name is shortened to 40 characters, and the full path stays available in the
        // tooltip.
        var archivo = new TextBlock
        {
            Text = EstadoInicio.NombreCorto(i.Ruta, 40),
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis,
            ToolTip = i.Ruta,
        };
        archivo.SetResourceReference(TextBlock.ForegroundProperty, "Brocha.Texto.Principal");
        var detalle = Texto(11.5, true, new Thickness(0));
        detalle.TextWrapping = TextWrapping.NoWrap;
        detalle.TextTrimming = TextTrimming.CharacterEllipsis;
        string? clasificacion = TiposAmenaza.Clasificacion(i.Ficha?.TipoAmenaza, i.Ficha?.Familia);
        // Example: with no classification and no method or action, the line reads "— · sin acción
        // registrada". A classification, when present, is put first.
        detalle.Text = (clasificacion is not null ? clasificacion + " · " : "") + (i.Metodo ?? "—") + " · " + (i.Accion ?? "sin acción registrada");
        detalle.SetResourceReference(TextBlock.ForegroundProperty, "Brocha.Texto.Terciario");
        var celdaArchivo = new StackPanel { Children = { archivo, detalle } };
        var fecha = Texto(12.5, true, new Thickness(0));
        // The short date is computed against local time, unlike the relative times elsewhere,
        // which use UTC.
        fecha.Text = EstadoInicio.FechaCorta(i.Fecha, DateTime.Now);
        fecha.TextWrapping = TextWrapping.NoWrap;
        AñadirColumna(fila, 0, celdaArchivo);
        AñadirColumna(fila, 1, Pildora(FiltroCuarentena.NombreGravedad(i.Gravedad), NivelDeGravedad(i.Gravedad)));
        AñadirColumna(fila, 2, fecha);
        fila.Margin = new Thickness(0);
        var boton = new Button { Content = fila, Margin = new Thickness(0, 1, 0, 1), Padding = new Thickness(12, 7, 12, 7) };
        boton.SetResourceReference(FrameworkElement.StyleProperty, "FilaTabla");
        // The accessible name joins the shortened file name, the severity name and a hint that the
        // full sheet opens.
        AutomationProperties.SetName(boton, EstadoInicio.NombreCorto(i.Ruta, 40) + ", " + FiltroCuarentena.NombreGravedad(i.Gravedad) + ". Abrir la ficha completa");
        boton.Click += (_, _) => alAbrir(i);
        return boton;
    }

    private static StackPanel FilaActividad(IncidenteRed i, string equipo)
    {
        var nivel = NivelDeGravedad(i.Gravedad);
        var punto = new Ellipse { Width = 8, Height = 8, Margin = new Thickness(0, 6, 12, 0), VerticalAlignment = VerticalAlignment.Top };
        // Critical severities get the threat colour, rank 2 gets the warning colour, and the rest
        // get the accent colour.
        punto.SetResourceReference(Shape.FillProperty, nivel == Nivel.Mal ? "Brocha.Amenaza" : nivel == Nivel.Aviso ? "Brocha.Advertencia" : "Brocha.Acento");
        var titulo = Texto(12.5, false, new Thickness(0));
        // The title allows 28 characters of file name, fewer than the 40 used in the table, to fit
        // the narrower side column.
        titulo.Text = EstadoInicio.NombreCorto(i.Ruta, 28) + " en " + equipo;
        titulo.TextWrapping = TextWrapping.NoWrap;
        titulo.TextTrimming = TextTrimming.CharacterEllipsis;
        titulo.MaxWidth = 240;
        var detalle = Texto(11.5, true, new Thickness(0));
        detalle.Text = $"{FiltroCuarentena.NombreGravedad(i.Gravedad)} · {i.Accion ?? "sin acción registrada"} · {HaceCuanto(i.Fecha)}";
        detalle.TextWrapping = TextWrapping.NoWrap;
        detalle.TextTrimming = TextTrimming.CharacterEllipsis;
        detalle.MaxWidth = 240;
        detalle.SetResourceReference(TextBlock.ForegroundProperty, "Brocha.Texto.Terciario");
        var textos = new StackPanel { Children = { titulo, detalle } };
        return new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8), Children = { punto, textos } };
    }

    private static StackPanel FilaAlertaRed(AlertaDeRed a, string? equipo)
    {
        // Text is produced by FormatearAlertaRed with the current UTC time, so the layout and the
        // wording stay separate.
        var (tituloTexto, detalleTexto) = FormatearAlertaRed(a, equipo, DateTime.UtcNow);
        var punto = new Ellipse { Width = 8, Height = 8, Margin = new Thickness(0, 6, 12, 0), VerticalAlignment = VerticalAlignment.Top };
        punto.SetResourceReference(Shape.FillProperty, "Brocha.Advertencia");
        var titulo = new TextBlock { Text = tituloTexto, TextWrapping = TextWrapping.Wrap, FontSize = 12.5, MaxWidth = 460 };
        titulo.SetResourceReference(TextBlock.ForegroundProperty, "Brocha.Texto.Principal");
        var detalle = new TextBlock { Text = detalleTexto, FontSize = 11.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 1, 0, 0), MaxWidth = 460 };
        detalle.SetResourceReference(TextBlock.ForegroundProperty, "Brocha.Texto.Terciario");
        var textos = new StackPanel { Children = { titulo, detalle } };
        return new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8), Children = { punto, textos } };
    }

    internal static (string Titulo, string Detalle) FormatearAlertaRed(AlertaDeRed a, string? equipo, DateTime ahoraUtc)
    {
        string proceso = string.IsNullOrWhiteSpace(a.Proceso) ? "Un programa desconocido" : a.Proceso;
        string destino = string.IsNullOrWhiteSpace(a.IpDestino)
            ? "un servidor malicioso conocido"
            : a.PuertoDestino is int puerto ? $"{a.IpDestino}:{puerto}" : a.IpDestino;
        // Only "Bloqueado" and "Permitido" get their own wording. Any other value, including null,
        // reads as a plain detection.
        string accion = a.Accion switch
        {
            "Bloqueado" => "conexión bloqueada",
            "Permitido" => "conexión detectada (no bloqueada)",
            _ => "conexión detectada",
        };
        // The alert date goes through ToUniversalTime, which treats a date with an unspecified
        // kind as local time before converting it.
        string cuando = HaceCuanto(a.Fecha.ToUniversalTime(), ahoraUtc);
        // A null device drops the name prefix from the detail line.
        return (proceso + " se conectó a " + destino, (equipo is null ? "" : equipo + " · ") + accion + " · " + cuando);
    }

    /// <summary>
    /// Overload for live use that measures against the current UTC time.
    /// </summary>
    internal static string HaceCuanto(DateTime utc)
    {
        return HaceCuanto(utc, DateTime.UtcNow);
    }

    internal static string HaceCuanto(DateTime utc, DateTime ahoraUtc)
    {
        // Examples: 90 seconds gives "ahora", 45 minutes gives "hace 45 min", 90 minutes gives
        // "hace 1 h", and 30 hours gives "hace 1 d". The counts are truncated, and any time in the
        // future also reads "ahora".
        var transcurrido = ahoraUtc - utc;
        if (transcurrido < TimeSpan.FromMinutes(2))
        {
            return "ahora";
        }
        if (transcurrido < TimeSpan.FromHours(1))
        {
            return $"hace {(int)transcurrido.TotalMinutes} min";
        }
        if (transcurrido < TimeSpan.FromDays(1))
        {
            return $"hace {(int)transcurrido.TotalHours} h";
        }
        return $"hace {(int)transcurrido.TotalDays} d";
    }

    /// <summary>
    /// Pill and dot levels, mapped to colour resources by Pildora and produced from severities by
    /// NivelDeGravedad.
    /// </summary>
    private enum Nivel { Bien, Mal, Aviso, Neutro }
}
