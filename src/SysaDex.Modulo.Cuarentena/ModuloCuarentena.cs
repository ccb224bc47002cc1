/*
 * Builds the WPF screen of the quarantine module. It shows a title over two tabs: one lists
 * quarantined files with a detail pane and a review area for held detections, and the other
 * manages scan exclusions. Each tab keeps its state in local variables captured by closures and
 * reaches the rest of the program only through the event bus. It publishes Solicitar… requests,
 * subscribes to the matching update and completion events, and runs each handler on the UI thread
 * with Dispatcher.Invoke. In the list tab, every change of data, filter, order, page or chosen row
 * ends in one Refrescar call, which rebuilds rows, selection state and detail from scratch.
 */
namespace SysaDex.Modulo.Cuarentena;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using SysaDex.Gui.Nucleo;

/// <summary>
/// Módulo de la Bóveda de Cuarentena. Gestiona solo archivos cifrados y aislados.
/// </summary>
public sealed class ModuloCuarentena : IModulo
{
    /// <summary>
    /// Rows per page of the main quarantine list. The same value goes to Paginacion.Acotar,
    /// Paginacion.Trozo and Paginacion.TotalPaginas, so the slice and the page bar agree.
    /// </summary>
    private const int FilasPorPagina = 10;
    /// <summary>
    /// Rows per page inside the review dialog. That dialog cuts its page from the held detections
    /// after they are flattened in folder-group order.
    /// </summary>
    private const int FilasPorPaginaRevision = 50;
    /// <summary>
    /// Exclusion kinds offered by the combo in the exclusions tab. The first one sets the initial
    /// help text, and the chosen string is sent unchanged in SolicitarAnadirExclusion.
    /// </summary>
    private static readonly string[] TiposExclusion = ["Hash", "Ruta", "Extension"];

    private const double AnchoCasilla = 30;

    /// <summary>Construye la vista cuando el módulo se abre por primera vez.</summary>
    public FrameworkElement CrearVista(ContextoModulo contexto)
    {
        IBusDeEventos bus = contexto.Bus;

        var titulo = new TextBlock
        {
            Text = "Bóveda de Cuarentena",
            FontSize = 22,
            FontWeight = FontWeights.SemiBold,
            Margin = new(0, 0, 0, 14)
        };
        titulo.SetResourceReference(TextBlock.ForegroundProperty, "Brocha.Texto.Principal");

        // Las amenazas van arriba; las exclusiones, en su propia pestaña, para no mezclar
        // "lo que hay detenido" con "lo que le decimos al motor que ignore".
        var pestanas = new TabControl();
        // Both tabs are built here at once, so both subscribe to the bus and send their first
        // requests as soon as the view is created, not when a tab is first shown.
        pestanas.Items.Add(new TabItem { Header = "Cuarentena", Content = CrearPestanaLista(bus) });
        pestanas.Items.Add(new TabItem { Header = "Exclusiones", Content = CrearPestanaExclusiones(bus) });

        return new StackPanel { Margin = new(32, 18, 28, 24), Children = { titulo, pestanas } };
    }

    /// <summary>
    /// Construye la pestaña de dos paneles: la lista a la izquierda y el detalle
    /// del archivo elegido a la derecha.
    /// </summary>
    private static Grid CrearPestanaLista(IBusDeEventos bus)
    {
        var seleccion = new HashSet<string>(StringComparer.Ordinal);  // Ids marcados para un lote
        // Full list from the last successful CuarentenaActualizada. It is replaced as a whole,
        // never edited in place, and left as it was when an update carries an error.
        List<IncidenteCuarentena> todos = [];
        // Checkboxes of the rows on the current page only, keyed by id, so AlCambiarSeleccion can
        // re-tick them; Refrescar empties it before building the page.
        var casillasFila = new Dictionary<string, CheckBox>(StringComparer.Ordinal);
        List<IncidenteCuarentena> listaActual = [];
        // Controls declared with null! are all assigned further down in this method, before the
        // handlers and local functions that read them can run.
        CheckBox casillaTodo = null!;
        Button botonRestaurarSel = null!, botonEliminarSel = null!;
        TextBlock ayudaLote = null!;          // Avisa del límite del servidor
        // Starts with no search text, no gravity or date filter, and descending gravity order. It
        // is a record that every change replaces using 'with'.
        CriterioCuarentena criterio = new("", null, null, OrdenCuarentena.GravedadDescendente);
        // Id of the row highlighted in the list and shown in the side panel. It is separate from
        // fichaAbiertaId, which drives the full-screen file view.
        string? seleccionadoId = null;
        string? fichaAbiertaId = null;
        StackPanel vistaFicha = null!;        // El archivo elegido a pantalla completa
        PanelDosColumnas rejilla = null!;
        // Maps hardware id to PC name. It is filled from EquiposActualizados and read only when
        // building the full-screen file view.
        var nombresEquipo = new Dictionary<string, string>(StringComparer.Ordinal);
        Border detalle = null!;
        // True while the last CuarentenaActualizada carried an error; Refrescar then shows 'No se
        // pudo consultar' instead of the threat summary.
        bool hayError = false;
        TextBlock coincidencias = null!;
        StackPanel cuerpo = null!;
        WrapPanel barraSeleccion = null!;     // Solo aparece cuando se puede elegir en lote
        Grid cabecera = null!;                // Se esconde cuando no hay filas que rotular
        // One-based page of the filtered list. Every search, filter or sort change resets it to 1.
        int pagina = 1;
        TextBlock vacio = null!;
        ContentControl paginas = null!;       // "‹ 1 de 3 ›"
        WrapPanel fichas = null!;
        Button botonOrdenGravedad = null!, botonOrdenFecha = null!;
        ComboBox comboGravedad = null!, comboFecha = null!;
        Popup popup = null!;

        var resumen = new TextBlock
        {
            FontSize = 18,
            FontWeight = FontWeights.SemiBold,
            Margin = new(0, 4, 0, 4),
            Text = "Consultando…"
        };
        resumen.SetResourceReference(TextBlock.ForegroundProperty, "Brocha.Texto.Principal");
        // Status line shared by query errors and by the results of single and batch actions; each
        // new message overwrites the previous one.
        TextBlock estado = Texto(12.5, "Brocha.Texto.Secundario");
        estado.Margin = new(0, 0, 0, 10);

        // Lo retenido de un análisis va encima de la lista; se esconde si no hay nada.
        StackPanel seccionRevision = CrearSeccionRevision(bus);

        var buscar = new TextBox
        {
            Padding = new(34, 6, 10, 6),
            MinHeight = 34,
            Width = 280,
            ToolTip = "Buscar archivo, método o referencia"
        };
        AutomationProperties.SetName(buscar, "Buscar");
        // La lupa va dentro de la caja sin quitarle los clics.
        Viewbox lupa = Icono("Icono.Search", 16, "Brocha.Texto.Terciario");
        lupa.IsHitTestVisible = false;
        lupa.Margin = new(11, 0, 0, 0);
        lupa.HorizontalAlignment = HorizontalAlignment.Left;
        lupa.VerticalAlignment = VerticalAlignment.Center;
        // Both children sit in the Grid's single cell, so the icon overlays the text box. The
        // box's 34 px left padding leaves room for the 11 px margin plus the 16 px icon, which
        // keeps typed text clear of it.
        var cajaBusqueda = new Grid { Margin = new(0, 0, 10, 0), Children = { buscar, lupa } };

        // Badge with the number of active filters. Refrescar fills it from criterio.FiltrosActivos
        // and shows it only when that count is above zero.
        var cuentaFiltros = new TextBlock
        {
            FontSize = 11,
            FontWeight = FontWeights.SemiBold,
            Margin = new(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Visibility = Visibility.Collapsed
        };
        cuentaFiltros.SetResourceReference(TextBlock.ForegroundProperty, "Brocha.Acento");

        var botonFiltros = new Button
        {
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Children = { Icono("Icono.Filter", 15, "Brocha.Blanco"), new TextBlock { Text = "Filtros", Margin = new(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center }, cuentaFiltros }
            },
            Padding = new(14, 6, 14, 6)
        };

        // Index order here is 0 = all, then 1 to 4 for Critico, Alto, Medio and Bajo. It must
        // match both the switch in SincronizarFiltros and the one in the SelectionChanged handler.
        comboGravedad = new ComboBox { ItemsSource = new[] { "Toda gravedad", "Crítico", "Alto", "Medio", "Bajo" }, SelectedIndex = 0, MinWidth = 220 };
        AutomationProperties.SetName(comboGravedad, "Filtrar por gravedad");
        // Index 1 stands for 7 days and index 2 for 30 days. The same mapping is repeated in
        // SincronizarFiltros and in this combo's SelectionChanged handler.
        comboFecha = new ComboBox { ItemsSource = new[] { "Cualquier fecha", "Últimos 7 días", "Últimos 30 días" }, SelectedIndex = 0, MinWidth = 220 };
        AutomationProperties.SetName(comboFecha, "Filtrar por fecha");
        var quitarFiltros = new Button
        {
            Content = "Quitar filtros",
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new(0, 6, 0, 0)
        };

        TextBlock etiquetaFecha = EtiquetaCampo("Fecha");
        etiquetaFecha.Margin = new(0, 12, 0, 6);
        var marcoFiltros = new Border
        {
            CornerRadius = new(12),
            BorderThickness = new(1),
            Margin = new(0, 6, 0, 12),
            Child = new StackPanel
            {
                Margin = new(16),
                Children = { EtiquetaCampo("Gravedad"), comboGravedad, etiquetaFecha, comboFecha, quitarFiltros },
            },
        };
        marcoFiltros.SetResourceReference(Border.BackgroundProperty, "Brocha.Fondo");
        marcoFiltros.SetResourceReference(Border.BorderBrushProperty, "Brocha.Borde.Alto");
        // Una aurora tenue tras el panel.
        AuroraDeFondo.PonerDetras(marcoFiltros, 0.4);

        // El desplegable se cierra solo al hacer clic fuera (StaysOpen = false).
        popup = new Popup
        {
            Child = marcoFiltros,
            PlacementTarget = botonFiltros, Placement = PlacementMode.Bottom,
            StaysOpen = false, AllowsTransparency = true, PopupAnimation = PopupAnimation.Fade,
        };
        botonFiltros.Click += (_, _) => popup.IsOpen = !popup.IsOpen;

        var barraBusqueda = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new(0, 6, 0, 10),
            Children = { cajaBusqueda, botonFiltros, popup },
        };
        fichas = new WrapPanel { Margin = new(0, 0, 0, 8) };

        // Encabezados: tocarlos cambia el orden (el rojo arriba, o los más nuevos arriba).
        botonOrdenGravedad = EncabezadoOrden("Gravedad");
        botonOrdenFecha = EncabezadoOrden("Fecha");
        // The header uses the same four-column grid as every row (see FilaColumnas), so the titles
        // line up over the cell contents.
        cabecera = FilaColumnas();
        cabecera.Margin = new(12, 0, 12, 4);
        AñadirColumna(cabecera, 0, Encabezado("Archivo"));
        AñadirColumna(cabecera, 1, Encabezado("Amenaza"));
        // Only Gravedad and Fecha can be sorted. Clicking either sets the order, and MarcarOrden
        // in Refrescar adds the arrow to the active one.
        AñadirColumna(cabecera, 2, botonOrdenGravedad);
        AñadirColumna(cabecera, 3, botonOrdenFecha);
        cuerpo = new StackPanel();
        vacio = Texto(13, "Brocha.Texto.Terciario");
        vacio.TextAlignment = TextAlignment.Center;
        vacio.Margin = new(0, 28, 0, 28);
        vacio.HorizontalAlignment = HorizontalAlignment.Center;

        // El servidor no pagina, así que aquí sí.
        paginas = new ContentControl { Focusable = false, IsTabStop = false };
        coincidencias = Texto(12, "Brocha.Texto.Secundario");
        coincidencias.Margin = new(0, 0, 0, 6);

        // Lote: casilla por fila y barra de acciones en bloque, para no tener que
        // restaurar o eliminar cientos de archivos uno a uno.
        casillaTodo = new CheckBox { Content = "Seleccionar todo", VerticalAlignment = VerticalAlignment.Center,
            Margin = new(0, 0, 18, 0) };
        botonRestaurarSel = BotonPequeno("Restaurar", primario: false);
        botonRestaurarSel.IsEnabled = false; // La selección empieza vacía
        botonEliminarSel = BotonPequeno("Eliminar", primario: false);
        botonEliminarSel.IsEnabled = false;
        botonEliminarSel.SetResourceReference(FrameworkElement.StyleProperty, "BotonPeligro");
        AutomationProperties.SetName(casillaTodo, "Seleccionar todo lo que está en cuarentena");
        AutomationProperties.SetName(botonRestaurarSel, "Restaurar los archivos elegidos");
        AutomationProperties.SetName(botonEliminarSel, "Eliminar los archivos elegidos");
        barraSeleccion = new WrapPanel { Margin = new(4, 0, 0, 8), Visibility = Visibility.Collapsed };
        barraSeleccion.Children.Add(casillaTodo);
        barraSeleccion.Children.Add(botonRestaurarSel);
        barraSeleccion.Children.Add(botonEliminarSel);
        // El servidor admite hasta 200 por lote; se avisa para que no parezca que la app ignora el clic.
        ayudaLote = Texto(11.5, "Brocha.Advertencia");
        ayudaLote.Visibility = Visibility.Collapsed;
        ayudaLote.Margin = new(4, 0, 0, 8);

        // Marca todo lo que está en la lista actual
        void MarcarTodo()
        {
            // Adds every filtered item, including those on other pages; ids of items hidden by the
            // filters keep whatever state they had.
            foreach (IncidenteCuarentena i in listaActual) seleccion.Add(i.Id);
        }
        // After the click, IsChecked holds the new state. True adds the whole filtered list; any
        // other value removes exactly that list, so ids chosen under a different filter stay
        // selected. AlCambiarSeleccion then recomputes the boxes.
        casillaTodo.Click += (_, _) => { if (casillaTodo.IsChecked == true) MarcarTodo(); else foreach (IncidenteCuarentena i in listaActual) seleccion.Remove(i.Id); AlCambiarSeleccion(); };
        botonRestaurarSel.Click += (_, _) => bus.Publicar(new SolicitarRestaurarLote(todos.Where(i => seleccion.Contains(i.Id)).Select(i => i.Id).ToList()));
        // Built like the restore batch. The selection is cleared only when
        // AccionCuarentenaLoteCompletada later reports success.
        botonEliminarSel.Click += (_, _) => bus.Publicar(new SolicitarEliminarLote(todos.Where(i => seleccion.Contains(i.Id)).Select(i => i.Id).ToList()));

        var columna = new StackPanel
        {
            Children =
            {
                resumen, estado, seccionRevision, barraBusqueda, fichas, coincidencias,
                barraSeleccion, ayudaLote, cabecera, cuerpo, vacio, paginas,
            },
        };

        // La ficha entra de lado; en estrecho baja como panel.
        detalle = new Border { CornerRadius = new(16), BorderThickness = new(1), Padding = new(22), VerticalAlignment = VerticalAlignment.Top };
        detalle.SetResourceReference(Border.BackgroundProperty, "Brocha.Panel");
        detalle.SetResourceReference(Border.BorderBrushProperty, "Brocha.Borde");
        // The list column goes first and the detail border second. PanelDosColumnas receives a
        // side width of 320, a minimum main width of 420 and a gap of 20.
        rejilla = new PanelDosColumnas { AnchoLateral = 320, AnchoMinimoPrincipal = 420, Separacion = 20,
            Children = { columna, detalle } };
        fichaAbiertaId = null;

        vistaFicha = new StackPanel { Visibility = Visibility.Collapsed };   // Archivo entero en la misma ventana
        // The two-pane grid and the full-screen view share one Grid cell. AbrirFicha shows exactly
        // one of them by switching their Visibility.
        var modulo = new Grid();
        modulo.Children.Add(rejilla);
        modulo.Children.Add(vistaFicha);

        // Recalcula las casillas y la barra de lote según lo elegido.
        void AlCambiarSeleccion()
        {
            seleccion.IntersectWith(todos.Select(i => i.Id));
            // Checkboxes exist only for the current page, so selected items on other pages are
            // counted but have no box to tick.
            foreach ((string id, CheckBox casilla) in casillasFila)
                casilla.IsChecked = seleccion.Contains(id);

            int enLista = listaActual.Count(i => seleccion.Contains(i.Id));
            // Three states over the filtered list. With 5 visible and 3 of them selected, enLista
            // is 3 and the box shows null (indeterminate); 0 gives unchecked and 5 gives checked.
            casillaTodo.IsChecked = enLista == 0 ? false : enLista == listaActual.Count ? true : null;

            // The number on the buttons is the whole selection, which can include items outside
            // the current filter.
            int n = seleccion.Count;
            botonRestaurarSel.Content = n > 0 ? $"Restaurar ({n})" : "Restaurar";
            botonEliminarSel.Content = n > 0 ? $"Eliminar ({n})" : "Eliminar";
            // Both buttons need at least one id and at most CuarentenaEnLote.Maximo ids. If 250
            // are chosen and the maximum is 200, both stay disabled and the warning below explains
            // why.
            botonRestaurarSel.IsEnabled = botonEliminarSel.IsEnabled = n > 0 && n <= CuarentenaEnLote.Maximo;
            ayudaLote.Text = n > CuarentenaEnLote.Maximo
                ? $"Puedes restaurar o eliminar hasta 200 a la vez; ahora hay {n} elegidos."
                : "";
            // Visibility follows the text, so setting the text to empty is enough to hide the
            // warning.
            ayudaLote.Visibility = ayudaLote.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        // Muestra el archivo abierto a pantalla completa, o vuelve a la lista si ya no existe.
        void AbrirFicha()
        {
            IncidenteCuarentena? item = fichaAbiertaId == null ? null : todos.FirstOrDefault(i => i.Id == fichaAbiertaId);
            if (item == null)
            {
                fichaAbiertaId = null;
                vistaFicha.Visibility = Visibility.Collapsed;
                rejilla.Visibility = Visibility.Visible;
                return;
            }

            // A machine name is passed only when EquiposActualizados has already mapped this
            // record's hardware id; otherwise ConstructorFicha gets null for it.
            string? hwid = item.Ficha?.EquipoHwid;
            string? nombreEquipo = hwid != null && nombresEquipo.TryGetValue(hwid, out string? nombre) ? nombre : null;
            FichaIncidente ficha = ConstructorFicha.Construir(item.RutaArchivoLocal, item.NivelGravedad, item.MetodoDeteccion,
                item.Ficha?.Accion, item.ReferenciaSoporte, item.FechaDeteccion, nombreEquipo, item.Ficha);

            var volver = new Button
            {
                Content = "‹  Cuarentena",
                Background = Brushes.Transparent, BorderThickness = new(0), Padding = new(0),
                HorizontalAlignment = HorizontalAlignment.Left, Margin = new(0, 0, 0, 14), Cursor = Cursors.Hand,
            };
            volver.SetResourceReference(Control.ForegroundProperty, "Brocha.Texto.Secundario");
            AutomationProperties.SetName(volver, "Volver a la lista de Cuarentena");
            // Clearing the id and calling AbrirFicha again reuses the not-found branch above to
            // return to the two-pane view.
            volver.Click += (_, _) => { fichaAbiertaId = null; AbrirFicha(); };

            Button restaurar = BotonConIcono("Icono.Undo", "Restaurar y permitir", null);
            // The handler captures this item's id, so the request targets the file shown on screen
            // even if the list changes before the click.
            restaurar.Click += (_, _) => bus.Publicar(new SolicitarRestaurarIncidente(item.Id));
            Button eliminar = BotonConIcono("Icono.Trash", "Eliminar permanentemente", "BotonPeligro");
            eliminar.Click += (_, _) => bus.Publicar(new SolicitarEliminarIncidente(item.Id));
            restaurar.Margin = new(0, 0, 8, 0);
            var acciones = new StackPanel { Orientation = Orientation.Horizontal, Children = { restaurar, eliminar } };

            // The full view is rebuilt from scratch on each call. That is how Refrescar and the
            // equipment handler keep it in step with new data.
            vistaFicha.Children.Clear();
            vistaFicha.Children.Add(volver);
            vistaFicha.Children.Add(VistaFicha.Crear(ficha, "Cifrado en cuarentena", acciones));
            rejilla.Visibility = Visibility.Collapsed;
            vistaFicha.Visibility = Visibility.Visible;
        }

        // Pinta el panel de detalle del archivo elegido (o un aviso si no hay ninguno).
        void AbrirDetalle(IncidenteCuarentena? item)
        {
            var contenido = new StackPanel();
            if (item == null)
            {
                TextBlock aviso = Texto(13, "Brocha.Texto.Terciario");
                aviso.Text = todos.Count == 0
                    ? "Cuando algo llegue a cuarentena, aquí verás sus detalles."
                    : "Elige un archivo de la lista para ver sus detalles.";
                aviso.TextAlignment = TextAlignment.Center;
                aviso.Margin = new(0, 24, 0, 24);
                contenido.Children.Add(aviso);
                detalle.Child = contenido;
                return;
            }

            var icono = new Border
            {
                Width = 40, Height = 40, CornerRadius = new(10),
                HorizontalAlignment = HorizontalAlignment.Left, Margin = new(0, 0, 0, 14),
                Child = Icono("Icono.File", 20, "Brocha.Texto.Secundario"),
            };
            icono.SetResourceReference(Border.BackgroundProperty, "Brocha.Wash");
            // Centres the icon inside the 40×40 tile. The pattern check is needed because
            // Border.Child is typed as UIElement.
            if (icono.Child is FrameworkElement dentro)
            {
                dentro.HorizontalAlignment = HorizontalAlignment.Center;
                dentro.VerticalAlignment = VerticalAlignment.Center;
            }

            var nombreArchivo = new TextBlock
            {
                Text = EstadoInicio.NombreCorto(item.RutaArchivoLocal, 60),
                FontSize = 17, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap,
                Margin = new(0, 0, 0, 6),
            };
            nombreArchivo.SetResourceReference(TextBlock.ForegroundProperty, "Brocha.Texto.Principal");

            var metodo = new StackPanel { Orientation = Orientation.Horizontal, Margin = new(0, 0, 0, 10) };
            TextBlock textoMetodo = Texto(12.5, "Brocha.Texto.Secundario");
            // A missing detection method is shown as 'Método desconocido', followed on the same
            // line by the gravity pill.
            textoMetodo.Text = (item.MetodoDeteccion ?? "Método desconocido") + " · ";
            textoMetodo.VerticalAlignment = VerticalAlignment.Center;
            metodo.Children.Add(textoMetodo);
            metodo.Children.Add(Pildora(item.NivelGravedad));

            var cifrado = new StackPanel { Orientation = Orientation.Horizontal, Margin = new(0, 0, 0, 16) };
            cifrado.Children.Add(Icono("Icono.Lock", 14, "Brocha.Acento"));
            TextBlock textoCifrado = Texto(12, "Brocha.Acento");
            textoCifrado.Text = "Cifrado en cuarentena · no puede ejecutarse";
            textoCifrado.Margin = new(6, 0, 0, 0);
            cifrado.Children.Add(textoCifrado);

            Button restaurar = BotonConIcono("Icono.Undo", "Restaurar y permitir", null);
            restaurar.Click += (_, _) => bus.Publicar(new SolicitarRestaurarIncidente(item.Id));
            Button eliminar = BotonConIcono("Icono.Trash", "Eliminar permanentemente", "BotonPeligro");
            eliminar.Click += (_, _) => bus.Publicar(new SolicitarEliminarIncidente(item.Id));
            restaurar.Margin = new(0, 0, 0, 8);
            restaurar.HorizontalContentAlignment = HorizontalAlignment.Center;
            eliminar.HorizontalContentAlignment = HorizontalAlignment.Center;

            contenido.Children.Add(icono);
            contenido.Children.Add(nombreArchivo);
            contenido.Children.Add(metodo);
            contenido.Children.Add(cifrado);
            contenido.Children.Add(restaurar);
            contenido.Children.Add(eliminar);

            var datos = new StackPanel { Margin = new(0, 20, 0, 0) };
            // The threat-type row is added only when TiposAmenaza.Clasificacion returns text. The
            // folder and method rows are always added, using '—' for missing data.
            string? tipo = TiposAmenaza.Clasificacion(item.Ficha?.TipoAmenaza, item.Ficha?.Familia);
            if (tipo != null) datos.Children.Add(Dato("TIPO DE AMENAZA", tipo));
            string? carpeta = FiltroCuarentena.Carpeta(item.RutaArchivoLocal);
            datos.Children.Add(Dato("CARPETA", string.IsNullOrEmpty(carpeta) ? "—" : carpeta));
            datos.Children.Add(Dato("MÉTODO", item.MetodoDeteccion ?? "—"));
            datos.Children.Add(Dato("DETECTADO", EstadoInicio.FechaCorta(item.FechaDeteccion, DateTime.Now)));
            // The support reference is the one value with a copy button; see DatoCopiable.
            datos.Children.Add(DatoCopiable("REFERENCIA DE SOPORTE", item.ReferenciaSoporte));
            contenido.Children.Add(datos);

            var verFicha = new Button
            {
                Content = "Ver ficha completa  ›",
                Background = Brushes.Transparent, BorderThickness = new(0), Padding = new(0),
                HorizontalAlignment = HorizontalAlignment.Left, Margin = new(0, 4, 0, 0), Cursor = Cursors.Hand,
            };
            verFicha.SetResourceReference(Control.ForegroundProperty, "Brocha.Acento");
            AutomationProperties.SetName(verFicha, "Ver la ficha completa de " + EstadoInicio.NombreCorto(item.RutaArchivoLocal, 40));
            // Sets the open id first, so that AbrirFicha finds the item and switches to the
            // full-screen view.
            verFicha.Click += (_, _) => { fichaAbiertaId = item.Id; AbrirFicha(); };
            contenido.Children.Add(verFicha);

            // Assigning a new Child replaces the previous panel together with its buttons.
            detalle.Child = contenido;
        }

        void Refrescar()
        {
            // Filtering and ordering are left to FiltroCuarentena.Aplicar, which receives the
            // current UTC time as its reference.
            IReadOnlyList<IncidenteCuarentena> visibles = FiltroCuarentena.Aplicar(todos, criterio, DateTime.UtcNow);

            // Si lo elegido ya no está a la vista, pasa a elegirse el primero.
            if (seleccionadoId == null || visibles.All(i => i.Id != seleccionadoId))
                seleccionadoId = visibles.Count > 0 ? visibles[0].Id : null;

            resumen.Text = hayError ? "No se pudo consultar"
                : FiltroCuarentena.ResumenAmenazas(todos.Count, todos.Count(i => i.NivelGravedad == "Critico"));
            coincidencias.Text = FiltroCuarentena.Coincidencias(visibles.Count, todos.Count);
            coincidencias.Visibility = coincidencias.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
            cuerpo.Children.Clear();
            casillasFila.Clear();
            listaActual.Clear();
            listaActual.AddRange(visibles);
            bool puedeElegir = todos.Count >= 2;    // Con uno solo no hay nada que elegir

            // Con casillas, la cabecera se corre para seguir alineada con las columnas.
            barraSeleccion.Visibility = puedeElegir && visibles.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            // 42 is the base margin of 12 plus the 30 px each row checkbox takes (22 wide plus 4
            // and 4 of margin), so the header titles stay over their cells.
            cabecera.Margin = new(puedeElegir ? 42 : 12, 0, 12, 4);

            // The page goes through Paginacion.Acotar with the new visible count, and that result
            // is what gets sliced here and shown in the page bar.
            pagina = Paginacion.Acotar(pagina, visibles.Count, FilasPorPagina);

            foreach (IncidenteCuarentena item in Paginacion.Trozo(visibles, pagina, FilasPorPagina))
            {
                // Clicking a row only moves the highlight: it stores the id and triggers a full
                // Refrescar, which also repaints the side detail.
                Button fila = CrearFila(item, item.Id == seleccionadoId, () => { seleccionadoId = item.Id; Refrescar(); });
                if (!puedeElegir) { cuerpo.Children.Add(fila); continue; }

                var casilla = new CheckBox
                {
                    VerticalAlignment = VerticalAlignment.Center, Width = 22,
                    Margin = new(4, 0, 4, 0),
                };
                AutomationProperties.SetName(casilla, "Elegir " + EstadoInicio.NombreCorto(item.RutaArchivoLocal, 38));
                // Copied into a local so that each checkbox handler keeps its own row's id.
                var id = item.Id;
                casilla.Click += (_, _) => { if (casilla.IsChecked == true) seleccion.Add(id); else seleccion.Remove(id); AlCambiarSeleccion(); };
                // Registered so that AlCambiarSeleccion can set IsChecked from the selection now
                // and on later selection changes.
                casillasFila[id] = casilla;

                var linea = new DockPanel();
                DockPanel.SetDock(casilla, Dock.Left);
                linea.Children.Add(casilla);
                linea.Children.Add(fila);
                cuerpo.Children.Add(linea);
            }

            AlCambiarSeleccion();

            // An empty list with no error says nothing is quarantined. Otherwise zero visible
            // items says nothing matches, which also covers a failed first query. When rows are
            // shown, the text is empty and hidden.
            vacio.Text = todos.Count == 0 && !hayError ? "No hay nada en cuarentena."
                : visibles.Count == 0 ? "Ninguno coincide con la búsqueda o los filtros." : "";
            vacio.Visibility = vacio.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

            cabecera.Visibility = visibles.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

            // The page-bar callback only sets the page and redraws. If the highlighted item is not
            // among the visible items, Refrescar moves the highlight to the first one.
            paginas.Content = Paginacion.Barra(pagina, Paginacion.TotalPaginas(visibles.Count, FilasPorPagina), p => { pagina = p; Refrescar(); });

            // By this point seleccionadoId names a visible item or is null, so the panel shows
            // that item or the empty prompt.
            AbrirDetalle(visibles.FirstOrDefault(i => i.Id == seleccionadoId));

            // El número junto a "Filtros" cuenta los que están activos.
            int activos = criterio.FiltrosActivos;
            cuentaFiltros.Text = activos.ToString(CultureInfo.InvariantCulture);
            cuentaFiltros.Visibility = activos > 0 ? Visibility.Visible : Visibility.Collapsed;

            fichas.Children.Clear();
            if (criterio.Gravedad != null) fichas.Children.Add(Ficha("Gravedad: " + FiltroCuarentena.NombreGravedad(criterio.Gravedad), QuitarGravedad));
            // Dias is only ever set to 7, 30 or null in this code, so any value other than 7 is
            // labelled as the 30-day filter.
            if (criterio.Dias is { } dias) fichas.Children.Add(Ficha(dias == 7 ? "Últimos 7 días" : "Últimos 30 días", QuitarDias));
            // El archivo abierto se repinta igual que el resto de la pantalla.
            if (fichaAbiertaId != null) AbrirFicha();

            // Both headers are re-marked on every refresh, and the arrow goes to whichever order
            // criterio.Orden holds.
            MarcarOrden(botonOrdenGravedad, "Gravedad", criterio.Orden == OrdenCuarentena.GravedadDescendente);
            MarcarOrden(botonOrdenFecha, "Fecha", criterio.Orden == OrdenCuarentena.FechaDescendente);
        }

        // Borrar un filtro suelto sin tener que volver a abrir el desplegable.
        void QuitarGravedad()
        { criterio = criterio with { Gravedad = null }; SincronizarFiltros(); pagina = 1; Refrescar(); }
        // Each chip remover clears one field, moves the combos to match, returns to page 1 and
        // redraws.
        void QuitarDias()
        { criterio = criterio with { Dias = null }; SincronizarFiltros(); pagina = 1; Refrescar(); }

        // Coloca los desplegables en lo que dice el criterio.
        void SincronizarFiltros()
        {
            // Setting SelectedIndex raises SelectionChanged only when the index actually changes,
            // and that handler writes the same value back and refreshes. The callers' own
            // Refrescar covers the case where the index stays the same.
            comboGravedad.SelectedIndex = criterio.Gravedad switch
            { "Critico" => 1, "Alto" => 2, "Medio" => 3, "Bajo" => 4, _ => 0 };
            comboFecha.SelectedIndex = criterio.Dias switch { 7 => 1, 30 => 2, _ => 0 };
        }

        // Each change of the search text updates criterio.Texto, returns to page 1 and rebuilds
        // the list.
        buscar.TextChanged += (_, _) => { criterio = criterio with { Texto = buscar.Text }; pagina = 1; Refrescar(); };
        // Filtra según si quieres ver solo lo muy grave o todo.
        comboGravedad.SelectionChanged += (_, _) =>
        {
            // Index 0, or any index not listed, maps to null, which means no gravity filter.
            criterio = criterio with
            {
                Gravedad = comboGravedad.SelectedIndex switch
                { 1 => "Critico", 2 => "Alto", 3 => "Medio", 4 => "Bajo", _ => null }
            };
            pagina = 1; Refrescar();
        };
        comboFecha.SelectionChanged += (_, _) =>
        {
            // Index 0 maps to null, which means no date filter; 1 and 2 become 7 and 30 days.
            criterio = criterio with { Dias = comboFecha.SelectedIndex switch { 1 => 7, 2 => 30, _ => null } };
            pagina = 1; Refrescar();
        };
        quitarFiltros.Click += (_, _) =>
        {
            // Clears gravity and date only; the search text and sort order are kept.
            criterio = criterio with { Gravedad = null, Dias = null };
            SincronizarFiltros(); pagina = 1; Refrescar();
        };
        // Each sort header sets a fixed descending order. Clicking the already active header
        // changes nothing except sending the list back to page 1.
        botonOrdenGravedad.Click += (_, _) => { criterio = criterio with { Orden = OrdenCuarentena.GravedadDescendente }; pagina = 1; Refrescar(); };
        botonOrdenFecha.Click += (_, _) => { criterio = criterio with { Orden = OrdenCuarentena.FechaDescendente }; pagina = 1; Refrescar(); };

        // Each handler runs its UI work through the grid's Dispatcher with a synchronous Invoke
        // before touching any control.
        bus.Suscribir<CuarentenaActualizada>(e =>
            rejilla.Dispatcher.Invoke(delegate
            {
                // Only a success that follows an error clears the status line, so messages from
                // completed actions survive later successful reloads.
                if (hayError && e.Error == null) estado.Text = "";   // el error de la consulta anterior ya no vale
                hayError = e.Error != null;
                if (e.Error != null) { estado.Text = e.Error; Refrescar(); return; }
                todos = [.. e.Items];
                Refrescar();
            }));

        bus.Suscribir<AccionCuarentenaCompletada>(e =>
            rejilla.Dispatcher.Invoke(() => estado.Text = (e.Exito ? "✓ " : "✗ ") + e.Mensaje));

        bus.Suscribir<AccionCuarentenaLoteCompletada>(e =>
            rejilla.Dispatcher.Invoke(delegate
            {
                estado.Text = (e.Exito ? "✓ " : "✗ ") + e.Mensaje;
                // After a failed batch the selection is kept, so the same choice can be retried.
                if (e.Exito) { seleccion.Clear(); AlCambiarSeleccion(); }
            }));

        // Así el usuario ve el nombre del equipo y no el código.
        bus.Suscribir<EquiposActualizados>(e =>
            rejilla.Dispatcher.Invoke(delegate
            {
                // A failed equipment query leaves the previous name map in place.
                if (e.Error != null) return;
                nombresEquipo.Clear();
                foreach (EquipoRed equipo in e.Items) nombresEquipo[equipo.Hwid] = equipo.NombrePc;
                // Only the full-screen view shows machine names, so it is the only part rebuilt
                // here.
                if (fichaAbiertaId != null) AbrirFicha();
            }));

        AbrirDetalle(null);
        // First draw with an empty list. It replaces the initial 'Consultando…' summary and shows
        // the empty-state text until the server's first answer arrives.
        Refrescar();
        // The requests go out after all subscriptions above exist, so the replies reach this
        // view's handlers.
        bus.Publicar(new SolicitarListaCuarentena());
        bus.Publicar(new SolicitarListaEquipos());   // Se leen por aparte porque cada uno circula solo
        return modulo;
    }


    /// <summary>
    /// Builds one list row as a Button holding the shared four-column grid: short file name with
    /// the full path as tooltip, threat label, gravity pill and date. elegida only switches the
    /// background to the highlight brush; clicking calls alElegir.
    /// </summary>
    private static Button CrearFila(IncidenteCuarentena item, bool elegida, Action alElegir)
    {
        Grid grid = FilaColumnas();
        var archivo = new TextBlock
        {
            Text = EstadoInicio.NombreCorto(item.RutaArchivoLocal, 38),
            FontSize = 13.5,
            FontWeight = FontWeights.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis,
            ToolTip = item.RutaArchivoLocal
        };
        archivo.SetResourceReference(TextBlock.ForegroundProperty, "Brocha.Texto.Principal");

        // Amenaza específica (Troyano · Downloader); sin ella, el método de detección.
        var amenaza = Texto(12.5, "Brocha.Texto.Secundario");
        // Uses the classified threat if there is one, then the detection method, and finally '—'.
        amenaza.Text = TiposAmenaza.Clasificacion(item.Ficha?.TipoAmenaza, item.Ficha?.Familia)
            ?? item.MetodoDeteccion ?? "—";
        amenaza.TextTrimming = TextTrimming.CharacterEllipsis;
        amenaza.TextWrapping = TextWrapping.NoWrap;
        amenaza.ToolTip = "Método: " + (item.MetodoDeteccion ?? "—");

        var fecha = Texto(12.5, "Brocha.Texto.Secundario");
        fecha.Text = EstadoInicio.FechaCorta(item.FechaDeteccion, DateTime.Now);
        fecha.TextWrapping = TextWrapping.NoWrap;

        var pildora = Pildora(item.NivelGravedad);
        pildora.HorizontalAlignment = HorizontalAlignment.Left;

        AñadirColumna(grid, 0, archivo);
        AñadirColumna(grid, 1, amenaza);
        AñadirColumna(grid, 2, pildora);
        AñadirColumna(grid, 3, fecha);
        var boton = new Button { Content = grid, Margin = new(0, 1, 0, 1) };
        boton.SetResourceReference(FrameworkElement.StyleProperty, "FilaTabla");

        if (elegida) boton.SetResourceReference(Control.BackgroundProperty, "Brocha.Wash.Alto");
        AutomationProperties.SetName(boton, EstadoInicio.NombreCorto(item.RutaArchivoLocal, 38) + ", " + FiltroCuarentena.NombreGravedad(item.NivelGravedad));
        boton.Click += (_, _) => alElegir();
        return boton;
    }

    /// <summary>
    /// Construye la bandeja de revisión: detecciones de un análisis que se retuvieron a la espera de decisión.
    /// </summary>
    private static StackPanel CrearSeccionRevision(IBusDeEventos bus)
    {
        var titulo = new TextBlock { FontSize = 14, FontWeight = FontWeights.SemiBold, Margin = new(0, 0, 0, 4) };
        titulo.SetResourceReference(TextBlock.ForegroundProperty, "Brocha.Texto.Principal");
        var aviso = Texto(12, "Brocha.Texto.Secundario");
        aviso.Text = "Detecciones de un análisis, retenidas (fuera del disco) mientras decides. Si no decides, pasan a cuarentena solas cuando venza el plazo.";
        var verDetalle = new Button
        {
            Content = "Ver más detalle", Margin = new(16, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
            Padding = new(14, 6, 14, 6),
        };
        verDetalle.SetResourceReference(FrameworkElement.StyleProperty, "BotonPrimario");

        // lista and paginasPanel are placed inside the MarcoCuadro dialog built below, not in the
        // section this method returns.
        var lista = new StackPanel();
        var paginasPanel = new ContentControl { Focusable = false, IsTabStop = false };
        var casillaTodo = new CheckBox { Content = "Seleccionar todo", VerticalAlignment = VerticalAlignment.Center,
            Margin = new(0, 0, 18, 0) };

        var botonOmitirSel = BotonPequeno("Omitir elegidas", primario: false);
        // La selección empieza vacía
        botonOmitirSel.IsEnabled = false;
        var botonConfirmarSel = BotonPequeno("Confirmar elegidas", primario: true);
        botonConfirmarSel.IsEnabled = false;
        AutomationProperties.SetName(botonOmitirSel, "Omitir las detecciones elegidas (no son amenazas)");
        AutomationProperties.SetName(botonConfirmarSel, "Confirmar las detecciones elegidas (enviarlas a cuarentena)");
        var accionesSeleccion = new WrapPanel { Margin = new(0, 0, 0, 6) };
        accionesSeleccion.Children.Add(casillaTodo);
        accionesSeleccion.Children.Add(botonOmitirSel);
        accionesSeleccion.Children.Add(botonConfirmarSel);

        var ayudaSeleccion = Texto(11.5, "Brocha.Advertencia");
        ayudaSeleccion.TextWrapping = TextWrapping.Wrap;
        ayudaSeleccion.Visibility = Visibility.Collapsed;
        ayudaSeleccion.Margin = new(0, 0, 0, 6);

        var resultado = Texto(12, "Brocha.Texto.Secundario");
        resultado.TextWrapping = TextWrapping.Wrap;
        resultado.Visibility = Visibility.Collapsed;
        resultado.Margin = new(0, 0, 0, 6);

        // Una línea con el reparto por tipo de amenaza.
        var porTipo = Texto(12.5, "Brocha.Texto.Principal");
        porTipo.Margin = new(0, 0, 0, 2);
        porTipo.Visibility = Visibility.Collapsed;

        var cuerpo = new StackPanel
        {
            Children = { titulo, porTipo, aviso }
        };

        // verDetalle is docked right, and the text stack, as the last child, fills the rest of the
        // card.
        var encabezado = new DockPanel
        {
            Children = { verDetalle, cuerpo }
        };
        DockPanel.SetDock(verDetalle, Dock.Right);

        var tarjeta = new Border
        {
            CornerRadius = new(12),
            BorderThickness = new(1),
            Padding = new(16),
            Margin = new(0, 0, 0, 16),
            Child = encabezado,
        };
        tarjeta.SetResourceReference(Border.BackgroundProperty, "Brocha.Panel");
        tarjeta.SetResourceReference(Border.BorderBrushProperty, "Brocha.Advertencia");
        AutomationProperties.SetName(tarjeta, "En revisión");

        // The returned section holds only the summary card. It stays collapsed until
        // RetencionesActualizadas reports at least one held detection.
        StackPanel seccion = new() { Visibility = Visibility.Collapsed }; // Se revela al tener algo
        seccion.Children.Add(tarjeta);

        // The dialog is created once and reused on every opening; only its rows and page bar are
        // repainted.
        var panel = new MarcoCuadro("Detecciones en revisión", 760)
        {
            Cuerpo = new StackPanel { Children = { accionesSeleccion, ayudaSeleccion, resultado, lista } },
            Pie = paginasPanel,
        };
        panel.Subtitulo.Text = "Omitir exige tu contraseña porque baja la protección de ese archivo. Confirmar lo manda a la cuarentena.";
        // Closing is requested through the bus. The callback given with SolicitarMostrarCuadro is
        // what resets panelAbierto and empties filas.
        panel.CerrarPedido += delegate { bus.Publicar(new SolicitarCerrarCuadro()); };

        // True from a 'Ver más detalle' click until the dialog's close callback runs; while it is
        // false, list updates refresh only the card.
        bool panelAbierto = false;
        int pagina = 1;
        // Countdown labels of the rows painted on the current page, each paired with its
        // detection. The timer walks this list, so with the dialog closed it has nothing to
        // update.
        List<(DeteccionRetenida item, TextBlock texto)> filas = new();
        List<DeteccionRetenida> items = new();
        // Ids of the chosen detections; every RetencionesActualizadas prunes it to the ids still
        // present.
        HashSet<long> seleccion = new();
        Dictionary<long, CheckBox> casillasFila = new();
        // Each group checkbox is paired with all of that group's items, including those on other
        // pages, so its state reflects the whole folder.
        List<(CheckBox casilla, IReadOnlyList<DeteccionRetenida> items)> casillasGrupo = new();

        void AlCambiarSeleccion()
        {
            foreach (KeyValuePair<long, CheckBox> par in casillasFila)
                par.Value.IsChecked = seleccion.Contains(par.Key);

            // Casilla de grupo: marcada, vacía o a medias según lo de dentro.
            foreach ((CheckBox casilla, IReadOnlyList<DeteccionRetenida> deGrupo) in casillasGrupo)
            {
                int dentro = deGrupo.Count(i => seleccion.Contains(i.Id));
                casilla.IsChecked = dentro == 0 ? false : dentro == deGrupo.Count ? true : null;
            }

            // The master box compares the selection size with all items: none gives unchecked, all
            // gives checked, anything in between gives indeterminate.
            casillaTodo.IsChecked = seleccion.Count == 0 ? false : seleccion.Count == items.Count ? true : null;

            int n = seleccion.Count;
            botonOmitirSel.Content = n > 0 ? $"Omitir elegidas ({n})" : "Omitir elegidas";
            botonConfirmarSel.Content = n > 0 ? $"Confirmar elegidas ({n})" : "Confirmar elegidas";
            // Omitting is capped at AgrupadoDeRetenidas.MaxOmitirPorVez, while confirming has no
            // cap here. With 250 chosen and a cap of 200, only Confirmar stays enabled and the
            // warning appears.
            botonOmitirSel.IsEnabled = n > 0 && n <= AgrupadoDeRetenidas.MaxOmitirPorVez;
            botonConfirmarSel.IsEnabled = n > 0;
            ayudaSeleccion.Text = n > AgrupadoDeRetenidas.MaxOmitirPorVez
                ? $"Para omitir puedes elegir hasta 200 a la vez; ahora hay {n}. Confirmar no tiene ese límite."
                : "";
            ayudaSeleccion.Visibility = ayudaSeleccion.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        // Adds or removes the given detections, then refreshes every checkbox. The master box,
        // group boxes and single rows all use it.
        void Marcar(IEnumerable<DeteccionRetenida> cuales, bool marcar)
        {
            foreach (DeteccionRetenida d in cuales)
                if (marcar) seleccion.Add(d.Id); else seleccion.Remove(d.Id);
            AlCambiarSeleccion();
        }

        /// Pinta las filas de la página corriente, agrupadas por carpeta.
        void Pintar()
        {
            // All per-page collections are rebuilt, so the old rows and their countdown labels are
            // dropped.
            filas.Clear();
            lista.Children.Clear();
            casillasFila.Clear();
            casillasGrupo.Clear();

            IReadOnlyList<AgrupadoDeRetenidas.Grupo> grupos = AgrupadoDeRetenidas.Agrupar(items);
            // Pages are cut from the groups flattened in order. A 50-row page can therefore end in
            // the middle of a folder, and the next page repeats that folder's header for its
            // remaining items.
            List<DeteccionRetenida> ordenadas = grupos.SelectMany(g => g.Items).ToList();
            pagina = Paginacion.Acotar(pagina, ordenadas.Count, FilasPorPaginaRevision);
            var enPagina = Paginacion.Trozo(ordenadas, pagina, FilasPorPaginaRevision)
                .Select(i => i.Id).ToHashSet();
            foreach (AgrupadoDeRetenidas.Grupo grupo in grupos)
            {
                List<DeteccionRetenida> deLaPagina = grupo.Items.Where(i => enPagina.Contains(i.Id)).ToList();
                // Groups with no item on this page get no header.
                if (deLaPagina.Count == 0) continue;
                // The header checkbox registers and marks the whole group's items, not only the
                // ones shown on this page.
                lista.Children.Add(CrearCabeceraDeGrupo(grupo, bus,
                    casilla => casillasGrupo.Add((casilla, grupo.Items)),
                    alMarcar: marcar => Marcar(grupo.Items, marcar)));

                foreach (DeteccionRetenida item in deLaPagina)
                {
                    (Grid fila, TextBlock cuentaRegresiva, CheckBox casilla) = CrearFilaRevision(item, bus,
                        alMarcar: marcar => Marcar([item], marcar));
                    casillasFila[item.Id] = casilla;
                    filas.Add((item, cuentaRegresiva));
                    lista.Children.Add(fila);
                }
            }

            // Changing page repaints the rows and scrolls the dialog back to the top.
            paginasPanel.Content = Paginacion.Barra(pagina, Paginacion.TotalPaginas(ordenadas.Count, FilasPorPaginaRevision),
                p => { pagina = p; Pintar(); panel.IrArriba(); });
            AlCambiarSeleccion();
        }

        // Marks or unmarks every held detection, across all pages.
        casillaTodo.Click += (_, _) => Marcar(items, casillaTodo.IsChecked == true);
        // Omitting sends the selected detection records themselves, while confirming sends only
        // their ids; both keep the order of items.
        botonOmitirSel.Click += (_, _) => bus.Publicar(new SolicitarOmitirLote(items.Where(i => seleccion.Contains(i.Id)).ToList()));
        botonConfirmarSel.Click += (_, _) => bus.Publicar(new SolicitarConfirmarLote(items.Where(i => seleccion.Contains(i.Id)).Select(i => i.Id).ToList()));
        // Paints the rows before asking for the dialog to be shown. The close callback resets the
        // flag and empties filas, so the timer stops updating labels nobody sees.
        verDetalle.Click += (_, _) => { panelAbierto = true; Pintar(); bus.Publicar(new SolicitarMostrarCuadro(panel, () => { panelAbierto = false; filas.Clear(); })); };
        bus.Suscribir<RetencionesActualizadas>(e => seccion.Dispatcher.Invoke(delegate
        {
            if (e.Error != null) return;
            // Compares id sets before items is replaced. Equal counts plus SetEquals mean the same
            // detections, even if they come in a different order.
            bool igual = items.Count == e.Items.Count && items.Select(i => i.Id).ToHashSet().SetEquals(e.Items.Select(i => i.Id));
            items.Clear(); items.AddRange(e.Items);
            // Las que ya no existen salen de la selección.
            seleccion.IntersectWith(items.Select(i => i.Id));
            // The same text fills the card title and the dialog title, with the singular form for
            // exactly one item.
            titulo.Text = panel.Titulo.Text = items.Count == 1 ? "1 detección espera tu decisión" : items.Count.ToString(CultureInfo.InvariantCulture) + " detecciones esperan tu decisión";
            // The per-type line shows only when TiposAmenaza.Resumen returns text, and a period is
            // appended to it.
            porTipo.Text = TiposAmenaza.Resumen(items.Select(i => i.TipoAmenaza)) is { } resumen ? resumen + "." : "";
            porTipo.Visibility = porTipo.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
            seccion.Visibility = items.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            // With the dialog closed, nothing more is drawn.
            if (!panelAbierto) return;
            // When the last held detection is gone, the open dialog is asked to close instead of
            // showing an empty list.
            if (items.Count == 0) { bus.Publicar(new SolicitarCerrarCuadro()); return; }
            // Solo se repinta si cambió el conjunto, para no perder el foco del teclado.
            if (!igual) Pintar();
        }));
        bus.Suscribir<AccionRetencionCompletada>(e => seccion.Dispatcher.Invoke(delegate
        {
            resultado.Text = e.Mensaje;
            // The colour key depends on the outcome: secondary text on success, Brocha.Amenaza on
            // failure.
            resultado.SetResourceReference(TextBlock.ForegroundProperty, e.Exito ? "Brocha.Texto.Secundario" : "Brocha.Amenaza");
            resultado.Visibility = e.Mensaje.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
            // Re-requesting the list here triggers another RetencionesActualizadas, which updates
            // the card and, if needed, the dialog.
            bus.Publicar(new SolicitarListaRetenciones());   // Releer la lista saca el que ya se decidió
        }));

        // Cada segundo se actualiza la cuenta atrás de cada fila.
        var temporizador = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        // Counts ticks toward the periodic reload; at one tick per second, 15 ticks is about 15
        // seconds.
        int tics = 0;
        temporizador.Tick += (_, _) =>
        {
            // Each label is recomputed from the stored expiry rather than decremented, so a late
            // or skipped tick does not make the countdown drift.
            foreach ((DeteccionRetenida i, TextBlock texto) in filas)
                texto.Text = FormatearCuentaRegresiva(i.VenceEn);
            // Las retenciones nuevas no llegan solas: se relee la lista de tiempo en tiempo.
            if (++tics >= 15) { tics = 0; bus.Publicar(new SolicitarListaRetenciones()); }
        };
        // Started at once and again on Loaded, because Unloaded stops the timer whenever the
        // section leaves the visual tree.
        temporizador.Start();
        seccion.Loaded += (_, _) => temporizador.Start();
        seccion.Unloaded += (_, _) => temporizador.Stop();   // Evita que corra en segundo plano mientras no se ve
        // First request for held detections, sent after both subscriptions above exist.
        bus.Publicar(new SolicitarListaRetenciones());
        return seccion;
    }

    /// <summary>
    /// Compact 28 px button for batch and per-row actions. primario applies the BotonPrimario
    /// style; otherwise the default button style stays.
    /// </summary>
    private static Button BotonPequeno(string texto, bool primario) {
        var boton = new Button
        {
            Content = texto,
            Height = 28, MinHeight = 28,
            Padding = new(12, 0, 12, 0), FontSize = 12,
            Margin = new(0, 0, 8, 0)
        };
        if (primario) boton.SetResourceReference(FrameworkElement.StyleProperty, "BotonPrimario");
        return boton;
    }

    /// <summary>
    /// Cabecera de un grupo de detecciones de la misma carpeta: casilla para elegirlas todas
    /// y botones para omitirlas o confirmarlas de una vez.
    /// </summary>
    private static StackPanel CrearCabeceraDeGrupo(
        AgrupadoDeRetenidas.Grupo grupo,
        IBusDeEventos bus,
        Action<CheckBox> registrar,
        Action<bool> alMarcar)
    {
        // Builds a label such as 'Descargas · 3 archivos', using 'archivo' when the group has
        // exactly one item.
        string etiqueta = $"{grupo.Carpeta} · {grupo.Items.Count} {(grupo.Items.Count == 1 ? "archivo" : "archivos")}";

        var casilla = new CheckBox
        {
            VerticalAlignment = VerticalAlignment.Top, Margin = new(0, 2, 10, 0)
        };
        AutomationProperties.SetName(casilla, "Seleccionar la carpeta " + etiqueta);
        casilla.Click += (_, _) => alMarcar(casilla.IsChecked == true);
        // The caller keeps this box so that AlCambiarSeleccion can later set its three-state
        // value.
        registrar(casilla);

        var titulo = new TextBlock
        {
            Text = etiqueta, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, Cursor = Cursors.Hand
        };
        titulo.SetResourceReference(TextBlock.ForegroundProperty, "Brocha.Texto.Principal");
        // Tocar la etiqueta también marca o desmarca la casilla.
        titulo.MouseLeftButtonUp += (_, _) =>
        {
            // A checked box becomes unchecked, and an unchecked or indeterminate one becomes
            // checked. The whole group is then marked to match.
            casilla.IsChecked = !(casilla.IsChecked == true);
            alMarcar(casilla.IsChecked == true);
        };

        var botonIgnorarLote = BotonPequeno("Omitir todos", primario: false);
        // Omits the whole folder, including items on other pages, in one batch request carrying
        // the detection records.
        botonIgnorarLote.Click += (_, _) => bus.Publicar(new SolicitarOmitirLote(grupo.Items));

        // El servidor omite como mucho 200 por lote.
        if (grupo.Items.Count > AgrupadoDeRetenidas.MaxOmitirPorVez)
        {
            botonIgnorarLote.IsEnabled = false;
            botonIgnorarLote.ToolTip = "Para omitir puedes elegir hasta 200 a la vez: usa las casillas.";
        }

        var botonCuarentenaLote = BotonPequeno("Confirmar todos", primario: true);
        // Confirms every item of the folder by id, with no size check.
        botonCuarentenaLote.Click += (_, _) => bus.Publicar(new SolicitarConfirmarLote(
            grupo.Items.Select(i => i.Id).ToList()));

        var botonesGrupo = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new(0, 6, 0, 0),
            Children = { botonIgnorarLote, botonCuarentenaLote }
        };

        var control = new DockPanel
        {
            LastChildFill = true,
            Children = { casilla, titulo }
        };
        DockPanel.SetDock(casilla, Dock.Left);

        // The buttons are indented 26 px so they sit under the folder label rather than under the
        // checkbox.
        return new StackPanel
        {
            Margin = new(0, 14, 0, 8),
            Children = { control, new StackPanel { Margin = new(26, 0, 0, 0), Children = { botonesGrupo } } }
        };
    }

    /// <summary>
    /// Builds one review row: a checkbox in an auto-width column, then the full path, an optional
    /// threat type, the countdown and the per-item Omitir and Confirmar buttons. It returns the
    /// countdown label and the checkbox so the caller can refresh the text and set the tick.
    /// </summary>
    private static (Grid fila, TextBlock cuentaRegresiva, CheckBox casilla) CrearFilaRevision(DeteccionRetenida item, IBusDeEventos bus, Action<bool> alMarcar)
    {
        var casilla = new CheckBox
        {
            VerticalAlignment = VerticalAlignment.Top, Margin = new(0, 2, 10, 0)
        };
        AutomationProperties.SetName(casilla, "Seleccionar " + item.Ruta);
        casilla.Click += (_, _) => alMarcar(casilla.IsChecked == true);

        var archivo = new TextBlock { Text = item.Ruta, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
        archivo.SetResourceReference(TextBlock.ForegroundProperty, "Brocha.Texto.Principal");

        // El tiempo restante es texto discreto, no una alerta.
        var cuentaRegresiva = Texto(11.5, "Brocha.Texto.Secundario");
        cuentaRegresiva.Text = FormatearCuentaRegresiva(item.VenceEn);
        cuentaRegresiva.Margin = new(0, 2, 0, 6);

        var botonOmitir = BotonPequeno("Omitir", primario: false);
        botonOmitir.ToolTip = "Omitir (no es una amenaza)";
        AutomationProperties.SetName(botonOmitir, "Omitir (no es una amenaza)");
        // Omitting a single detection sends its id together with its SHA-256 hash; confirming
        // sends only the id.
        botonOmitir.Click += (_, _) => bus.Publicar(new SolicitarOmitirDeteccion(item.Id, item.HashSha256));
        var botonConfirmar = BotonPequeno("Confirmar ahora", primario: true);
        botonConfirmar.Click += (_, _) => bus.Publicar(new SolicitarConfirmarDeteccion(item.Id));
        var acciones = new StackPanel { Orientation = Orientation.Horizontal, Children = { botonOmitir, botonConfirmar } };

        var centro = new StackPanel { Children = { archivo } };
        var tipoAmenaza = TiposAmenaza.Clasificacion(item.TipoAmenaza, item.Familia);
        if (tipoAmenaza != null)
        {
            var tipo = Texto(12, "Brocha.Texto.Principal");
            tipo.Text = tipoAmenaza;
            tipo.Margin = new(0, 2, 0, 0);
            centro.Children.Add(tipo);
        }
        centro.Children.Add(cuentaRegresiva);
        centro.Children.Add(acciones);

        var fila = new Grid { Margin = new(0, 0, 0, 10) };
        fila.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        fila.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetColumn(centro, 1);
        fila.Children.Add(casilla);
        fila.Children.Add(centro);

        return (fila, cuentaRegresiva, casilla);
    }

    // Horas y minutos, minutos y segundos, o solo segundos según lo que quede.
    private static string FormatearCuentaRegresiva(DateTime venceEnUtc)
    {
        // Expiry is compared in UTC. Once it has passed, the label switches to a 'moving to
        // quarantine' message instead of showing a negative time.
        TimeSpan restante = venceEnUtc - DateTime.UtcNow;
        if (restante <= TimeSpan.Zero) return "Vence en cualquier momento (pasando a cuarentena)...";
        return "Vence en " + TiempoRestante(restante) + " si no decides.";
    }

    /// <summary>
    /// 1 h 30 min 20 s gives '1 h 30 min', and 26 h 5 min gives '26 h 5 min' because the hour part
    /// uses TotalHours. 2 min 5 s gives '2 min 5 s'. 0.4 s has Seconds = 0, so Math.Max turns it
    /// into '1 s'.
    /// </summary>
    private static string TiempoRestante(TimeSpan restante) => restante switch
    {
        { TotalHours: >= 1 } => ((int)restante.TotalHours).ToString(CultureInfo.InvariantCulture) + " h " + restante.Minutes.ToString(CultureInfo.InvariantCulture) + " min",
        { TotalMinutes: >= 1 } => restante.Minutes.ToString(CultureInfo.InvariantCulture) + " min " + restante.Seconds.ToString(CultureInfo.InvariantCulture) + " s",
        _ => Math.Max(1, restante.Seconds).ToString(CultureInfo.InvariantCulture) + " s",
    };

    /// <summary>Pestaña de exclusiones: crear y borrar lo que SysaDex no debe analizar.</summary>
    private static StackPanel CrearPestanaExclusiones(IBusDeEventos bus)
    {
        var aviso = Texto(13, "Brocha.Texto.Secundario");
        aviso.Text = "Elementos que SysaDex no analiza. Solo afectan a tu cuenta.";
        aviso.Margin = new(0, 4, 0, 12);

        var estado = Texto(12.5, "Brocha.Texto.Secundario");
        estado.Margin = new(0, 0, 0, 10);

        // The combo lists the TiposExclusion strings, and SelectedItem is read back as a string
        // both for the help text and for the request.
        var comboTipo = new ComboBox { ItemsSource = TiposExclusion, SelectedIndex = 0, Width = 120, Margin = new(0, 0, 8, 8) };
        AutomationProperties.SetName(comboTipo, "Tipo de exclusión");
        var campoValor = new TextBox { Width = 240, MinHeight = 34, Margin = new(0, 0, 8, 8) };
        AutomationProperties.SetName(campoValor, "Valor de la exclusión");
        var ayuda = Texto(12, "Brocha.Texto.Secundario");
        ayuda.Text = TextosExclusion.Ayuda(TiposExclusion[0]);
        ayuda.Margin = new(0, 8, 0, 0);
        ayuda.MaxWidth = 620;
        ayuda.HorizontalAlignment = HorizontalAlignment.Left;
        // The help text follows the chosen kind; TextosExclusion.Ayuda receives null if
        // SelectedItem is not a string.
        comboTipo.SelectionChanged += (_, _) => ayuda.Text = TextosExclusion.Ayuda(comboTipo.SelectedItem as string);

        var botonAnadir = new Button { Content = "Añadir" };
        botonAnadir.SetResourceReference(FrameworkElement.StyleProperty, "BotonPrimario");
        botonAnadir.Margin = new(0, 0, 0, 8);
        botonAnadir.Click += (_, _) =>
        {
            // Needs a chosen kind and a value that is not blank. The value is trimmed before
            // sending, and the third argument is null.
            if (comboTipo.SelectedItem is string tipo && !string.IsNullOrWhiteSpace(campoValor.Text))
            {
                bus.Publicar(new SolicitarAnadirExclusion(tipo, campoValor.Text.Trim(), null));
                // The field is emptied right after publishing, before any result arrives; the
                // outcome appears later in the status line.
                campoValor.Text = "";
            }
        };

        var alta = new WrapPanel();
        alta.Children.Add(comboTipo);
        alta.Children.Add(campoValor);
        alta.Children.Add(botonAnadir);

        var linea = new StackPanel { Margin = new(0, 0, 0, 18) };
        linea.Children.Add(alta);
        linea.Children.Add(ayuda);

        var cuerpo = new StackPanel();
        var vacio = Texto(13, "Brocha.Texto.Terciario");
        vacio.Text = "No hay exclusiones.";
        vacio.Margin = new(12, 20, 0, 0);

        var raiz = new StackPanel();
        raiz.Children.Add(aviso);
        raiz.Children.Add(linea);
        raiz.Children.Add(estado);
        raiz.Children.Add(cuerpo);
        raiz.Children.Add(vacio);

        // Every configuration update rebuilds the whole exclusion list from the event.
        bus.Suscribir<ConfiguracionActualizada>(e => raiz.Dispatcher.Invoke(delegate
        {
            cuerpo.Children.Clear();
            // On error the list is emptied and the message is shown, while vacio keeps its
            // previous visibility.
            if (e.Error != null) { estado.Text = e.Error; return; }
            vacio.Visibility = e.Exclusiones.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            foreach (Exclusion exclusion in e.Exclusiones)
            {
                // The value is shown without control characters and cut to 90 characters, with up
                // to 400 characters in the tooltip.
                var valor = new TextBlock { Text = LimpiarTexto(exclusion.Valor, 90), FontSize = 13, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis, ToolTip = LimpiarTexto(exclusion.Valor, 400) };
                valor.SetResourceReference(TextBlock.ForegroundProperty, "Brocha.Texto.Principal");
                // CreadoEn is parsed with invariant culture and round-trip kind; a missing or
                // unparseable value is shown as '—'.
                string cuando = DateTime.TryParse(exclusion.CreadoEn, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime fecha)
                    ? EstadoInicio.FechaCorta(fecha, DateTime.Now) : "—";
                var detalle = Texto(12, "Brocha.Texto.Secundario");
                // Detail line: Tipo, Origen and CreadoPor, each cleaned and cut to 20, 20 and 30
                // characters, with '—' for an empty creator, followed by the date.
                detalle.Text = $"{LimpiarTexto(exclusion.Tipo, 20)} · {LimpiarTexto(exclusion.Origen, 20)} · {(string.IsNullOrEmpty(exclusion.CreadoPor) ? "—" : LimpiarTexto(exclusion.CreadoPor, 30))} · {cuando}";
                var texto = new StackPanel { Margin = new(0, 0, 12, 0), Children = { valor, detalle } };
                var quitar = new Button { Content = "Quitar", Padding = new(12, 4, 12, 4), MinHeight = 28, VerticalAlignment = VerticalAlignment.Center };
                AutomationProperties.SetName(quitar, "Quitar la exclusión " + LimpiarTexto(exclusion.Valor, 40));
                // Removal goes by exclusion id. The list refreshes through the re-request sent
                // when AccionConfiguracionCompletada arrives.
                quitar.Click += (_, _) => bus.Publicar(new SolicitarEliminarExclusion(exclusion.Id));
                var fila = new Grid { Margin = new(12, 8, 12, 8) };
                fila.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
                fila.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
                Grid.SetColumn(texto, 0);
                Grid.SetColumn(quitar, 1);
                fila.Children.Add(texto);
                fila.Children.Add(quitar);
                cuerpo.Children.Add(fila);
            }
        }));
        bus.Suscribir<AccionConfiguracionCompletada>(e => raiz.Dispatcher.Invoke(delegate
        {
            estado.Text = (e.Exito ? "✓ " : "✗ ") + e.Mensaje;
            bus.Publicar(new SolicitarConfiguracion());   // Tras una alta o un borrado, releer para mostrarlo
        }));
        bus.Publicar(new SolicitarConfiguracion());   // Primera carga de las exclusiones
        return raiz;
    }

    // Quita caracteres de control y recorta con "…" si el texto pasa del máximo.
    private static string LimpiarTexto(string? s, int maximo)
    {
        if (string.IsNullOrEmpty(s)) return "";
        var limpio = new StringBuilder();
        foreach (char c in s)
            if (!char.IsControl(c)) limpio.Append(c);
        string texto = limpio.ToString();
        if (texto.Length <= maximo) return texto;
        // Keeps maximo − 1 characters and appends '…', so the result is exactly maximo long. For
        // example, maximo 5 turns 'abcdefg' into 'abcd…'. Callers in this class pass 20 to 400.
        return texto.Substring(0, maximo - 1) + "…";
    }

    private static TextBlock Texto(double tamano, string clave)
    {
        // Base factory for text blocks: wrapping is on and the foreground is a dynamic resource
        // reference, so it follows later changes to that resource.
        var texto = new TextBlock { FontSize = tamano, TextWrapping = TextWrapping.Wrap };
        texto.SetResourceReference(TextBlock.ForegroundProperty, clave);
        return texto;
    }

    private static TextBlock EtiquetaCampo(string texto)
    {
        TextBlock etiqueta = Texto(12, "Brocha.Texto.Secundario");
        etiqueta.Text = texto;
        etiqueta.FontWeight = FontWeights.SemiBold;
        etiqueta.Margin = new(0, 0, 0, 6);
        return etiqueta;
    }

    private static TextBlock Encabezado(string texto)
    {
        // Column titles are upper-cased with invariant rules, set in Cascadia Mono with Consolas
        // as fallback, and kept on one line.
        TextBlock encabezado = Texto(11.5, "Brocha.Texto.Terciario");
        encabezado.Text = texto.ToUpperInvariant();
        encabezado.FontFamily = new FontFamily("Cascadia Mono, Consolas");
        encabezado.FontSize = 10.5;
        encabezado.TextWrapping = TextWrapping.NoWrap;
        return encabezado;
    }

    // Encabezado de columna que se puede tocar para ordenar.
    private static Button EncabezadoOrden(string texto)
    {
        // Looks like Encabezado but is clickable: transparent and borderless, with the same font
        // stack, size and colour.
        var boton = new Button
        {
            Content = texto.ToUpperInvariant(),
            Background = Brushes.Transparent,
            BorderThickness = new(0),
            Padding = new(0),
            MinHeight = 0,
            HorizontalAlignment = HorizontalAlignment.Left,
            FontFamily = new FontFamily("Cascadia Mono, Consolas"),
            FontSize = 10.5
        };
        boton.SetResourceReference(Control.ForegroundProperty, "Brocha.Texto.Terciario");
        AutomationProperties.SetName(boton, "Ordenar por " + texto.ToLowerInvariant());
        return boton;
    }

    private static void MarcarOrden(Button boton, string texto, bool activo)
    {
        // Content is rebuilt from the plain text each time, so repeated calls never stack arrows.
        // For example, active Fecha shows 'FECHA ↓', and inactive Fecha shows 'FECHA'.
        boton.Content = texto.ToUpperInvariant() + (activo ? " ↓" : "");
        boton.SetResourceReference(Control.ForegroundProperty, activo ? "Brocha.Texto.Principal" : "Brocha.Texto.Terciario");
    }

    private static Grid FilaColumnas()
    {
        // El nombre se queda con el espacio flexible; el resto tiene ancho fijo.
        Grid fila = new();
        fila.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star), MinWidth = 90 });
        // Fixed widths of 120 for the threat and 92 each for gravity and date; the header and
        // every row use this same layout.
        fila.ColumnDefinitions.Add(new() { Width = new GridLength(120) });
        fila.ColumnDefinitions.Add(new() { Width = new GridLength(92) });
        fila.ColumnDefinitions.Add(new() { Width = new GridLength(92) });
        return fila;
    }

    private static void AñadirColumna(Grid fila, int columna, UIElement elemento)
    {
        // Any margin set earlier on the element is replaced by this 10 px right gap.
        if (elemento is FrameworkElement fe) fe.Margin = new(0, 0, 10, 0); // Aire entre columnas
        Grid.SetColumn(elemento, columna);
        fila.Children.Add(elemento);
    }

    // Icono monocromo de los recursos de la aplicación.
    private static Viewbox Icono(string clave, double tamano, string colorClave)
    {
        // FindResource throws when the key is missing, so every icon key passed here must exist in
        // the application resources.
        var trazo = new System.Windows.Shapes.Path { Data = (Geometry)Application.Current.FindResource(clave) };
        trazo.SetResourceReference(FrameworkElement.StyleProperty, "Icono");
        // The stroke is a dynamic brush reference, so the icon follows later changes to that
        // resource.
        trazo.SetResourceReference(System.Windows.Shapes.Shape.StrokeProperty, colorClave);
        return new Viewbox { Width = tamano, Height = tamano, Child = trazo };
    }

    // Botón con icono; el icono toma el color del texto del botón.
    private static Button BotonConIcono(string iconoClave, string texto, string? estilo)
    {
        var pila = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
        var trazo = new System.Windows.Shapes.Path { Data = (Geometry)Application.Current.FindResource(iconoClave) };
        trazo.SetResourceReference(FrameworkElement.StyleProperty, "Icono");
        // The stroke binds to the Foreground of the nearest Button ancestor, so the icon takes on
        // the colour of the style set below, such as BotonPeligro.
        trazo.SetBinding(System.Windows.Shapes.Shape.StrokeProperty, new System.Windows.Data.Binding("Foreground") { RelativeSource = new(System.Windows.Data.RelativeSourceMode.FindAncestor, typeof(Button), 1) });

        pila.Children.Add(new Viewbox { Width = 16, Height = 16, Margin = new(0, 0, 8, 0), Child = trazo });
        pila.Children.Add(new TextBlock { Text = texto, VerticalAlignment = VerticalAlignment.Center });

        var boton = new Button { Content = pila, Padding = new(16, 8, 16, 8) };
        if (estilo != null) boton.SetResourceReference(FrameworkElement.StyleProperty, estilo);
        return boton;
    }

    private static Border Pildora(string gravedad)
    {
        string etiqueta;
        string claveBrocha, claveColor;
        // The result of FiltroCuarentena.Rango picks the colours: 3 or more uses the threat
        // colours, 2 the warning colours, and anything else the neutral ones. The label always
        // comes from NombreGravedad.
        switch (FiltroCuarentena.Rango(gravedad))
        {
            case >= 3: // Crítico
                (etiqueta, claveBrocha, claveColor) = (FiltroCuarentena.NombreGravedad(gravedad), "Brocha.Amenaza", "Color.Pildora.Amenaza");
                break;
            case 2: // Alto
                (etiqueta, claveBrocha, claveColor) = (FiltroCuarentena.NombreGravedad(gravedad), "Brocha.Advertencia", "Color.Pildora.Advertencia");
                break;
            default:
                (etiqueta, claveBrocha, claveColor) = (FiltroCuarentena.NombreGravedad(gravedad), "Brocha.Texto.Secundario", "Color.Pildora.Neutro");
                break;
        }

        var punto = new System.Windows.Shapes.Ellipse { Width = 6, Height = 6, Margin = new(0, 1, 6, 0) };
        punto.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, claveBrocha);

        var texto = new TextBlock { Text = etiqueta, FontSize = 11.5, FontWeight = FontWeights.SemiBold };
        texto.SetResourceReference(TextBlock.ForegroundProperty, claveBrocha);

        var contenido = new StackPanel { Orientation = Orientation.Horizontal, Children = { punto, texto } };
        var borde = new Border
        {
            CornerRadius = new(11),
            Padding = new(9, 2, 9, 2),
            Child = contenido,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        // The background brush is built from the colour resource's value at this moment, unlike
        // the dot and the text, which keep dynamic references.
        borde.Background = new SolidColorBrush((Color)Application.Current.FindResource(claveColor));

        return borde;
    }

    // Ficha de un filtro activo; su ✕ lo quita solo a él.
    private static Border Ficha(string texto, Action alQuitar)
    {
        // The ✕ is part of the label text; a click anywhere on the chip's border calls alQuitar.
        var etiqueta = new TextBlock { Text = texto + "  ✕", FontSize = 12 };
        etiqueta.SetResourceReference(TextBlock.ForegroundProperty, "Brocha.Texto.Principal");

        var borde = new Border
        {
            CornerRadius = new(13), BorderThickness = new(1), Padding = new(10, 3, 10, 3),
            Margin = new(0, 0, 6, 0), Child = etiqueta, Cursor = Cursors.Hand,
            ToolTip = "Quitar este filtro"
        };
        borde.SetResourceReference(Border.BorderBrushProperty, "Brocha.Borde.Alto");
        borde.MouseLeftButtonUp += (_, _) => alQuitar();
        return borde;
    }

    private static StackPanel Dato(string etiqueta, string valor)
    {
        var et = new TextBlock { Text = etiqueta, FontFamily = new FontFamily("Cascadia Mono, Consolas"), FontSize = 10.5 };
        et.SetResourceReference(TextBlock.ForegroundProperty, "Brocha.Texto.Terciario");
        // Values are cleaned and cut to 300 characters, while labels are shown as given.
        var v = new TextBlock { Text = LimpiarTexto(valor, 300), FontSize = 13, TextWrapping = TextWrapping.Wrap, Margin = new(0, 2, 0, 12) };
        v.SetResourceReference(TextBlock.ForegroundProperty, "Brocha.Texto.Principal");
        return new() { Children = { et, v } };
    }

    // Dato con botón de copiar, para lo que se suele pegar al pedir soporte.
    private static StackPanel DatoCopiable(string etiqueta, string valor)
    {
        StackPanel dato = Dato(etiqueta, valor);
        var copiar = new Button
        {
            Content = "Copiar",
            Padding = new(12, 3, 12, 3),
            MinHeight = 26, HorizontalAlignment = HorizontalAlignment.Left, Margin = new(0, -6, 0, 0),
        };
        AutomationProperties.SetName(copiar, "Copiar la referencia de soporte");
        copiar.Click += (_, _) =>
        {
            // Copies the raw value, not the cleaned text on screen. Clipboard.SetText throws a
            // COMException when the clipboard cannot be opened, and the button then says so. The
            // new label is not reset afterwards.
            try { Clipboard.SetText(valor); copiar.Content = "Copiado"; }
            catch (System.Runtime.InteropServices.COMException) { copiar.Content = "No se pudo copiar"; }
        };
        dato.Children.Add(copiar);
        return dato;
    }
}
