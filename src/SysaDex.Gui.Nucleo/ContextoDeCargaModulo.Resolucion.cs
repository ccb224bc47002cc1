using System.Reflection;
using System.Runtime.Loader;

namespace SysaDex.Gui.Nucleo;

/// <summary>
/// Contexto de carga de un módulo: resuelve sus dependencias desde la carpeta
/// del módulo y deja que el propio núcleo se resuelva en el contexto
/// predeterminado.
/// </summary>
internal sealed partial class ContextoDeCargaModulo : AssemblyLoadContext
{
    private readonly AssemblyDependencyResolver _resolutor;

    protected override Assembly? Load(AssemblyName nombre)
    {
        // La identidad del propio núcleo debe resolverse en el contexto
        // predeterminado del proceso: IModulo tiene que seguir siendo el
        // mismo tipo. Cualquier otra dependencia del módulo se resuelve
        // dentro de este contexto.
        if (string.Equals(nombre.Name, NombreNucleo, StringComparison.OrdinalIgnoreCase))
        {
            // Returning null defers to the default context, where the shared IModulo type already
            // lives.
            return null;
        }

        var ruta = _resolutor.ResolveAssemblyToPath(nombre);
        // An unresolved dependency also returns null and falls back to the default context.
        return ruta is null ? null : LoadFromAssemblyPath(ruta);
    }

    protected override nint LoadUnmanagedDll(string nombre)
    {
        var ruta = _resolutor.ResolveUnmanagedDllToPath(nombre);
        // IntPtr.Zero leaves the runtime to its default native search.
        return ruta is null ? IntPtr.Zero : LoadUnmanagedDllFromPath(ruta);
    }

    private static readonly string NombreNucleo = typeof(IModulo).Assembly.GetName().Name!;
}
