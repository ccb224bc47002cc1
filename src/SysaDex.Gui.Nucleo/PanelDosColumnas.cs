using System.Windows;
using WpfControles = System.Windows.Controls;

namespace SysaDex.Gui.Nucleo;

/// <summary>
/// Dos columnas (el primer hijo como principal y el segundo como lateral) que se
/// colocan lado a lado mientras quepan y, por debajo del umbral de anchura, se
/// apilan a todo el ancho: la principal arriba y la lateral debajo.
/// </summary>
public sealed class PanelDosColumnas : WpfControles.Panel
{
	/// <summary>Ancho de la columna lateral.</summary>
	public double AnchoLateral { get; set; } = 320;
	/// <summary>Ancho mínimo de la columna principal antes de pasar al apilado.</summary>
	public double AnchoMinimoPrincipal { get; set; } = 380;
	/// <summary>
	/// Also used as the vertical gap between the two children when stacked.
	/// </summary>
	public double Separacion { get; set; } = 20;

	/// <summary>¿Va apilada con esa anchura disponible?</summary>
	public bool Apilado(double ancho) => ancho < AnchoLateral + Separacion + AnchoMinimoPrincipal;

	public bool EstaApilado { get; private set; }

	protected override Size MeasureOverride(Size availableSize)
	{
		// With zero or one child there is no layout decision, and a single child gets all the
		// space.
		if (InternalChildren.Count < 2) return Medir(InternalChildren.Count == 1 ? InternalChildren[0] : null, availableSize);
		var principal = InternalChildren[0];
		var lateral = InternalChildren[1];
		var disponible = availableSize.Width;
		// ArrangeOverride reads this value, so arrange always follows the mode chosen in the last
		// measure. With the defaults the threshold is 320 + 20 + 380 = 720: 719 stacks and 720
		// goes side by side.
		EstaApilado = !double.IsInfinity(disponible) && Apilado(disponible);
		// With unbounded width the panel never stacks and asks only for the minimum side-by-side
		// width.
		if (double.IsInfinity(disponible))
		{
			principal.Measure(new Size(AnchoMinimoPrincipal, availableSize.Height));
			lateral.Measure(new Size(AnchoLateral, availableSize.Height));
			return new Size(AnchoMinimoPrincipal + Separacion + AnchoLateral, Math.Max(principal.DesiredSize.Height, lateral.DesiredSize.Height));
		}
		if (EstaApilado)
		{
			// Unbounded height lets each child report its natural height for stacking.
			principal.Measure(new Size(disponible, double.PositiveInfinity));
			lateral.Measure(new Size(disponible, double.PositiveInfinity));
			// A collapsed side column adds no gap below the main one.
			return new Size(disponible, principal.DesiredSize.Height + (lateral.Visibility == Visibility.Collapsed ? 0 : Separacion) + lateral.DesiredSize.Height);
		}
		// The main column gets whatever the side column and gap leave: 1000 - 320 - 20 = 660.
		principal.Measure(new Size(disponible - AnchoLateral - Separacion, availableSize.Height));
		lateral.Measure(new Size(AnchoLateral, availableSize.Height));
		return new Size(disponible, Math.Max(principal.DesiredSize.Height, lateral.DesiredSize.Height));
	}

	private static Size Medir(UIElement hijo, Size disponible)
	{
		if (hijo is null) return new Size(0, 0);
		hijo.Measure(disponible);
		return hijo.DesiredSize;
	}

	protected override Size ArrangeOverride(Size finalSize)
	{
		if (InternalChildren.Count < 2)
		{
			if (InternalChildren.Count == 1) InternalChildren[0].Arrange(new Rect(0, 0, finalSize.Width, finalSize.Height));
			return finalSize;
		}
		var principal = InternalChildren[0];
		var lateral = InternalChildren[1];
		if (EstaApilado)
		{
			// Los dos a todo el ancho, uno debajo del otro con la separación entre medias
			var alto = principal.DesiredSize.Height;
			principal.Arrange(new Rect(0, 0, finalSize.Width, alto));
			lateral.Arrange(new Rect(0, alto + Separacion, finalSize.Width, Math.Max(0, finalSize.Height - alto - Separacion)));
		}
		else
		{
			// Clamped so a final width below side column plus gap never gives a negative width.
			var anchoP = Math.Max(0, finalSize.Width - AnchoLateral - Separacion);
			principal.Arrange(new Rect(0, 0, anchoP, finalSize.Height));
			lateral.Arrange(new Rect(anchoP + Separacion, 0, AnchoLateral, finalSize.Height));
		}
		return finalSize;
	}
}
