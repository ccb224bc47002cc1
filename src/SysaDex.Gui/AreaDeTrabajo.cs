using System.Windows;

namespace SysaDex.Gui;

/// <summary>
/// El hueco de la pantalla que deja libre la barra de tareas (<see cref="SystemParameters.WorkArea"/>).
/// </summary>
internal static class AreaDeTrabajo
{
    /// <summary>
    /// Agranda la ventana y su tamaño mínimo en la escala del texto, para que el contenido
    /// escalado quepa, sin pasar nunca del área de trabajo.
    /// </summary>
    internal static void Ajustar(Window ventana, double escala)
    {
        // WorkArea is the screen minus the taskbar, so a scaled window never ends up partly under
        // it.
        var area = SystemParameters.WorkArea;
        ventana.MinWidth = Math.Min(ventana.MinWidth * escala, area.Width);
        ventana.MinHeight = Math.Min(ventana.MinHeight * escala, area.Height);
        // NaN means an automatic size; it is left alone so the window keeps sizing to its content.
        // For example, a width of 800 at escala 1.25 becomes 1000, then is capped to the work
        // area.
        if (!double.IsNaN(ventana.Width))
            ventana.Width = Math.Min(ventana.Width * escala, area.Width);
        if (!double.IsNaN(ventana.Height))
            ventana.Height = Math.Min(ventana.Height * escala, area.Height);
    }
}
