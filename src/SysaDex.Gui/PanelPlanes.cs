/*
 * Builds a plans window in code and keeps it in sync with plan-catalogue events received from an
 * event bus. Each SuscripcionActualizada goes through Pintar, which keeps the last valid state and
 * rebuilds every card through ConstruirTarjetas and Tarjeta. Buttons on the cards publish requests
 * back on the bus. The shared _ocupado flag, applied by Ocupar, locks those buttons and the period
 * selector until an AccionSuscripcionCompletada or an inactive SuscripcionEnProceso arrives.
 * Soltar must be called when the panel is discarded to dispose its bus subscriptions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using SysaDex.Gui.Nucleo;

namespace SysaDex.Gui;

/// <summary>
/// Ventana «Planes»: los planes del catálogo, recibidos a través del bus.
///
/// Cada plan se muestra en una tarjeta con su precio mensual o anual según el
/// selector de periodo. Los planes que admiten elegir el número de equipos lo
/// hacen con «−» «+», lo que actualiza el precio y convierte el botón en
/// «Cambiar a N equipos».
///
/// Las acciones (prueba gratis, pagar, cambiar de plan) se publican en el bus;
/// mientras llega la respuesta los botones quedan deshabilitados.
/// </summary>
internal sealed class PanelPlanes : Border
{
    private readonly IBusDeEventos _bus;
    private readonly List<IDisposable> _suscripciones = new();
    private readonly StackPanel _contenido = new();
    /// <summary>
    /// The negative horizontal margin offsets the 7px side margin each card gets in Tarjeta, so the
    /// outer cards line up with the header edges.
    /// </summary>
    private readonly UniformGrid _tarjetas = new() { Margin = new Thickness(-7, 20, -7, 0) };
    private readonly TextBlock _estado = new()
    {
        FontSize = 13, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center,
        Margin = new Thickness(0, 26, 0, 6),
    };
    private readonly TextBlock _mensaje = new()
    {
        FontSize = 12.5, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center,
        Margin = new Thickness(0, 14, 0, 0), Visibility = Visibility.Collapsed,
    };
    private readonly StackPanel _incluye = new() { Margin = new Thickness(0, 22, 0, 0) };
    private readonly IndicadorProceso _proceso = new() { Margin = new Thickness(0, 16, 0, 0) };

    private readonly RadioButton _mensual = new() { Content = "Mensual" };
    private readonly RadioButton _anual = new() { Content = "Anual" };
    private readonly Border _selector;
    /// <summary>
    /// Buttons of the cards currently shown, including the device minus and plus buttons; Ocupar
    /// walks this list, and it is cleared on every rebuild.
    /// </summary>
    private readonly List<Button> _acciones = new();
    /// <summary>
    /// Price rows and price notes of the current cards, faded in together by AlCambiarPeriodo.
    /// </summary>
    private readonly List<FrameworkElement> _precios = new();
    /// <summary>
    /// The last update without an error, or the first update received if none has been valid yet.
    /// </summary>
    private SuscripcionActualizada? _actual;
    /// <summary>
    /// True between a request being started and its completion event; click handlers ignore presses
    /// while it is set.
    /// </summary>
    private bool _ocupado;

    /// <summary>Se lanza al pulsar «Cerrar».</summary>
    internal event Action? CerrarPedido;
    /// <summary>
    /// Id of the first paid plan in the visible list; only that plan's pay button gets the primary
    /// style.
    /// </summary>
    private string? _primerPlanDePago;

    /// <summary>
    /// A null IsChecked also counts as monthly, so the value is always one of the two strings.
    /// </summary>
    internal string Periodo => _anual.IsChecked == true ? "anual" : "mensual";

    internal PanelPlanes(IBusDeEventos bus, SuscripcionActualizada inicial)
    {
        _bus = bus;
        Width = 760;
        CornerRadius = new CornerRadius(18);
        BorderThickness = new Thickness(1);
        SetResourceReference(BorderBrushProperty, "Brocha.Borde.Alto");
        SetResourceReference(BackgroundProperty, "Brocha.Fondo");
        SetResourceReference(TextElement.ForegroundProperty, "Brocha.Texto.Principal");
        SetResourceReference(TextElement.FontFamilyProperty, "Fuente.Principal");
        TextElement.SetFontSize(this, 13);
        AutomationProperties.SetName(this, "Planes de SysaDex");

        // Cabecera.
        var titular = new TextBlock { Text = "Elige tu plan", FontSize = 22, FontWeight = FontWeights.SemiBold };
        titular.SetResourceReference(TextBlock.ForegroundProperty, "Brocha.Titular");
        var subtitulo = new TextBlock
        {
            Text = "Empieza gratis y pásate a Plus cuando lo necesites.",
            FontSize = 13, Margin = new Thickness(0, 4, 0, 0),
        };
        subtitulo.SetResourceReference(TextBlock.ForegroundProperty, "Brocha.Texto.Secundario");

        var cabecera = new StackPanel();
        cabecera.Children.Add(titular);
        cabecera.Children.Add(subtitulo);

        // El selector es un grupo propio: su nombre único no choca con otros
        // grupos de la aplicación.
        var grupo = "periodo" + Guid.NewGuid().ToString("N");
        var opciones = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var opcion in new[] { _mensual, _anual })
        {
            opcion.GroupName = grupo;
            opcion.SetResourceReference(FrameworkElement.StyleProperty, "Segmento");
            // Both options share this handler, but RadioButton raises Checked only on the option
            // that becomes selected, so one switch gives one rebuild.
            opcion.Checked += (_, _) => AlCambiarPeriodo();
            opciones.Children.Add(opcion);
        }
        AutomationProperties.SetName(_mensual, "Pago mensual");
        _selector = new Border
        {
            CornerRadius = new CornerRadius(11), Padding = new Thickness(3),
            Child = opciones, VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(16, 0, 0, 0),
        };
        _selector.SetResourceReference(BackgroundProperty, "Brocha.Wash");
        AutomationProperties.SetName(_selector, "Periodo de pago");
        // Checking this raises Checked before any state exists; AlCambiarPeriodo returns early
        // because _actual is still null.
        _mensual.IsChecked = true;

        // El margen derecho deja sitio a la X de la esquina.
        var cabeceraFila = new DockPanel { Margin = new Thickness(0, 0, 36, 0) };
        DockPanel.SetDock(_selector, Dock.Right);
        cabeceraFila.Children.Add(_selector);
        cabeceraFila.Children.Add(cabecera);

        _estado.SetResourceReference(TextBlock.ForegroundProperty, "Brocha.Texto.Secundario");
        _mensaje.SetResourceReference(TextBlock.ForegroundProperty, "Brocha.Texto.Secundario");
        // Polite live setting lets a screen reader announce result messages without interrupting
        // current speech.
        AutomationProperties.SetLiveSetting(_mensaje, AutomationLiveSetting.Polite);

        var pie = new TextBlock
        {
            Text = "SysaDex nunca te pide los datos de tu tarjeta dentro de la aplicación.",
            FontSize = 11.5, HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 16, 0, 0),
        };
        pie.SetResourceReference(TextBlock.ForegroundProperty, "Brocha.Texto.Terciario");

        _contenido.Margin = new Thickness(30, 24, 30, 20);
        _contenido.Children.Add(cabeceraFila);
        _contenido.Children.Add(_estado);
        _contenido.Children.Add(_tarjetas);
        _contenido.Children.Add(_proceso);
        _contenido.Children.Add(_mensaje);
        _contenido.Children.Add(_incluye);
        _contenido.Children.Add(pie);

        // Cerrar, solo X, arriba a la derecha.
        var cerrar = new Button
        {
            Content = "✕",
            Width = 32, Height = 32, Padding = new Thickness(0), FontSize = 14,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 14, 14, 0),
            Background = Brushes.Transparent, BorderThickness = new Thickness(0),
            Cursor = Cursors.Hand, ToolTip = "Cerrar (Esc)",
        };
        cerrar.SetResourceReference(Control.ForegroundProperty, "Brocha.Texto.Secundario");
        AutomationProperties.SetName(cerrar, "Cerrar");
        cerrar.Click += (_, _) => CerrarPedido?.Invoke();

        var capas = new Grid();
        capas.Children.Add(_contenido);
        capas.Children.Add(cerrar);

        // El contenido se recorta a la forma redondeada del borde para no
        // comerse las esquinas.
        capas.SizeChanged += (_, e) => capas.Clip = new RectangleGeometry(
            new Rect(e.NewSize), radiusX: 17, radiusY: 17);
        Child = capas;

        AuroraDeFondo.PonerDetras(this, 0.6);

        // Dispatcher.Invoke runs each handler on the panel's UI thread and blocks the publishing
        // thread until the UI update finishes.
        _suscripciones.Add(bus.Suscribir<SuscripcionActualizada>(e =>
            Dispatcher.Invoke(() => Pintar(e))));
        _suscripciones.Add(bus.Suscribir<AccionSuscripcionCompletada>(e =>
            Dispatcher.Invoke(() =>
            {
                // An empty or all-control-character message leaves the text empty, which keeps the
                // message collapsed.
                _mensaje.Text = Limpiar(e.Mensaje);
                _mensaje.Visibility = _mensaje.Text.Length > 0
                    ? Visibility.Visible : Visibility.Collapsed;
                _proceso.Ocultar();
                Ocupar(false);
            })));
        _suscripciones.Add(bus.Suscribir<SuscripcionEnProceso>(e =>
            Dispatcher.Invoke(() =>
            {
                // An active progress event locks the buttons just like a local click would; an
                // inactive one releases them even if no completion event follows.
                if (e.Activo)
                {
                    _proceso.Mostrar(Limpiar(e.Texto, 120));
                    Ocupar(true);
                }
                else
                {
                    _proceso.Ocultar();
                    Ocupar(false);
                }
            })));

        // The initial state is painted only after the subscriptions exist, so an update published
        // during construction is still handled afterwards.
        Pintar(inicial);
    }

    /// <summary>
    /// Disposes every bus subscription; until this runs, bus events keep repainting this panel.
    /// </summary>
    internal void Soltar()
    {
        // Clearing the list makes a second call a no-op.
        foreach (var s in _suscripciones) s.Dispose();
        _suscripciones.Clear();
    }

    /// <summary>El primer botón habilitado o, si no hay ninguno, la opción de
    /// pago mensual.</summary>
    internal Control PrimerControl()
        => (Control?)_acciones.FirstOrDefault(b => b.IsEnabled) ?? _mensual;

    // ------------------------------------------------------------------ estado

    private void Ocupar(bool valor)
    {
        // Tag holds what each button would be on its own; busy always overrides it. For example,
        // Tag true with valor false enables the button, and Tag false keeps it disabled either
        // way.
        _ocupado = valor;
        foreach (var b in _acciones)
            b.IsEnabled = !valor && b.Tag is true;
        // Changing the period rebuilds all cards, so the selector is locked as well while a
        // request is pending.
        _anual.IsEnabled = _mensual.IsEnabled = !valor;
        // A null cursor falls back to the inherited cursor once the panel is no longer busy.
        Cursor = valor ? Cursors.AppStarting : null;
    }

    /// <summary>
    /// Called right before a request is published, so a second click finds _ocupado already set; it
    /// also clears the previous result text.
    /// </summary>
    private void Empezar()
    {
        _mensaje.Text = "";
        _mensaje.Visibility = Visibility.Collapsed;
        _proceso.Mostrar("Procesando, un momento…");
        Ocupar(true);
    }

    // ------------------------------------------------------------ catálogo de planes

    private void Pintar(SuscripcionActualizada e)
    {
        // Una actualización con error no sustituye a la última válida.
        var antes = _actual;
        // The old result message is cleared only when both the old and new states are valid,
        // nothing is pending, and the situation actually changed. For example, a valid update that
        // repeats the same situation keeps the message.
        if (!_ocupado && antes is not null && antes.Error is null && e != null
            && e.Error is null && antes.Situacion != e.Situacion)
        {
            // Un cambio de situación mientras el usuario mira la ventana vacía
            // el texto de resultado anterior.
            _mensaje.Text = "";
            _mensaje.Visibility = Visibility.Collapsed;
        }
        // Because && binds tighter than ||, a valid update always replaces the state, and an error
        // update replaces it only while there is no state yet, so the first error can still be
        // shown.
        if (e != null && e.Error is null || _actual is null)
            _actual = e;
        // Reapplies the current busy state to the existing buttons before the cards may be
        // rebuilt.
        Ocupar(_ocupado);

        var planes = TextosPlanes.Visibles(_actual);
        _anual.Content = TextosPlanes.EtiquetaAnual(_actual);
        // The accessible name is set again after replacing Content so screen readers keep a fixed
        // label while the visible text varies.
        AutomationProperties.SetName(_anual, "Pago anual");
        if (planes.Count == 0)
        {
            // Picks the status text: no state means still loading, a state with an error shows
            // that error cut to 200 characters, and otherwise a generic retry text is shown.
            _estado.Text = _actual is null ? "Consultando los planes…"
                : _actual.Error is { } err
                    ? "No se pudieron consultar los planes. " + Limpiar(err, 200)
                    : "No se pudieron consultar los planes disponibles. Vuelve a intentarlo en un momento.";
            _estado.Visibility = Visibility.Visible;
            _tarjetas.Visibility = Visibility.Collapsed;
            _selector.Visibility = Visibility.Collapsed;
            _incluye.Visibility = Visibility.Collapsed;
            // Returning here leaves the previous cards in the collapsed grid; they are replaced on
            // the next non-empty paint.
            return;
        }
        _estado.Visibility = Visibility.Collapsed;
        _tarjetas.Visibility = Visibility.Visible;
        // The period selector is shown only when at least one plan is paid; a list with only free
        // plans hides it.
        _selector.Visibility = planes.Any(p => p.DePago)
            ? Visibility.Visible : Visibility.Collapsed;
        ConstruirTarjetas(planes, _actual);
    }

    /// <summary>
    /// Rebuilds every card because prices, notes and button labels all depend on Periodo; as a side
    /// effect, any device count the user picked returns to the current count.
    /// </summary>
    private void AlCambiarPeriodo()
    {
        if (_actual is null) return;
        ConstruirTarjetas(TextosPlanes.Visibles(_actual), _actual);
        if (!SystemParameters.ClientAreaAnimation) return;
        // The 0.25 to 1 opacity fade over 170ms runs only when the system enables client-area
        // animations.
        foreach (var filaPrecio in _precios)
            filaPrecio.BeginAnimation(OpacityProperty,
                new DoubleAnimation(0.25, 1, TimeSpan.FromMilliseconds(170))
                {
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
                });
    }

    private void ConstruirTarjetas(IReadOnlyList<PlanCatalogo> planes, SuscripcionActualizada e)
    {
        // All three lists are emptied first so that Ocupar and the period animation act only on
        // the controls of the cards built below.
        _tarjetas.Children.Clear();
        _acciones.Clear();
        _precios.Clear();
        // Computed before any card is built, because Tarjeta compares each plan id against it.
        _primerPlanDePago = planes.FirstOrDefault(p => p.DePago)?.Id;
        // At least one column, even for an empty list.
        _tarjetas.Columns = Math.Max(1, planes.Count);
        // Las tarjetas siguen siendo del mismo tamaño: con cuatro planes la
        // ventana se hace más ancha, no se estrechan las tarjetas.
        Width = planes.Count >= 4 ? 1000 : 760;
        foreach (var p in planes) _tarjetas.Children.Add(Tarjeta(p, e));
        PintarIncluyen(planes);
        // New buttons start from their Tag values, so the current busy state is reapplied to them
        // here.
        Ocupar(_ocupado);
    }

    /// <summary>Lo que incluyen los planes de pago, en dos filas, y una nota
    /// sobre la prueba gratis si la hay. El rótulo va en singular o plural
    /// según cuántos planes de pago haya.</summary>
    private void PintarIncluyen(IReadOnlyList<PlanCatalogo> planes)
    {
        _incluye.Children.Clear();
        var hayDePago = planes.Any(p => p.DePago);
        var hayPrueba = planes.Any(p => !p.DePago);
        // The block is collapsed only when there are no plans at all.
        _incluye.Visibility = hayDePago || hayPrueba ? Visibility.Visible : Visibility.Collapsed;
        if (hayDePago)
        {
            var rotulo = new TextBlock
            {
                Text = planes.Count(p => p.DePago) > 1
                    ? "TODOS LOS PLANES DE PAGO INCLUYEN" : "EL PLAN DE PAGO INCLUYE",
                FontSize = 10.5, FontFamily = new FontFamily("Cascadia Mono, Consolas"),
                Margin = new Thickness(0, 0, 0, 10),
                HorizontalAlignment = HorizontalAlignment.Center,
            };
            rotulo.SetResourceReference(TextBlock.ForegroundProperty, "Brocha.Texto.Terciario");
            _incluye.Children.Add(rotulo);
            var caracteristicas = TextosPlanes.IncluyenLosDePago;
            // Rounding up puts the extra item in the first row. For example, 5 features give rows
            // of 3 and 2, and 1 feature gives rows of 1 and 0.
            var mitad = (caracteristicas.Count + 1) / 2;
            foreach (var trozo in new[] { caracteristicas.Take(mitad), caracteristicas.Skip(mitad) })
            {
                var columna = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Center,
                };
                foreach (var c in trozo)
                {
                    var fila = FilaCaracteristica(new TextosPlanes.Caracteristica(c, true));
                    fila.Margin = new Thickness(11, 0, 11, 6);
                    columna.Children.Add(fila);
                }
                // An empty second row is skipped so that no blank gap is added.
                if (columna.Children.Count > 0) _incluye.Children.Add(columna);
            }
        }
        if (hayPrueba)
        {
            var nota = new TextBlock
            {
                Text = "La prueba gratis incluye todo durante 10 días en 1 equipo. " +
                       "Después, Modo Básico: solo escaneo manual, sin protección en tiempo real.",
                FontSize = 12, TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center,
                Margin = new Thickness(40, hayDePago ? 8 : 0, 40, 0),
            };
            nota.SetResourceReference(TextBlock.ForegroundProperty, "Brocha.Texto.Terciario");
            _incluye.Children.Add(nota);
        }
    }

    private Border Tarjeta(PlanCatalogo plan, SuscripcionActualizada e)
    {
        var nombre = TextosPlanes.Nombre(plan);
        var contenido = new StackPanel();
        var (minEquipos, maxEquipos) = TextosPlanes.RangoEquipos(plan);

        var titulo = new TextBlock { Text = nombre, FontSize = 18, FontWeight = FontWeights.SemiBold };
        titulo.SetResourceReference(TextBlock.ForegroundProperty, "Brocha.Titular");
        contenido.Children.Add(titulo);

        // Los planes por equipos eligen el número de equipos entre su mínimo
        // y su máximo; el precio depende de los equipos elegidos.
        var porEquipos = TextosPlanes.PuedeCambiarEquipos(plan, e);
        // The plan's own range bounds the user's device limit. For example, a limit of 7 with a
        // range of 1 to 5 starts at 5. Math.Clamp throws when the minimum is greater than the
        // maximum.
        var equiposActuales = Math.Clamp(e.LimiteEquipos, minEquipos, maxEquipos);
        // Mutable copy captured by the minus and plus handlers and by MuestraEquipos;
        // equiposActuales stays fixed as the reference for detecting a change.
        var elegido = equiposActuales;
        // Only plans that allow changing devices get a price computed for a device count.
        var (cifraTexto, perTexto, notaTexto) = porEquipos
            ? TextosPlanes.Precio(plan, Periodo, elegido)
            : TextosPlanes.Precio(plan, Periodo);

        var cifra = new TextBlock
        {
            Text = cifraTexto, FontSize = 30, FontWeight = FontWeights.Bold,
            VerticalAlignment = VerticalAlignment.Bottom,
        };
        cifra.SetResourceReference(TextBlock.ForegroundProperty, "Brocha.Texto.Principal");
        var per = new TextBlock
        {
            Text = perTexto, FontSize = 12.5,
            VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(8, 0, 0, 7),
        };
        per.SetResourceReference(TextBlock.ForegroundProperty, "Brocha.Texto.Secundario");
        var filaPrecio = new StackPanel
        {
            Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0),
        };
        filaPrecio.Children.Add(cifra);
        filaPrecio.Children.Add(per);

        var textoNota = new TextBlock
        {
            Text = notaTexto ?? "",
            FontSize = 12, TextWrapping = TextWrapping.Wrap,
            MinHeight = 18,                                             // con anual igual alturas
            Margin = new Thickness(0, 2, 0, 0),
        };
        textoNota.SetResourceReference(TextBlock.ForegroundProperty, "Brocha.Texto.Terciario");
        contenido.Children.Add(filaPrecio);
        contenido.Children.Add(textoNota);
        // Registered here so AlCambiarPeriodo can fade each card's price row and note together.
        _precios.Add(filaPrecio);
        _precios.Add(textoNota);

        var equipos = new TextBlock
        {
            Text = TextosPlanes.Equipos(plan, e.ExtrasALaVenta),
            FontSize = 13.5, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 12, 0, 0),
        };
        equipos.SetResourceReference(TextBlock.ForegroundProperty, "Brocha.Texto.Principal");
        contenido.Children.Add(equipos);

        var boton = TextosPlanes.Boton(plan, e, Periodo);
        if (boton is not null)
        {
            var id = plan.Id;
            var b = new Button
            {
                Content = boton.Texto,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Margin = new Thickness(0, 16, 0, 0),
                // Los botones de acción miden al menos lo mismo en todas las
                // tarjetas.
                MinHeight = 36,
                Tag = boton.Habilitado,             // lo que el botón pide (Ocupar lo aplica)
            };
            if (boton.Accion == TextosPlanes.Accion.Pagar && plan.Id == _primerPlanDePago)
                b.SetResourceReference(StyleProperty, "BotonPrimario");
            // El botón de pago lee también el precio en el lector de pantalla.
            var nombreBoton = boton.Accion == TextosPlanes.Accion.Pagar
                ? $"{boton.Texto}, {cifraTexto} {perTexto}" : boton.Texto;
            AutomationProperties.SetName(b, nombreBoton);
            b.IsEnabled = boton.Habilitado;
            // A disabled button gets no action at all. Plan change and cancel publish a device
            // count of 0, and cancel also sends an empty id and period.
            Action? accionDeLaTarjeta = !boton.Habilitado ? null : boton.Accion switch
            {
                TextosPlanes.Accion.EmpezarPrueba =>
                    () => _bus.Publicar(new SolicitarEmpezarPrueba()),
                TextosPlanes.Accion.Pagar =>
                    () => _bus.Publicar(new SolicitarPagarPlan(id, Periodo)),
                TextosPlanes.Accion.CambiarPlan =>
                    () => _bus.Publicar(new SolicitarCambiarPlan(id, Periodo, 0)),
                TextosPlanes.Accion.AnularCambio =>
                    () => _bus.Publicar(new SolicitarCambiarPlan("", "", 0)),
                _ => null,
            };
            // A captured local that MuestraEquipos can reassign; the Click handler reads it at
            // press time, so it always runs the latest action.
            Action? alPulsar = accionDeLaTarjeta;
            b.Click += (_, _) =>
            {
                // Ignoring presses while busy also covers clicks queued before Ocupar disabled the
                // button.
                if (_ocupado || alPulsar is null) return;
                Empezar();
                alPulsar();
            };
            _acciones.Add(b);

            if (porEquipos)
            {
                // Tag true is a placeholder; MuestraEquipos sets the real bounds-based values
                // before the card is shown.
                var menos = new Button { Content = "−", Width = 30, Height = 30, Padding = new Thickness(0), FontSize = 15, Tag = true };
                var mas = new Button { Content = "+", Width = 30, Height = 30, Padding = new Thickness(0), FontSize = 15, Tag = true };
                AutomationProperties.SetName(menos, "Un equipo menos");
                AutomationProperties.SetName(mas, "Un equipo más");
                var numero = new TextBlock
                {
                    FontSize = 15, FontWeight = FontWeights.SemiBold, MinWidth = 34,
                    TextAlignment = TextAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                };
                // Refreshes the device number, price, note and button from elegido. When elegido
                // differs from the current count, the button turns into a device change. For
                // example, with 3 current devices, pressing plus shows "Cambiar a 4 equipos" and
                // publishes a change to 4; returning to 3 restores the plan's own text and action.
                void MuestraEquipos(bool animar = false)
                {
                    numero.Text = elegido.ToString(CultureInfo.InvariantCulture);
                    var (cifraNueva, perNuevo, nota) = TextosPlanes.Precio(plan, Periodo, elegido);
                    cifra.Text = cifraNueva;
                    per.Text = perNuevo;
                    textoNota.Text = nota ?? "";
                    var cambio = elegido != equiposActuales;
                    b.Content = cambio ? $"Cambiar a {elegido} equipos" : boton.Texto;
                    AutomationProperties.SetName(b, cambio ? $"Cambiar a {elegido} equipos, {cifraNueva} {perNuevo}" : nombreBoton);
                    // A device change enables the button even when the plan's own action was
                    // disabled.
                    b.Tag = cambio || boton.Habilitado;
                    // Each call captures its own copy, so the published count is the one shown
                    // when this action was set, not a later value.
                    var destino = elegido;
                    alPulsar = cambio ? (() => _bus.Publicar(new SolicitarCambiarPlan("", "", destino))) : accionDeLaTarjeta;
                    menos.Tag = elegido > minEquipos;
                    mas.Tag = elegido < maxEquipos;
                    // Applies busy state and bounds together instead of waiting for Ocupar. For
                    // example, at the maximum, plus stays disabled even when idle.
                    foreach (var m in new[] { b, menos, mas }) m.IsEnabled = !_ocupado && m.Tag is true;
                    if (animar && SystemParameters.ClientAreaAnimation)
                        filaPrecio.BeginAnimation(OpacityProperty,
                            new DoubleAnimation(0.35, 1, TimeSpan.FromMilliseconds(150))
                            {
                                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
                            });
                }
                // El lector de pantalla anuncia la nota del precio al cambiar
                // el número de equipos.
                AutomationProperties.SetLiveSetting(textoNota, AutomationLiveSetting.Polite);
                // The bound checks repeat the Tag limits, so a click that arrives after reaching a
                // limit changes nothing.
                menos.Click += (_, _) => { if (elegido > minEquipos) { elegido--; MuestraEquipos(animar: true); } };
                mas.Click += (_, _) => { if (elegido < maxEquipos) { elegido++; MuestraEquipos(animar: true); } };
                // Registering the minus and plus buttons lets Ocupar lock them during requests,
                // using the Tags set by MuestraEquipos.
                _acciones.Add(menos);
                _acciones.Add(mas);

                var etiqueta = new TextBlock
                {
                    Text = "Equipos", FontSize = 12.5,
                    VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0),
                };
                etiqueta.SetResourceReference(TextBlock.ForegroundProperty, "Brocha.Texto.Secundario");
                var selector = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Margin = new Thickness(0, 10, 0, 0),
                };
                selector.Children.Add(etiqueta);
                selector.Children.Add(menos);
                selector.Children.Add(numero);
                selector.Children.Add(mas);
                AutomationProperties.SetName(selector, "Número de equipos");
                contenido.Children.Add(selector);
                // The first call skips the animation and sets the initial texts, Tags and enabled
                // states.
                MuestraEquipos();
            }
            contenido.Children.Add(b);
        }
        else
        {
            // Sin botón: un hueco de los mismos 36px para que la tarjeta quede
            // igual de alta que las demás.
            contenido.Children.Add(new Border { Height = 36, Margin = new Thickness(0, 16, 0, 0) });
        }

        // The current plan's card gets a slightly thicker border and the accent brush.
        var esActual = TextosPlanes.EsElActual(plan, e);
        // El marco del plan actual es algo más grueso y con el color de acento.
        var tarjeta = new Border
        {
            CornerRadius = new CornerRadius(16),
            BorderThickness = new Thickness(esActual ? 1.5 : 1),
            Padding = new Thickness(22, 18, 22, 18),
            Child = contenido,
            Margin = new Thickness(7, 0, 7, 0),
        };
        tarjeta.SetResourceReference(BackgroundProperty, "Brocha.Panel");
        tarjeta.SetResourceReference(BorderBrushProperty,
            esActual ? "Brocha.Acento" : "Brocha.Borde");
        AutomationProperties.SetName(tarjeta,
            "Plan " + nombre);
        return tarjeta;
    }

    /// <summary>Una característica, marcada de verde si está incluida y con un
    /// guion gris si no. El texto del lector de pantalla lleva el sí o el no
    /// del estado.</summary>
    private static DockPanel FilaCaracteristica(TextosPlanes.Caracteristica c)
    {
        FrameworkElement marca;
        if (c.Incluida)
        {
            var check = new Path
            { Data = (Geometry)Application.Current.FindResource("Icono.Check") };
            check.SetResourceReference(StyleProperty, "Icono");
            check.SetResourceReference(Shape.StrokeProperty, "Brocha.Exito");
            marca = new Viewbox { Width = 14, Height = 14, Child = check };
        }
        else
        {
            var guion = new TextBlock
            { Text = "—", FontSize = 12, TextAlignment = TextAlignment.Center, Width = 14 };
            guion.SetResourceReference(TextBlock.ForegroundProperty, "Brocha.Texto.Terciario");
            marca = guion;
        }
        // Top alignment keeps the mark beside the first line when the text wraps.
        marca.VerticalAlignment = VerticalAlignment.Top;
        marca.Margin = new Thickness(0, 2, 10, 0);

        var texto = new TextBlock { Text = c.Texto, FontSize = 12.5, TextWrapping = TextWrapping.Wrap };
        texto.SetResourceReference(TextBlock.ForegroundProperty,
            c.Incluida ? "Brocha.Texto.Principal" : "Brocha.Texto.Terciario");
        var fila = new DockPanel { Margin = new Thickness(0, 0, 0, 7) };
        DockPanel.SetDock(marca, Dock.Left);
        fila.Children.Add(marca);
        fila.Children.Add(texto);
        AutomationProperties.SetName(fila, (c.Incluida ? "Incluye: " : "No incluye: ") + c.Texto);
        return fila;
    }

    /// <summary>
    /// Drops every control character except line feeds, then cuts the result to maximo UTF-16
    /// units; null or empty input gives an empty string. For example, "a\tb\nc" becomes "ab\nc".
    /// </summary>
    private static string Limpiar(string? s, int maximo = 400)
    {
        if (string.IsNullOrEmpty(s)) return "";
        var limpio = new string(s.Where(c => !char.IsControl(c) || c == '\n').ToArray());
        return limpio.Length > maximo ? limpio[..maximo] : limpio;
    }
}
