using System.Windows;
using System.Windows.Controls;
using SysaDex.Gui.Nucleo;

namespace SysaDex.Gui;

/// <summary>
/// Lector de los documentos legales dentro de un <see cref="MarcoCuadro"/>: cada documento
/// se lee de <see cref="TextosLegales"/>, se reparte en apartados y se pinta bloque a bloque
/// con <see cref="PanelLegal.Bloque"/>. Se desplaza él solo; el pie (las casillas y los
/// botones de aceptar, si los hay) queda debajo del texto, siempre a la vista.
/// </summary>
internal sealed class LectorLegal : DockPanel
{
    /// <param name="recursos">Los documentos, en orden (<see cref="TextosLegales.Terminos"/>, <see cref="TextosLegales.Privacidad"/>).</param>
    /// <param name="pie">Lo que va bajo el texto; <c>null</c> si el documento es solo de lectura.</param>
    public LectorLegal(string[] recursos, FrameworkElement? pie)
    {
        // The text stack is built first, then placed in the ScrollViewer added last.
        var texto = new StackPanel { Margin = new Thickness(0, 0, 12, 0) };
        foreach (var recurso in recursos)
        {
            // Con varios documentos, cada uno lleva su nombre delante.
            if (recursos.Length > 1)
            {
                // The 28-unit top margin applies only when something already precedes, so the
                // first document title sits flush at the top.
                var nombre = new TextBlock
                {
                    Text = TextosLegales.Titulo(recurso),
                    FontSize = 18,
                    FontWeight = FontWeights.SemiBold,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, texto.Children.Count > 0 ? 28 : 0, 0, 4),
                };
                nombre.SetResourceReference(TextBlock.ForegroundProperty, "Brocha.Titular");
                texto.Children.Add(nombre);
            }
            string? grupo = null;
            foreach (var apartado in TextosLegales.Apartados(TextosLegales.Bloques(TextosLegales.Leer(recurso))))
            {
                // La sección se dice una vez, antes de su primera subsección.
                if (apartado.Grupo is not null && apartado.Grupo != grupo)
                {
                    texto.Children.Add(PanelLegal.Bloque(new BloqueLegal(TipoBloqueLegal.Seccion, apartado.Grupo)));
                }
                // grupo is updated even for ungrouped sections. A group that comes back after an
                // ungrouped section prints its heading again.
                grupo = apartado.Grupo;
                // An ungrouped section is shown at section level under its own title.
                if (apartado.Grupo is null)
                {
                    texto.Children.Add(PanelLegal.Bloque(new BloqueLegal(TipoBloqueLegal.Seccion, apartado.Titulo)));
                }
                else if (apartado.Titulo != apartado.Grupo)
                {
                    // A subsection whose title equals its group is not repeated, since the group
                    // heading already said it.
                    texto.Children.Add(PanelLegal.Bloque(new BloqueLegal(TipoBloqueLegal.Subseccion, apartado.Titulo)));
                }
                foreach (var bloque in apartado.Bloques)
                {
                    texto.Children.Add(PanelLegal.Bloque(bloque));
                }
            }
        }

        // The DockPanel fills with its last child, so the foot must be added before the
        // ScrollViewer to stay fixed below the text.
        if (pie is not null)
        {
            SetDock(pie, Dock.Bottom);
            Children.Add(pie);
        }
        // Horizontal scrolling is disabled so that blocks wrap to the width instead of widening
        // the panel.
        Children.Add(new ScrollViewer
        {
            Content = texto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        });
    }
}
