using System.Globalization;
using System.Windows;
using WpfControles = System.Windows.Controls;

namespace SysaDex.Gui.Nucleo;

/// <summary>
/// Paginación genérica de las tablas: recorta la lista a una página y construye
/// el pie de navegación. Nada del modelo se altera (solo la vista), y se aplica
/// sobre el resultado ya filtrado.
/// </summary>
public static class Paginacion
{
	/// <summary>
	/// Ceiling division that never drops below 1, so an empty list still has page 1 and negative
	/// totals count as zero: 41 records at 20 per page gives (41 + 19) / 20 = 3. porPagina must be
	/// positive.
	/// </summary>
	public static int TotalPaginas(int total, int porPagina) =>
		Math.Max(1, (Math.Max(0, total) + porPagina - 1) / porPagina);

	/// <summary>
	/// Pulls an out-of-range page back into 1..TotalPaginas: page 5 with 41 records at 20 per page
	/// becomes 3.
	/// </summary>
	public static int Acotar(int pagina, int total, int porPagina) =>
		Math.Clamp(pagina, 1, TotalPaginas(total, porPagina));

	/// <summary>Los registros de una página (1..N sobre la lista ya filtrada y ordenada).</summary>
	public static List<T> Trozo<T>(IReadOnlyList<T> lista, int pagina, int porPagina) =>
		lista.Skip((Acotar(pagina, lista.Count, porPagina) - 1) * porPagina).Take(porPagina).ToList();

	/// <summary>Pie "Anterior | Página x de y | Siguiente", oculto si todo cabe en una página.</summary>
	public static WpfControles.StackPanel Barra(int pagina, int paginas, Action<int> irA)
	{
		var fila = new WpfControles.StackPanel
		{
			Orientation = WpfControles.Orientation.Horizontal,
			Margin = new Thickness(0, 10, 0, 0),
			Visibility = paginas > 1 ? Visibility.Visible : Visibility.Collapsed,
		};
		var anterior = new WpfControles.Button { Content = "Anterior", IsEnabled = pagina > 1, Margin = new Thickness(0, 0, 10, 0) };
		// The handlers capture the page at build time, so the bar must be rebuilt after each
		// navigation. The edge buttons are disabled, so a click never asks for page 0 or paginas +
		// 1.
		anterior.Click += (_, _) => irA(pagina - 1);
		var siguiente = new WpfControles.Button { Content = "Siguiente", IsEnabled = pagina < paginas, Margin = new Thickness(10, 0, 0, 0) };
		siguiente.Click += (_, _) => irA(pagina + 1);
		var texto = new WpfControles.TextBlock
		{
			Text = "Página " + pagina.ToString(CultureInfo.InvariantCulture) + " de " + paginas.ToString(CultureInfo.InvariantCulture),
			FontSize = 13,
			VerticalAlignment = VerticalAlignment.Center,
		};
		// A resource reference rather than a fixed brush, so the colour follows later changes to
		// that resource.
		texto.SetResourceReference(WpfControles.TextBlock.ForegroundProperty, "Brocha.Texto.Secundario");
		fila.Children.Add(anterior);
		fila.Children.Add(texto);
		fila.Children.Add(siguiente);
		return fila;
	}
}
