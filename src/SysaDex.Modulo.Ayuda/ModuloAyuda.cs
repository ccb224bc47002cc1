/*
 * Builds the WPF view of a help module with three tabs: getting started, support, and about. The
 * view talks to the rest of the program only through the context's event bus. Buttons publish
 * navigation, tour and ticket-creation requests. The support and about tabs subscribe to ticket
 * lists, ticket-creation results and service version updates, and each handler moves onto the UI
 * thread with Dispatcher.Invoke. Shared private helpers build captioned cards, icon rows and
 * pills, taking most colours and styles from theme resource keys by reference.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using SysaDex.Gui.Nucleo;

namespace SysaDex.Modulo.Ayuda;

public sealed class ModuloAyuda : IModulo
{
    /// <summary>
    /// Each call builds a new control tree and registers new bus subscriptions. The support tab
    /// also publishes its ticket request while being built, so tickets are requested when the view
    /// is created, not when that tab is first opened.
    /// </summary>
    public FrameworkElement CrearVista(ContextoModulo contexto)
    {
        var titulo = new TextBlock
        {
            Text = "Ayuda y Acerca de",
            FontSize = 22,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 14)
        };
        // SetResourceReference keeps a dynamic link to the resource key, so a theme change that
        // replaces "Brocha.Texto.Principal" recolours the title without rebuilding it.
        titulo.SetResourceReference(TextBlock.ForegroundProperty, "Brocha.Texto.Principal");

        var pestanas = new TabControl();
        pestanas.Items.Add(new TabItem { Header = "Primeros pasos", Content = CrearPestanaPasos(contexto.Bus) });
        pestanas.Items.Add(new TabItem { Header = "Soporte", Content = CrearPestanaSoporte(contexto) });
        pestanas.Items.Add(new TabItem { Header = "Acerca de", Content = CrearPestanaAcercaDe(contexto.Bus) });

        var lienzo = new StackPanel { Margin = new Thickness(32, 18, 28, 24) };
        lienzo.Children.Add(titulo);
        lienzo.Children.Add(pestanas);
        return lienzo;
    }

    // ---------------------------------------------------------------- Pasos

    private static StackPanel CrearPestanaPasos(IBusDeEventos bus)
    {
        var pestana = new StackPanel { Margin = new Thickness(0, 16, 0, 0) };

        var secciones = new StackPanel();
        // Adds one row per entry in TextosSecciones.Todas. Since C# 5, each foreach iteration gets
        // its own s, so every lambda publishes the IdModulo of its own row's section. The second
        // argument of SolicitarIrAModulo is always null here.
        foreach (var s in TextosSecciones.Todas)
        {
            var ir = new Button { Content = "Ir", VerticalAlignment = VerticalAlignment.Center };
            ir.SetResourceReference(FrameworkElement.StyleProperty, "BotonEnlace");
            // Every row's button shows the same "Ir" text, so the accessible name adds the section
            // name to keep the buttons apart for screen readers.
            AutomationProperties.SetName(ir, "Ir a " + s.Nombre);
            ir.Click += (_, _) => bus.Publicar(new SolicitarIrAModulo(s.IdModulo, null));
            secciones.Children.Add(FilaConIcono(s.Icono, s.Nombre, s.Descripcion, ir));
        }

        // The -10 top margin pulls the button up into the 22-unit bottom margin that GrupoLibre
        // gives the card above. This leaves 12 units between the card and the button.
        var repetir = new Button { Content = "Volver a ver el recorrido de bienvenida", HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, -10, 0, 22) };
        AutomationProperties.SetName(repetir, "Volver a ver el recorrido de bienvenida");
        repetir.Click += (_, _) => bus.Publicar(new SolicitarRecorrido());

        // Grupo empties secciones and moves its rows into a new panel with separators, so
        // secciones must not be reused after this call.
        pestana.Children.Add(Grupo("¿Qué hace cada sección?", secciones));
        pestana.Children.Add(repetir);

        // ------------------------------------------------ Colores del escudo
        var colores = new StackPanel();
        // c.Brocha is a resource key, not a brush; FilaColor binds the dot's fill to it by
        // reference.
        foreach (var c in TextosSecciones.Colores)
            colores.Children.Add(FilaColor(c.Brocha, c.Nombre, c.Descripcion));
        pestana.Children.Add(Grupo("¿Qué significa cada color del escudo?", colores));

        // ------------------------------------------------ Preguntas
        var dudas = new StackPanel();
        dudas.Children.Add(Pregunta(
            "¿Por qué me pide confirmar mi identidad para restaurar un archivo o cambiar mi contraseña?",
            "Porque es lo primero que intentaría un virus o alguien que quiere engañarte. Las acciones sensibles piden tu contraseña o un código antes de cambiar nada."));
        dudas.Children.Add(Pregunta("¿SysaDex lee o sube mis archivos?", "No. SysaDex analiza tus archivos en tu propio equipo. A nuestros servidores solo llega la huella del archivo (hash) y los datos del incidente, nunca su contenido."));

        pestana.Children.Add(Grupo("Preguntas frecuentes", dudas));
        return pestana;
    }

    // ---------------------------------------------------------------- Soporte

    private static StackPanel CrearPestanaSoporte(ContextoModulo contexto)
    {
        // estado is shared by two handlers: Mostrar writes the ticket-query error into it, and the
        // TicketCreado handler writes the ✓/✗ outcome of a send.
        var estado = Texto(12.5, "Brocha.Texto.Secundario");
        estado.Margin = new Thickness(0, 0, 0, 10);

        // ------------------------------------------------ Contactar
        var comboTema = new ComboBox
        {
            ItemsSource = new[] { "Problema técnico", "Posible falso positivo", "Facturación", "Otro" },
            SelectedIndex = 0,
            Width = 240,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 0, 0, 10)
        };
        AutomationProperties.SetName(comboTema, "Tema del mensaje");

        var campoMensaje = new TextBox
        {
            MinHeight = 100,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 10),
            VerticalContentAlignment = VerticalAlignment.Top,
            MaxLength = 2000
        };
        AutomationProperties.SetName(campoMensaje, "Mensaje para soporte");

        var enviar = new Button { Content = "Enviar mensaje", HorizontalAlignment = HorizontalAlignment.Left };
        enviar.SetResourceReference(FrameworkElement.StyleProperty, "BotonPrimario");
        // Publishes only when a string topic is selected and the message has non-whitespace text;
        // the text is trimmed first. The field is cleared right after publishing, and the outcome
        // shows up later in estado through TicketCreado.
        enviar.Click += (_, _) =>
        {
            if (comboTema.SelectedItem is string tema && !string.IsNullOrWhiteSpace(campoMensaje.Text))
            {
                contexto.Bus.Publicar(new SolicitarCrearTicket(tema, campoMensaje.Text.Trim()));
                campoMensaje.Text = "";
            }
        };

        var formulario = new StackPanel { Margin = new Thickness(18) };
        var etTema = Texto(12, "Brocha.Texto.Secundario"); etTema.Text = "Tema";
        etTema.Margin = new Thickness(0, 0, 0, 6);
        var etMensaje = Texto(12, "Brocha.Texto.Secundario"); etMensaje.Text = "Mensaje";
        etMensaje.Margin = new Thickness(0, 0, 0, 6);
        formulario.Children.Add(etTema);
        formulario.Children.Add(comboTema);
        formulario.Children.Add(etMensaje);
        formulario.Children.Add(campoMensaje);
        formulario.Children.Add(enviar);

        // ------------------------------------------------ Tickets
        var lista = new StackPanel();
        // vacio reads "Consultando…" until the first TicketsActualizados arrives, then becomes
        // either the empty-list message or the error message.
        var vacio = Texto(12.5, "Brocha.Texto.Terciario");
        vacio.Margin = new Thickness(18);
        vacio.Text = "Consultando…";
        var panelTickets = new StackPanel();
        panelTickets.Children.Add(vacio);
        panelTickets.Children.Add(lista);

        var pestana = new StackPanel { Margin = new Thickness(0, 16, 0, 0) };
        pestana.Children.Add(estado);
        pestana.Children.Add(GrupoLibre("Contactar con soporte", formulario));
        pestana.Children.Add(GrupoLibre("Tus tickets", panelTickets));

        // Every update replaces the whole list. With an error, the list stays empty and vacio
        // shows the failure. Without one, vacio is visible only for zero items. conLinea is false
        // only for the first ticket, so three tickets give two separator lines.
        void Mostrar(TicketsActualizados actualizados)
        {
            // Bus events may arrive off the UI thread, and WPF controls may only be touched on
            // their own dispatcher's thread.
            pestana.Dispatcher.Invoke(() =>
            {
                lista.Children.Clear();
                if (actualizados.Error is not null)
                {
                    estado.Text = actualizados.Error;
                    vacio.Text = "No se pudieron consultar.";
                    vacio.Visibility = Visibility.Visible;
                    return;
                }
                estado.Text = "";
                vacio.Text = "Todavía no tienes ningún ticket.";
                vacio.Visibility = actualizados.Items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
                for (var i = 0; i < actualizados.Items.Count; i++)
                    lista.Children.Add(FilaTicket(actualizados.Items[i], conLinea: i > 0));
            });
        }

        // Both handlers are registered before SolicitarTickets is published. If the bus delivers
        // the reply during Publicar, Mostrar is already listening.
        contexto.Bus.Suscribir<TicketsActualizados>(Mostrar);
        contexto.Bus.Suscribir<TicketCreado>(creado =>
            pestana.Dispatcher.Invoke(() => estado.Text = (creado.Exito ? "✓ " : "✗ ") + creado.Mensaje));

        // Pregunta una sola vez; los cambios llegan por TicketsActualizados.
        contexto.Bus.Publicar(new SolicitarTickets());
        return pestana;
    }

    /// <summary>
    /// Every field of the ticket comes from the remote service and passes through Limpiar, each
    /// with its own cap: topic 60, reference 30, message 400, date 40, status 24. The text column
    /// takes the remaining width, and the status pill sizes to its content.
    /// </summary>
    private static Border FilaTicket(TicketSoporte item, bool conLinea)
    {
        var texto = new StackPanel();
        var caso = new TextBlock
        {
            Text = Limpiar(item.Tema, 60) + " · Ref. " + Limpiar(item.Caso, 30),
            FontSize = 13.5,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap
        };
        caso.SetResourceReference(TextBlock.ForegroundProperty, "Brocha.Texto.Principal");

        var mensaje = Texto(12.5, "Brocha.Texto.Secundario");
        mensaje.Text = Limpiar(item.Mensaje, 400);
        mensaje.Margin = new Thickness(0, 3, 0, 3);

        var fecha = Texto(11.5, "Brocha.Texto.Terciario");
        fecha.Text = Limpiar(item.CreadoEn, 40);

        texto.Children.Add(caso);
        texto.Children.Add(mensaje);
        texto.Children.Add(fecha);

        var pildora = Pildora(Limpiar(item.Estado, 24));

        var fila = new Grid { Margin = new Thickness(18, 12, 18, 12) };
        fila.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        fila.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(texto, 0);
        Grid.SetColumn(pildora, 1);
        pildora.VerticalAlignment = VerticalAlignment.Top;
        fila.Children.Add(texto);
        fila.Children.Add(pildora);

        // Only a top border is drawn, and only when conLinea is set, so rows are separated without
        // a line above the first one.
        var borde = new Border
        {
            Child = fila,
            BorderThickness = new Thickness(0, conLinea ? 1 : 0, 0, 0),
        };
        borde.SetResourceReference(Border.BorderBrushProperty, "Brocha.Borde");
        return borde;
    }

    // ---------------------------------------------------------------- Acerca de

    private static StackPanel CrearPestanaAcercaDe(IBusDeEventos bus)
    {
        var version = Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "desconocida";

        var logo = new Image
        {
            Source = CargarLogo(),
            Width = 190,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 0, 0, 14)
        };
        RenderOptions.SetBitmapScalingMode(logo, BitmapScalingMode.HighQuality);

        // Dato also returns the value TextBlock. Only the service one is kept, because the bus
        // handler below rewrites it.
        var (filaAplicacion, _) = Dato("Aplicación", version);
        var (filaServicio, servicio) = Dato("Servicio de este equipo", "Consultando…");

        var copy = Texto(12, "Brocha.Texto.Secundario");
        copy.Text = "© 2026 SysaDex. Todos los derechos reservados.";
        copy.Margin = new Thickness(0, 6, 0, 0);

        var contenido = new StackPanel { Margin = new Thickness(18) };
        contenido.Children.Add(logo);
        contenido.Children.Add(filaAplicacion);
        contenido.Children.Add(filaServicio);
        contenido.Children.Add(copy);

        // Shows the service version only when the service is connected and the version is
        // non-empty; otherwise it shows the no-connection text. Nothing is requested here, so
        // "Consultando…" stays until the bus sends an update.
        bus.Suscribir<ActualizacionProgramaActualizada>(a =>
            contenido.Dispatcher.Invoke(() =>
                servicio.Text = a.Conectado && a.Version.Length > 0 ? a.Version : "Sin conexión con el servicio"));

        var pestana = new StackPanel { Margin = new Thickness(0, 16, 0, 0) };
        pestana.Children.Add(GrupoLibre("Versión", contenido));
        return pestana;
    }

    // ---------------------------------------------------------------- Recursos

    private static ImageSource? CargarLogo()
    {
        try
        {
            // The pack URI points to an image resource in the SysaDex assembly. Only the listed
            // exception types are caught, and any other exception propagates to the caller.
            return (ImageSource)new ImageSourceConverter()
                .ConvertFromString("pack://application:,,,/SysaDex;component/Recursos/sysadex-logo-horizontal.png")!;
        }
        catch (Exception e) when (
            e is IOException or UriFormatException or NotSupportedException
            or System.Windows.Markup.XamlParseException or InvalidOperationException)
        {
            return null; // el Acerca de se entrega igual, sin logo.
        }
    }
    // ---------------------------------------------------------------- Piezas

    /// <summary>Texto de datos del servicio: se elimina lo que no lo es (control),
    /// en particular los retornos de carro de la respuesta remota.</summary>
    private static string Limpiar(string s, int maximo)
    {
        // Null or empty input becomes "". Every control character except '\n' is dropped, so
        // "\r\n" becomes "\n" and tabs vanish. Length is checked after cleaning. Longer text keeps
        // maximo-1 chars plus "…", so the result is exactly maximo long. For example, a 45-char
        // reference with maximo 30 gives 29 chars and "…".
        if (string.IsNullOrEmpty(s)) return "";
        var limpio = new StringBuilder();
        foreach (var c in s)
            if (!char.IsControl(c) || c == '\n') limpio.Append(c);
        var r = limpio.ToString();
        return r.Length <= maximo ? r : r[..(maximo - 1)] + "…";
    }

    /// <summary>
    /// Returns a wrapping TextBlock with a dynamic foreground; callers set Text and Margin
    /// afterwards.
    /// </summary>
    private static TextBlock Texto(double tamano, string clave)
    {
        var t = new TextBlock { FontSize = tamano, TextWrapping = TextWrapping.Wrap };
        t.SetResourceReference(TextBlock.ForegroundProperty, clave);
        return t;
    }

    /// <summary>
    /// Builds an uppercase monospace label over a bold value. The value TextBlock is returned next
    /// to the panel so the caller can update it later.
    /// </summary>
    private static (StackPanel panel, TextBlock valor) Dato(string etiqueta, string valor)
    {
        var et = new TextBlock
        {
            Text = etiqueta.ToUpperInvariant(),
            FontFamily = new FontFamily("Cascadia Mono, Consolas"),
            FontSize = 10.5
        };
        et.SetResourceReference(TextBlock.ForegroundProperty, "Brocha.Texto.Terciario");

        var v = new TextBlock { Text = valor, FontSize = 14, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 2, 0, 12) };
        v.SetResourceReference(TextBlock.ForegroundProperty, "Brocha.Texto.Principal");

        var panel = new StackPanel();
        panel.Children.Add(et);
        panel.Children.Add(v);
        return (panel, v);
    }

    /// <summary>Grupo de preferencias: tarjeta agrupada estilo Ajustes.</summary>
    private static StackPanel Grupo(string etiqueta, StackPanel filas)
    {
        // Una fina línea separadora entre filas, como en Ajustes.
        var panel = new StackPanel();
        // The children are copied and filas is cleared before re-adding them, because a WPF
        // element can have only one parent; adding one still held by filas would throw. n rows get
        // n-1 separators, so the two FAQ entries get one line.
        var hijas = filas.Children.Cast<UIElement>().ToList();
        filas.Children.Clear();
        for (var i = 0; i < hijas.Count; i++)
        {
            if (i > 0)
            {
                var linea = new Border { Height = 1, Margin = new Thickness(18, 0, 18, 0) };
                linea.SetResourceReference(Border.BackgroundProperty, "Brocha.Borde");
                panel.Children.Add(linea);
            }
            panel.Children.Add(hijas[i]);
        }
        return GrupoLibre(etiqueta, panel);
    }

    private static StackPanel GrupoLibre(string etiqueta, UIElement contenido)
    {
        var et = new TextBlock
        {
            Text = etiqueta.ToUpperInvariant(),
            FontFamily = new FontFamily("Cascadia Mono, Consolas"),
            FontSize = 10.5,
            Margin = new Thickness(4, 0, 0, 8)
        };
        et.SetResourceReference(TextBlock.ForegroundProperty, "Brocha.Texto.Secundario");

        // The card's background and border follow the theme by reference. The 22-unit bottom
        // margin on bloque spaces consecutive groups, and the Pasos tab's negative-margin button
        // depends on it.
        var tarjeta = new Border { CornerRadius = new CornerRadius(16), BorderThickness = new Thickness(1), Child = contenido };
        tarjeta.SetResourceReference(Border.BackgroundProperty, "Brocha.Panel");
        tarjeta.SetResourceReference(Border.BorderBrushProperty, "Brocha.Borde");

        var bloque = new StackPanel { Margin = new Thickness(0, 0, 0, 22) };
        bloque.Children.Add(et);
        bloque.Children.Add(tarjeta);
        return bloque;
    }

    /// <summary>Fila con icono, título, descripción y una acción a la derecha.</summary>
    private static Grid FilaConIcono(string iconoClave, string titulo, string descripcion, UIElement derecha)
    {
        // FindResource throws when the key is missing. The geometry is read once, while style and
        // stroke stay dynamic references. The icon keeps the default column 0; the grid is auto,
        // star, auto, so the action button hugs the right edge.
        var path = new System.Windows.Shapes.Path { Data = (Geometry)Application.Current.FindResource(iconoClave) };
        path.SetResourceReference(FrameworkElement.StyleProperty, "Icono");
        path.SetResourceReference(System.Windows.Shapes.Shape.StrokeProperty, "Brocha.Texto.Secundario");
        var icono = new Viewbox
        {
            Child = path,
            Width = 20, Height = 20,
            Margin = new Thickness(0, 1, 14, 0),
            VerticalAlignment = VerticalAlignment.Top
        };

        var tit = new TextBlock { Text = titulo, FontSize = 13.5, FontWeight = FontWeights.SemiBold };
        tit.SetResourceReference(TextBlock.ForegroundProperty, "Brocha.Texto.Principal");
        var desc = Texto(12, "Brocha.Texto.Secundario");
        desc.Text = descripcion;
        desc.Margin = new Thickness(0, 2, 0, 0);
        var textos = new StackPanel { Margin = new Thickness(0, 0, 12, 0) };
        textos.Children.Add(tit);
        textos.Children.Add(desc);

        var fila = new Grid { Margin = new Thickness(18, 12, 18, 12) };
        fila.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        fila.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        fila.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(textos, 1);
        Grid.SetColumn(derecha, 2);
        fila.Children.Add(icono);
        fila.Children.Add(textos);
        fila.Children.Add(derecha);
        return fila;
    }

    private static Grid FilaColor(string colorClave, string titulo, string descripcion)
    {
        // The dot has no Grid.SetColumn call, so it sits in the auto-width column 0 beside the
        // text.
        var punto = new System.Windows.Shapes.Ellipse { Width = 10, Height = 10, Margin = new Thickness(5, 5, 19, 0), VerticalAlignment = VerticalAlignment.Top };
        punto.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, colorClave);

        var tit = new TextBlock { Text = titulo, FontSize = 13.5, FontWeight = FontWeights.SemiBold };
        tit.SetResourceReference(TextBlock.ForegroundProperty, "Brocha.Texto.Principal");
        var desc = Texto(12, "Brocha.Texto.Secundario");
        desc.Text = descripcion;
        desc.Margin = new Thickness(0, 2, 0, 0);
        var textos = new StackPanel();
        textos.Children.Add(tit);
        textos.Children.Add(desc);

        var fila = new Grid { Margin = new Thickness(18, 12, 18, 12) };
        fila.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        fila.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetColumn(textos, 1);
        fila.Children.Add(punto);
        fila.Children.Add(textos);
        return fila;
    }

    private static StackPanel Pregunta(string pregunta, string respuesta)
    {
        // The question wraps and is bold; the answer below uses Texto's secondary colour with a
        // 4-unit gap.
        var p = new TextBlock { Text = pregunta, FontSize = 13.5, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
        p.SetResourceReference(TextBlock.ForegroundProperty, "Brocha.Texto.Principal");
        var r = Texto(12.5, "Brocha.Texto.Secundario");
        r.Text = respuesta;
        r.Margin = new Thickness(0, 4, 0, 0);

        var panel = new StackPanel { Margin = new Thickness(18, 12, 18, 12) };
        panel.Children.Add(p);
        panel.Children.Add(r);
        return panel;
    }

    private static Border Pildora(string texto)
    {
        var t = new TextBlock { Text = texto, FontSize = 11.5, FontWeight = FontWeights.SemiBold };
        t.SetResourceReference(TextBlock.ForegroundProperty, "Brocha.Texto.Secundario");
        var pildora = new Border { CornerRadius = new CornerRadius(11), Padding = new Thickness(10, 2, 10, 2), Child = t };
        // The resource must be a Color, since a Brush would fail the cast, and FindResource throws
        // if the key is missing. The brush is built once, so unlike the text, the pill's
        // background does not follow a later theme change.
        pildora.Background = new SolidColorBrush((Color)Application.Current.FindResource("Color.Pildora.Neutro"));
        return pildora;
    }
}
