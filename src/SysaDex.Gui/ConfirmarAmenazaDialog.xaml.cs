/*
 * Asks the user to confirm restoring, or excluding, something detected as a threat. The window
 * title, heading, warning, checkbox and button texts are chosen by `ModoConfirmacion`. The list
 * constructor reuses the single-file one and then overwrites those texts for a batch restore. The
 * action button follows the checkbox, and only a checked box yields `DialogResult` true.
 */
using SysaDex.Gui.Nucleo;
using System.Windows;

namespace SysaDex.Gui;

public partial class ConfirmarAmenazaDialog : Window
{
    public ConfirmarAmenazaDialog(string ruta, string gravedad, string metodo, string fecha, ModoConfirmacion modo = ModoConfirmacion.Restaurar)
    {
        InitializeComponent();
        AuroraDeFondo.PonerDetras(this);

        // Any mode other than `Excluir` gets the restore texts.
        bool excluir = modo == ModoConfirmacion.Excluir;
        Title = excluir
            ? "SysaDex — Excluir una amenaza detectada"
            : "SysaDex — Restaurar una amenaza detectada";
        TextoTitulo.Text = excluir
            ? "Vas a excluir una amenaza detectada"
            : "Vas a restaurar una amenaza detectada";
        BotonRestaurar.Content = excluir ? "Excluir" : "Restaurar";
        TextoArchivo.Text = ruta;

        var detalle = new List<string>();
        if (!string.IsNullOrWhiteSpace(gravedad)) detalle.Add("Gravedad: " + gravedad);
        if (!string.IsNullOrWhiteSpace(metodo)) detalle.Add("Detectado por: " + metodo);
        if (!string.IsNullOrWhiteSpace(fecha)) detalle.Add("Fecha: " + fecha);
        // Blank parts are skipped; with a severity "Alta", no method and a date D, the text is
        // "Gravedad: Alta  ·  Fecha: D", and with all three blank it is empty.
        TextoDetalle.Text = detalle.Count == 0 ? "" : string.Join("  ·  ", detalle);

        TextoAviso.Text = excluir
            ? "SysaDex ya detectó como amenaza, en tu cuenta, al menos un archivo que esta exclusión cubre. Si la añades, dejará de vigilarlo y, si es un virus, puede dañar tu equipo y tus datos. Esta decisión queda registrada en el historial de tu cuenta, con tu usuario, la fecha y el equipo, y te avisaremos por correo. Añádela solo si estás seguro de que es legítimo."
            : "SysaDex detectó este archivo como una amenaza y lo envió a cuarentena. Al restaurarlo vuelve a su lugar y SysaDex dejará de vigilarlo (se agrega a las exclusiones de tu cuenta). Si es un virus, puede dañar tu equipo y tus datos. Esta decisión queda registrada en el historial de tu cuenta, con tu usuario, la fecha y el equipo. Restáuralo solo si estás seguro de que es legítimo.";
        TextoCasilla.Text = excluir
            ? "Entiendo que SysaDex ya detectó como amenaza lo que esto cubre y decido excluirlo bajo mi responsabilidad."
            : "Entiendo que SysaDex lo detectó como amenaza y decido restaurarlo bajo mi responsabilidad.";
    }

    public ConfirmarAmenazaDialog(IReadOnlyList<string> rutas)
        : this(CuarentenaEnLote.Archivos(rutas.Count), null, null, null)
    {
        Title = "SysaDex — Restaurar amenazas detectadas";
        // One file uses the singular heading; any other count uses the plural with the number.
        TextoTitulo.Text = rutas.Count == 1
            ? "Vas a restaurar 1 amenaza detectada"
            : $"Vas a restaurar {rutas.Count} amenazas detectadas";
        TextoDetalle.Text = CuarentenaEnLote.Muestra(rutas);
        TextoAviso.Text = "SysaDex detectó estos archivos como amenazas y los envió a cuarentena. Al restaurarlos vuelven a su lugar y SysaDex dejará de vigilarlos (se agregan a las exclusiones de tu cuenta). Si alguno es un virus, puede dañar tu equipo y tus datos. Cada decisión queda registrada en el historial de tu cuenta, con tu usuario, la fecha y el equipo. Restáuralos solo si estás seguro de que son legítimos.";
        TextoCasilla.Text = "Entiendo que SysaDex los detectó como amenazas y decido restaurarlos bajo mi responsabilidad.";
        BotonRestaurar.Content = "Restaurar " + CuarentenaEnLote.Archivos(rutas.Count);
    }

    /// <summary>
    /// Keeps the button's enabled state in step with the checkbox; an unchecked or indeterminate
    /// box disables it.
    /// </summary>
    private void AlCambiarCasilla(object sender, RoutedEventArgs e)
        => BotonRestaurar.IsEnabled = CasillaEntiendo.IsChecked == true;

    private void AlRestaurar(object sender, RoutedEventArgs e)
    {
        // Checked again here, so a click while the box is not checked cannot confirm.
        if (CasillaEntiendo.IsChecked != true) return;
        DialogResult = true;
    }

    /// <summary>
    /// For a window opened with `ShowDialog`, setting `DialogResult` also closes it and returns
    /// false to the caller.
    /// </summary>
    private void AlCancelar(object sender, RoutedEventArgs e) => DialogResult = false;
}
