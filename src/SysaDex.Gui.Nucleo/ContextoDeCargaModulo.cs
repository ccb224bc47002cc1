using System.Runtime.Loader;

namespace SysaDex.Gui.Nucleo;

internal sealed partial class ContextoDeCargaModulo
{
    /// <summary>Un contexto con nombre propio por módulo, que resuelve desde la carpeta de su ensamblado.</summary>
    public ContextoDeCargaModulo(string rutaEnsamblado, string idModulo)
        : base($"modulo:{idModulo}")
    {
        // Dependencies resolve from the deps.json and folder next to rutaEnsamblado.
        _resolutor = new AssemblyDependencyResolver(rutaEnsamblado);
    }
}
