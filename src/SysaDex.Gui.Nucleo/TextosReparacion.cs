/*
 * Holds the fixed Spanish wording for the repair flow of the protection service: a notice with its
 * subtitle and button, a confirmation dialog with accept and cancel labels, a message for when the
 * repair program is absent, and a settings row with its group heading.
 */
namespace SysaDex.Gui.Nucleo;

/// <summary>
/// Los textos del aviso, la confirmación y la fila de Configuración que reparan el servicio de protección.
/// </summary>
public static class TextosReparacion
{
    public const string Titulo = "Este equipo no está protegido";
    /// <summary>
    /// There are two subtitle variants. This one tells the user that Windows will ask for
    /// administrator permission, while SubtituloEstacion instead points to a Windows administrator
    /// or the network administrator.
    /// </summary>
    public const string Subtitulo = "Falta el servicio de protección. Repáralo desde aquí: Windows te pedirá permiso de administrador.";
    public const string SubtituloEstacion = "Falta el servicio de protección. Repáralo con un administrador de Windows o avisa al administrador de la red.";
    public const string Boton = "Reparar SysaDex";
    public const string TituloConfirmar = "Reparar SysaDex";
    /// <summary>
    /// The embedded \n\n puts a blank line before the closing question when the text is shown as a
    /// multi-line message.
    /// </summary>
    public const string Confirmar = "SysaDex volverá a instalar su protección en este equipo, sin necesitar internet. No borra tu cuenta, tus equipos ni la cuarentena. Windows te pedirá permiso de administrador.\n\n¿Reparar ahora?";
    public const string BotonConfirmar = "Reparar";
    public const string BotonCancelar = "Cancelar";
    public const string TituloNoSePuede = "No se puede reparar desde aquí";
    public const string NoSePuede = "En este equipo falta el programa de reparación de SysaDex. Instala SysaDex otra vez con el instalador completo (SysaDexSetup.exe): conserva tu cuenta y tus datos.";
    public const string BotonEntendido = "Entendido";
    public const string BotonCerrar = "Cerrar";
    public const string FilaTitulo = "Reparar SysaDex";
    public const string FilaDescripcion = "Si SysaDex dejó de proteger este equipo (por ejemplo, porque un antivirus o un error quitó el servicio), vuelve a instalar su protección. No borra tu cuenta, tus equipos ni la cuarentena. Windows te pedirá permiso de administrador.";
    public const string GrupoConfiguracion = "Reparar";
}
