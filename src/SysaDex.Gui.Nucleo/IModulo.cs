namespace SysaDex.Gui.Nucleo;

/// <summary>
/// El contrato del módulo: cada módulo es una clase que implementa esto y recibe su contexto.
/// Los módulos no se conocen entre sí.
/// </summary>
public interface IModulo
{
    /// <summary>
    /// Crea la vista que el navegador muestra en el slot del módulo.
    /// </summary>
    System.Windows.FrameworkElement CrearVista(ContextoModulo contexto);
}
