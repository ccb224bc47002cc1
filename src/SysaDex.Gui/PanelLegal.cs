using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using SysaDex.Gui.Nucleo;

namespace SysaDex.Gui;

/// <summary>
/// Construcción de los documentos y los diálogos de aceptación dentro de un
/// cuadro centrado <see cref="MarcoCuadro"/>. Cada documento se muestra en un
/// <see cref="LectorLegal"/> (títulos, párrafos y listas); los títulos de los
/// documentos salen de <see cref="TextosLegales"/>.
/// </summary>
internal static class PanelLegal
{
    /// <summary>
    /// every legal box, document or acceptance, uses this fixed size.
    /// </summary>
    private const double AnchoCuadro = 900;
    private const double AltoCuadro = 720;

    /// <summary>Bloque de texto del documento, con el estilo de su tipo.</summary>
    internal static TextBlock Bloque(BloqueLegal bloque)
    {
        TextBlock linea = new()
        {
            // los puntos de lista llevan viñeta
            Text = bloque.Tipo == TipoBloqueLegal.Vineta ? "•  " + bloque.Texto : bloque.Texto,
            TextWrapping = TextWrapping.Wrap
        };
        // brushes are set as resource references so the text follows theme changes after it is
        // built.
        switch (bloque.Tipo)
        {
            case TipoBloqueLegal.Seccion:
                linea.FontSize = 15;
                linea.FontWeight = FontWeights.SemiBold;
                linea.Margin = new Thickness(0, 18, 0, 6);
                linea.SetResourceReference(TextBlock.ForegroundProperty, "Brocha.Titular");
                break;
            case TipoBloqueLegal.Subseccion:
                linea.FontSize = 13.5;
                linea.FontWeight = FontWeights.SemiBold;
                linea.Margin = new Thickness(0, 12, 0, 4);
                linea.SetResourceReference(TextBlock.ForegroundProperty, "Brocha.Texto.Principal");
                break;
            case TipoBloqueLegal.Vineta:
                // puntos del documento: un poco sangrados y más apretados que
                // los párrafos
                linea.FontSize = 13;
                linea.Margin = new Thickness(10, 0, 0, 6);
                linea.SetResourceReference(TextBlock.ForegroundProperty, "Brocha.Texto.Secundario");
                break;
            // plain paragraphs and any type without its own case.
            default:
                linea.FontSize = 13;
                linea.Margin = new Thickness(0, 0, 0, 8);
                linea.SetResourceReference(TextBlock.ForegroundProperty, "Brocha.Texto.Secundario");
                break;
        }
        return linea;
    }

    private static MarcoCuadro Marco(string nombre, LectorLegal lector)
    {
        MarcoCuadro marco = new(nombre, AnchoCuadro) { Cuerpo = lector, Height = AltoCuadro };
        marco.SinDesplazar();
        return marco;
    }

    /// <summary>Cuadro centrado con uno de los documentos legales en solo lectura.</summary>
    internal static MarcoCuadro Documento(string recurso, Action cerrar)
    {
        MarcoCuadro marco = Marco(
            TextosLegales.Titulo(recurso),
            new LectorLegal(new[] { recurso }, null));
        marco.Titulo.Text = TextosLegales.Titulo(recurso);
        marco.CerrarPedido += cerrar;
        return marco;
    }

    /// <summary>
    /// Cuadro modal, sin botón de cerrar, que muestra los Términos y la
    /// Política de Privacidad y exige marcar las dos casillas y confirmar.
    /// <paramref name="aceptar"/> envía la aceptación y devuelve null o un
    /// mensaje de error; <paramref name="cerrarSesion"/> aborta el acceso.
    /// </summary>
    internal static MarcoCuadro Aceptacion(Func<Task<string?>> aceptar, Action cerrarSesion)
    {
        CheckBox casillaTerminos = new() { Name = "CasillaTerminos", Content = "Acepto los Términos de Servicio.", Margin = new Thickness(0, 0, 0, 6) };
        CheckBox casillaPrivacidad = new() { Name = "CasillaPrivacidad", Content = "Autorizo el tratamiento de mis datos según la Política de Privacidad.", Margin = new Thickness(0, 0, 0, 12) };
        TextBlock aviso = new()
        {
            FontSize = 12.5,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 10),
            Visibility = Visibility.Collapsed
        };
        aviso.SetResourceReference(TextBlock.ForegroundProperty, "Brocha.Amenaza");

        // starts disabled because neither box starts checked.
        Button botonAceptar = new() { Content = "Aceptar", IsEnabled = false, Padding = new Thickness(18, 7, 18, 7), Margin = new Thickness(0, 0, 8, 0) };
        botonAceptar.SetResourceReference(FrameworkElement.StyleProperty, "BotonPrimario");
        // with the close button removed, accepting and this logout button are the only exits from
        // the box.
        Button botonCerrarSesion = new() { Content = "Cerrar sesión", Padding = new Thickness(14, 7, 14, 7) };
        botonCerrarSesion.Click += (_, _) => cerrarSesion();
        // el botón queda habilitado sólo con las dos casillas marcadas
        void AlCambiar(object? sender, RoutedEventArgs e)
        {
            botonAceptar.IsEnabled = casillaTerminos.IsChecked == true && casillaPrivacidad.IsChecked == true;
        }
        casillaTerminos.Checked += AlCambiar;
        casillaTerminos.Unchecked += AlCambiar;
        casillaPrivacidad.Checked += AlCambiar;
        casillaPrivacidad.Unchecked += AlCambiar;

        // la casilla activa el botón, el pulso del botón envía la aceptación
        botonAceptar.Click += async (_, _) =>
        {
            // repeats the enable rule, so the acceptance is never sent unless both boxes are
            // checked.
            if (casillaTerminos.IsChecked != true || casillaPrivacidad.IsChecked != true) return;
            // disabled before the await so a second click can't send a second acceptance while the
            // first is still pending.
            botonAceptar.IsEnabled = false;
            // a notice left from an earlier failed attempt is hidden before each new try.
            aviso.Visibility = Visibility.Collapsed;
            string? error = await aceptar();
            // on success the button stays disabled and the notice hidden.
            if (error is null) return;
            aviso.Text = error;
            aviso.Visibility = Visibility.Visible;
            // recomputed from the current boxes, because either may have been unchecked while the
            // request was pending.
            botonAceptar.IsEnabled = casillaTerminos.IsChecked == true && casillaPrivacidad.IsChecked == true;
        };

        StackPanel pie = new() { Orientation = Orientation.Horizontal };
        pie.Children.Add(botonAceptar);
        pie.Children.Add(botonCerrarSesion);
        StackPanel cuerpo = new() { Margin = new Thickness(0, 14, 0, 0) };
        cuerpo.Children.Add(casillaTerminos);
        cuerpo.Children.Add(casillaPrivacidad);
        cuerpo.Children.Add(aviso);
        cuerpo.Children.Add(pie);

        MarcoCuadro marco = Marco(
            "Aceptar los Términos y la Política de Privacidad",
            new LectorLegal(new[] { "terminos", "privacidad" }, cuerpo));
        marco.Titulo.Text = "Términos y Política de Privacidad";
        marco.Subtitulo.Text = "Para seguir usando SysaDex necesitas aceptarlos.";
        // obligatorios para continuar: no hay aspa de cerrar
        marco.QuitarCerrar();
        return marco;
    }
}
