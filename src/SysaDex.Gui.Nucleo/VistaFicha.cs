/*
 * Builds a WPF view of an incident record as one vertical StackPanel. It stacks a header, a
 * method-and-severity row, an optional caller-supplied actions element, fixed-width group columns,
 * and then identifiers, history and note, the last three only when they have content. Private
 * helpers create each piece; Texto underlies most texts and binds the foreground by resource
 * reference, so brush changes repaint without a rebuild. Pildora is public and usable on its own,
 * mapping a severity string to brush and color keys through FiltroCuarentena. Copyable rows and
 * identifiers share BotonCopiar, which puts the row's value on the clipboard.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace SysaDex.Gui.Nucleo;

/// <summary>
/// Monta la ficha de un incidente en un panel apilado.
/// </summary>
public static class VistaFicha
{
    /// <summary>
    /// Pinta la cabecera (icono y nombre), la fila método/gravedad, los grupos, los
    /// identificadores, el historial y la nota. <c>textoJunto</c> va en la fila de
    /// método y gravedad; <c>acciones</c>, por debajo de esa fila y sobre los grupos.
    /// </summary>
    public static StackPanel Crear(FichaIncidente f, string? textoJunto = null,
        FrameworkElement? acciones = null)
    {
        var raiz = new StackPanel();

        // A 40-unit rounded tile holds a 20-unit icon, leaving 10 units on each side once
        // centered; the 14-unit right margin separates the tile from the name.
        var icono = new Border
        {
            Width = 40, Height = 40, CornerRadius = new CornerRadius(10), Margin = new Thickness(0, 0, 14, 0),
            Child = Icono("Icono.File", 20, "Brocha.Texto.Secundario")
        };
        icono.SetResourceReference(Border.BackgroundProperty, "Brocha.Wash");
        // Icono returns a Viewbox, so this pattern only gives a typed handle. Centering keeps the
        // 20x20 glyph in the middle of the 40x40 tile instead of in its top-left corner.
        if (icono.Child is FrameworkElement viñeta)
        {
            viñeta.HorizontalAlignment = HorizontalAlignment.Center;
            viñeta.VerticalAlignment = VerticalAlignment.Center;
        }
        var nombre = new TextBlock
        {
            Text = f.Nombre, FontSize = 22, FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap
        };
        nombre.SetResourceReference(TextBlock.ForegroundProperty, "Brocha.Texto.Principal");
        var cabecera = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
        cabecera.Children.Add(icono);
        cabecera.Children.Add(nombre);
        raiz.Children.Add(cabecera);

        // Método y gravedad en una misma fila; el texto junto, si lo hay, a continuación.
        var metadatos = new WrapPanel { Margin = new Thickness(0, 0, 0, 14) };
        // The trailing " · " separator is part of the method text, so the pill that follows reads
        // as "method · severity" without an extra element.
        var metodo = Texto(12.5, "Brocha.Texto.Secundario");
        metodo.Text = f.Metodo + " · ";
        metodo.VerticalAlignment = VerticalAlignment.Center;
        metadatos.Children.Add(metodo);
        metadatos.Children.Add(Pildora(f.Gravedad));

        // Null and empty both skip the accent text, so passing "" is the same as omitting the
        // argument.
        if (!string.IsNullOrEmpty(textoJunto))
        {
            var junto = Texto(12, "Brocha.Acento");
            junto.Text = textoJunto;
            junto.Margin = new Thickness(12, 0, 0, 0);
            junto.VerticalAlignment = VerticalAlignment.Center;
            metadatos.Children.Add(junto);
        }
        raiz.Children.Add(metadatos);
        // The caller's own Margin on this element is overwritten here. The element must not
        // already have a parent, because WPF rejects adding one element to two panels.
        if (acciones is not null)
        {
            acciones.Margin = new Thickness(0, 0, 0, 20);
            raiz.Children.Add(acciones);
        }

        // Los grupos, en columnas de ancho fijo y en el orden de Grupos.
        var hueco = new WrapPanel { Margin = new Thickness(0, 4, 0, 8) };
        foreach (var grupo in f.Grupos)
        {
            // Each column takes 250 units plus a 32-unit right margin, 282 in all. In a 600-wide
            // area two columns fit (564), and a third wraps to the next line.
            var bloque = new StackPanel { Width = 250, Margin = new Thickness(0, 0, 32, 8) };
            bloque.Children.Add(Titulo(grupo.Titulo));
            foreach (var fila in grupo.Filas)
                bloque.Children.Add(Fila(fila));
            hueco.Children.Add(bloque);
        }
        raiz.Children.Add(hueco);

        if (f.Identificadores.Count > 0)
        {
            var ids = new StackPanel { Margin = new Thickness(0, 12, 0, 8) };
            ids.Children.Add(Titulo("IDENTIFICADORES"));
            foreach (var id in f.Identificadores)
                ids.Children.Add(FilaIdentificador(id));
            raiz.Children.Add(ids);
        }

        // As with identifiers, the history heading appears only when there is at least one entry.
        if (f.Historial.Count > 0)
        {
            var historia = new StackPanel { Margin = new Thickness(0, 12, 0, 8) };
            historia.Children.Add(Titulo("HISTORIAL"));
            var ahora = DateTime.Now;                          // "hoy" se fija una vez para toda la ficha
            foreach (var ev in f.Historial)
            {
                // The dot's 6-unit top margin lines it up with the first line of the event text
                // rather than with the middle of the two stacked lines.
                var punto = new System.Windows.Shapes.Ellipse
                {
                    Width = 8, Height = 8, Margin = new Thickness(0, 6, 12, 0),
                    VerticalAlignment = VerticalAlignment.Top
                };
                punto.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, "Brocha.Acento");
                var frase = Texto(13, "Brocha.Texto.Principal");
                frase.Text = ev.Texto;
                var cuando = Texto(11.5, "Brocha.Texto.Terciario");
                cuando.Text = EstadoInicio.FechaCorta(ev.Fecha, ahora);
                var textos = new StackPanel();
                textos.Children.Add(frase);
                textos.Children.Add(cuando);
                var evento = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
                evento.Children.Add(punto);
                evento.Children.Add(textos);
                historia.Children.Add(evento);
            }
            raiz.Children.Add(historia);
        }

        // Only null hides the note. An empty string still adds a blank TextBlock with its 8-unit
        // top margin.
        if (f.Nota is not null)
        {
            var nota = Texto(12, "Brocha.Texto.Terciario");
            nota.Text = f.Nota;
            nota.Margin = new Thickness(0, 8, 0, 0);
            raiz.Children.Add(nota);
        }
        return raiz;
    }

    /// <summary>
    /// Un texto en un párrafo, con el color tomado del tema por referencia de recurso (el tema lo
    /// pinta otra vez, sin reconstruir el árbol).
    /// </summary>
    private static TextBlock Texto(double tamano, string clave)
    {
        // Every text built here wraps, so long values break within the width the parent allows
        // instead of widening the layout.
        var texto = new TextBlock { FontSize = tamano, TextWrapping = TextWrapping.Wrap };
        texto.SetResourceReference(TextBlock.ForegroundProperty, clave);
        return texto;
    }

    /// <summary>El título de un grupo.</summary>
    private static TextBlock Titulo(string texto)
    {
        var titulo = Texto(10.5, "Brocha.Texto.Terciario");
        titulo.Text = texto;
        titulo.FontFamily = Mono;
        titulo.Margin = new Thickness(0, 0, 0, 10);
        return titulo;
    }

    /// <summary>
    /// Shows the label above the value. When a Copy button follows, the value's bottom margin drops
    /// to 2 and the button carries the 10, so the spacing between rows is 10 either way.
    /// </summary>
    private static StackPanel Fila(FilaFicha f)
    {
        var etq = Texto(12, "Brocha.Texto.Secundario");
        etq.Text = f.Etiqueta;
        var val = Texto(13.5, "Brocha.Texto.Principal");
        val.Text = f.Valor;
        val.Margin = new Thickness(0, 1, 0, f.Copiable ? 2 : 10);
        var bloque = new StackPanel();
        bloque.Children.Add(etq);
        bloque.Children.Add(val);
        if (f.Copiable)
        {
            var copiar = BotonCopiar(f);
            copiar.Margin = new Thickness(0, 0, 0, 10);
            bloque.Children.Add(copiar);
        }
        return bloque;
    }

    /// <summary>
    /// Una fila de identificador: etiqueta, valor en letra monoespaciada y Copiar.
    /// </summary>
    private static Grid FilaIdentificador(FilaFicha f)
    {
        var fila = new Grid { Margin = new Thickness(0, 0, 0, 8) };
        // The label column is fixed at 120, the value column takes the remaining width, and the
        // auto column fits the button. Labels longer than 120 wrap inside their column because
        // Texto enables wrapping.
        fila.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });
        fila.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        fila.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var etq = Texto(12, "Brocha.Texto.Secundario");
        etq.Text = f.Etiqueta;
        etq.VerticalAlignment = VerticalAlignment.Center;
        var val = Texto(12, "Brocha.Texto.Principal");
        val.Text = f.Valor;
        val.FontFamily = Mono;
        val.VerticalAlignment = VerticalAlignment.Center;
        val.Margin = new Thickness(0, 0, 10, 0);
        Grid.SetColumn(val, 1);
        var copiar = BotonCopiar(f);
        Grid.SetColumn(copiar, 2);
        fila.Children.Add(etq);
        fila.Children.Add(val);
        fila.Children.Add(copiar);
        return fila;
    }

    private static Button BotonCopiar(FilaFicha f)
    {
        var boton = new Button
        {
            Content = "Copiar", Padding = new Thickness(12, 3, 12, 3), MinHeight = 26,
            HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center
        };
        // The automation name includes the label, so screen readers can tell apart the several
        // Copy buttons in one record.
        AutomationProperties.SetName(boton, "Copiar " + f.Etiqueta);
        // The value copied is f.Valor as captured when the button was built. The button's content
        // then reports the outcome of the most recent click.
        boton.Click += (_, _) =>
        {
            try { Clipboard.SetText(f.Valor); boton.Content = "Copiado"; }
            // Se dice por qué no ha ido: otro proceso ocupa el portapapeles.
            catch (System.Runtime.InteropServices.COMException) { boton.Content = "No se pudo copiar"; }
        };
        return boton;
    }

    /// <summary>El icono de línea pintado con el estilo <c>Icono</c>; el Viewbox acota el tamaño.</summary>
    private static Viewbox Icono(string clave, double tamano, string colorClave)
    {
        // The geometry is looked up once with FindResource, which throws if the key is missing,
        // and the resource must be a Geometry or the cast fails. The style and stroke, by
        // contrast, stay live resource references.
        var figura = new System.Windows.Shapes.Path
        {
            Data = (System.Windows.Media.Geometry)Application.Current.FindResource(clave)
        };
        figura.SetResourceReference(FrameworkElement.StyleProperty, "Icono");
        figura.SetResourceReference(System.Windows.Shapes.Shape.StrokeProperty, colorClave);
        return new Viewbox { Width = tamano, Height = tamano, Child = figura };
    }

    /// <summary>Píldora punto de color + texto: el fondo sale del Color.Pildora.* del tema según la gravedad.</summary>
    public static Border Pildora(string? gravedad)
    {
        // The numeric rank chooses both the foreground brush key and the background color key. A
        // rank of 3 or more gives threat, exactly 2 gives warning, and anything else, such as 1, 0
        // or a negative rank, gives the neutral pair.
        var (pincel, color) = FiltroCuarentena.Rango(gravedad) switch
        {
            >= 3 => ("Brocha.Amenaza", "Color.Pildora.Amenaza"),
            2 => ("Brocha.Advertencia", "Color.Pildora.Advertencia"),
            _ => ("Brocha.Texto.Secundario", "Color.Pildora.Neutro")
        };
        var punto = new System.Windows.Shapes.Ellipse
        {
            Width = 6, Height = 6, Margin = new Thickness(0, 1, 6, 0)
        };
        punto.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, pincel);
        var texto = new TextBlock
        {
            Text = FiltroCuarentena.NombreGravedad(gravedad), FontSize = 11.5, FontWeight = FontWeights.SemiBold
        };
        texto.SetResourceReference(TextBlock.ForegroundProperty, pincel);
        var grupo = new StackPanel { Orientation = Orientation.Horizontal };
        grupo.Children.Add(punto);
        grupo.Children.Add(texto);
        var raiz = new Border
        {
            CornerRadius = new CornerRadius(11), Padding = new Thickness(9, 2, 9, 2), Child = grupo,
            VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Left
        };
        // Unlike the dot and text, the background is a new brush built from the color found at
        // creation time. It keeps that color rather than following later resource changes.
        raiz.Background = new System.Windows.Media.SolidColorBrush(
            (System.Windows.Media.Color)Application.Current.FindResource(color));
        return raiz;
    }

    /// <summary>
    /// La letra monoespaciada de los títulos de grupo y de los identificadores.
    /// </summary>
    private static readonly System.Windows.Media.FontFamily Mono = new("Cascadia Mono, Consolas");
}
