using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;

namespace SysaDex.Gui.Nucleo;

/// <summary>
/// El escudo grande del resumen y de la ventana aparte de la estación (DESIGN_UX §1, §2). Mismo dibujo y
/// mismos colores que la bandeja y el gauge: verde con marca de visto, ámbar o rojo con la admiración.
/// Son estos detalles los que le dan identidad de marca: las puntas redondeadas, el brillo de arriba,
/// la marca y los degradados de claro a oscuro.
///
/// Vive aquí y no en el GUI para poder medirlo y verle el color entero: un escudo rojo porque se
/// obvió el canal equivocado del color no lo miraba nadie antes de enseñárselo a la gente.
/// </summary>
public sealed class EscudoGrande : Grid
{
    // Escudo redondeado (DESIGN_UX §1.2): un Bezier por cada punta, y va de vuelta al principio.
    private const string FormaEscudo =
        "M512,84 L818,196 C826,199 832,207 832,216 L832,424 " +
        "C832,574 768,682 696,754 C650,800 592,838 512,936 " +
        "C432,838 374,800 328,754 C256,682 192,574 192,424 " +
        "L192,216 C192,207 198,199 206,196 Z";

    // El brillo, solo de la mitad de arriba.
    private const string BrilloEscudo =
        "M512,84 L818,196 C826,199 832,207 832,216 L832,330 " +
        "C700,260 590,236 512,236 C434,236 324,260 192,330 L192,216 " +
        "C192,207 198,199 206,196 Z";

    private readonly Path _cuerpo;
    private readonly Path _marca;
    private readonly Path _alertaBarra;
    private readonly Ellipse _alertaPunto;
    private readonly Ellipse _halo;

    // El anillo de progreso que se superpone (DESIGN_UX §2 paso 1, lo único que «hace algo» en la fase).
    // En modo sin progreso gira, por eso vive el RenderTransform en el arco.
    private const double CentroAnillo = 118;   // la mitad de la caja del anillo, 236.
    private const double RadioAnillo = 110;    // algo por fuera del chaflán, se nota al encoger.
    private readonly Canvas _anillo;
    private readonly Path _arcoAnillo;

    public NivelEscudo Nivel { get; private set; }

    /// <summary>Si el anillo está a la vista.</summary>
    public bool AnilloVisible => _anillo.Visibility == Visibility.Visible;

    /// <summary>Fracción del trabajo ya hecha, 0,0–1,0; null en modo sin progreso (las ramas sin fichero o sin volumen).</summary>
    public double? Progreso { get; private set; }

    /// <summary>
    /// Enseña el anillo. Con fracción, arco que crece; sin ella (null), arcada
    /// giratoria continua hasta OcultarProgreso (DESIGN_UX "Principios", §2 paso 1).
    /// </summary>
    public void MostrarProgreso(double? fraccion)
    {
        // Un motor comunitario puede mandar cualquier evento: NaN y fuera de 0..1 no rompen el arco.
        Progreso = fraccion is double f ? Math.Clamp(double.IsNaN(f) ? 0 : f, 0, 1) : null;
        _anillo.Visibility = Visibility.Visible;
        double fr = Progreso ?? 0.25;               // arcada de un cuarto mientras dura el modo sin progreso
        _arcoAnillo.Data = Arco(Math.Min(fr, 0.9999)); // < 1 para no cerrar el arco en un círculo vacío
        // At 0 there is nothing to draw, so the path is collapsed rather than left as a
        // zero-length stroke with round caps.
        _arcoAnillo.Visibility = fr > 0 ? Visibility.Visible : Visibility.Collapsed;
        // The arc spins only in indeterminate mode and when Windows allows client-area animations;
        // otherwise the quarter arc stays still at 12 o'clock.
        if (Progreso is null && SystemParameters.ClientAreaAnimation)
        {
            // The rotation centre is the ring centre (118,118), so the arc spins in place; an
            // existing RotateTransform is reused across calls.
            if (_arcoAnillo.RenderTransform is not RotateTransform)
                _arcoAnillo.RenderTransform = new RotateTransform(0, CentroAnillo, CentroAnillo);
            // A new BeginAnimation replaces the running one on Angle, so repeated calls restart
            // the spin instead of stacking rotations.
            _arcoAnillo.RenderTransform.BeginAnimation(RotateTransform.AngleProperty,
                new DoubleAnimation(0, 360, TimeSpan.FromSeconds(1.3)) { RepeatBehavior = RepeatBehavior.Forever });
        }
        else if (_arcoAnillo.RenderTransform is RotateTransform rt)
        {   // con fracción, o sin movimiento: anillo siempre alineado en su posición 0
            // Remove the animation first: while a clock drives Angle, the animated value hides the
            // local 0 set below.
            rt.BeginAnimation(RotateTransform.AngleProperty, null);
            rt.Angle = 0;
        }
    }

    /// <summary>Quita el anillo y para el giro: termina el movimiento (fase dos o tres).</summary>
    public void OcultarProgreso()
    {
        Progreso = null;
        _anillo.Visibility = Visibility.Collapsed;
        if (_arcoAnillo.RenderTransform is RotateTransform rt)
            rt.BeginAnimation(RotateTransform.AngleProperty, null);
    }

    /// <summary>Arco desde las 12 en el sentido de las agujas, 110 px de radio (DESIGN_UX §2).</summary>
    private static PathGeometry Arco(double fraccion)
    {
        // The angle starts at -π/2 so that 0 is 12 o'clock. Y grows downwards, so 0.25 gives fin =
        // 0 and the end point (228,118), at 3 o'clock.
        double fin = 2 * Math.PI * fraccion - Math.PI / 2;
        var punto = new Point(CentroAnillo + RadioAnillo * Math.Cos(fin), CentroAnillo + RadioAnillo * Math.Sin(fin));
        var figura = new PathFigure
        {
            StartPoint = new Point(CentroAnillo, CentroAnillo - RadioAnillo),
            IsClosed = false,
        };
        // A start and an end point alone fit two arcs; isLargeArc above 0.5 and the clockwise
        // sweep pick the one that grows from 12 o'clock.
        figura.Segments.Add(new ArcSegment(punto, new Size(RadioAnillo, RadioAnillo), 0,
            fraccion > 0.5, SweepDirection.Clockwise, isStroked: true));
        var geometria = new PathGeometry();
        geometria.Figures.Add(figura);
        return geometria;
    }

    public EscudoGrande()
    {
        // Paths use the 1024-unit space of the art canvas. The 170 px Viewbox scales by 170/1024,
        // so this 14-unit stroke is about 2.3 px and the 58-unit marks about 9.6 px.
        _cuerpo = new Path { Data = Geometry.Parse(FormaEscudo), StrokeThickness = 14, StrokeLineJoin = PenLineJoin.Round };
        // Marca de visto y admiración: trazo grueso, puntas redondas, 58 px de ancho sobre 1024.
        _marca = new Path { Data = Geometry.Parse("M368,512 L472,616 L672,392"),
            StrokeThickness = 58, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, StrokeLineJoin = PenLineJoin.Round };
        _alertaBarra = new Path { Data = Geometry.Parse("M512,330 V600"),
            StrokeThickness = 58, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round };
        _alertaPunto = new Ellipse { Width = 76, Height = 76 };

        _halo = new Ellipse { Width = 264, Height = 264, IsHitTestVisible = false };

        // El anillo a 236 px en su caja, centrado sobre el escudo; el arco solo se ve cuando hay progreso.
        _anillo = new Canvas { Width = 236, Height = 236, IsHitTestVisible = false,
            Visibility = Visibility.Collapsed,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        _arcoAnillo = new Path { StrokeThickness = 6, StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round };

        Width = 196;
        Height = 196;
        Margin = new Thickness(0, 12, 0, 18);

        // The check, bar and dot share one brush, so the three marks always have the same colour.
        var brochaMarca = new SolidColorBrush(Col("Color.Escudo.Marca"));
        _marca.Stroke = _alertaBarra.Stroke = brochaMarca;
        _alertaPunto.Fill = brochaMarca;
        var shine = new Path
        {
            Data = Geometry.Parse(BrilloEscudo),
            IsHitTestVisible = false,
            Fill = new LinearGradientBrush(new GradientStopCollection
            {
                new(Col("Color.Escudo.Brillo"), 0),
                new(Col("Color.Escudo.BrilloFin"), 1),
            }, new Point(0.3, 0.1), new Point(0.7, 0.45)),
        };
        // The 76-unit dot spans x 474–550, centred on 512 like the bar. It starts at y 674, below
        // the bar's round cap, which ends at 629.
        Canvas.SetLeft(_alertaPunto, 474);
        Canvas.SetTop(_alertaPunto, 674);

        var art = new Canvas { Width = 1024, Height = 1024 };
        art.Children.Add(_cuerpo);
        art.Children.Add(shine);
        art.Children.Add(_marca);
        art.Children.Add(_alertaBarra);
        art.Children.Add(_alertaPunto);

        var escudo = new Viewbox { Width = 170, Height = 170, Child = art };
        escudo.Effect = new DropShadowEffect { BlurRadius = 24, ShadowDepth = 10, Direction = 270,
            Opacity = 0.5, Color = Colors.Black };

        // El halo detrás: un difuminado radial del color del nivel, hasta el 66%.
        var capaAtras = new Grid { Width = 264, Height = 264, HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center, IsHitTestVisible = false };
        capaAtras.Children.Add(_halo);

        // El borde del anillo en el color de borde (no en el del nivel, DESIGN_UX §1.7): se ve
        // siempre parecido, sea cual sea el color.
        var borde = new Ellipse { Width = 220, Height = 220, StrokeThickness = 6, Opacity = 0.35 };
        // A resource reference follows theme changes. Colours read through Col are read once per
        // Pintar call and stay fixed until the next call.
        borde.SetResourceReference(Shape.StrokeProperty, "Brocha.Borde.Alto");
        // (236 − 220) / 2 = 8 centres the border ellipse in the ring canvas.
        Canvas.SetLeft(borde, 8);
        Canvas.SetTop(borde, 8);

        // El arco del progreso en el acento (no en el del nivel, DESIGN_UX §1.7): avanzar es bueno,
        // sea el escudo verde, ámbar o rojo.
        _arcoAnillo.SetResourceReference(Shape.StrokeProperty, "Brocha.Acento");
        _anillo.Children.Add(borde);
        _anillo.Children.Add(_arcoAnillo);

        // Children added later draw on top: the halo at the back, then the ring, then the shield
        // over both.
        Children.Add(capaAtras);
        Children.Add(_anillo);
        Children.Add(escudo);

        // El latido: dos segundos y cuarto, opacidad de 0,65 a 1 y de vuelta.
        if (SystemParameters.ClientAreaAnimation)
            _halo.BeginAnimation(UIElement.OpacityProperty,
                new DoubleAnimation(0.65, 1, TimeSpan.FromSeconds(2.25))
                { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever, EasingFunction = new SineEase() });

        // Painting once here gives every brush a value before the first layout; Desconocido uses
        // the neutral keys.
        Pintar(NivelEscudo.Desconocido);
    }

    /// <summary>
    /// Throws when the key is missing or the resource is not a Color. Requires Application.Current.
    /// </summary>
    private static Color Col(string clave) => (Color)Application.Current.FindResource(clave);

    private sealed record Claves(string Claro, string Medio, string Oscuro, string Trazo, string Halo, string HaloFin);

    /// <summary>
    /// The default branch covers Desconocido and any value not listed.
    /// </summary>
    private static Claves ClavesDe(NivelEscudo n) => n switch
    {
        NivelEscudo.Ok => new("Color.Escudo.Ok.Claro", "Color.Escudo.Ok.Medio", "Color.Escudo.Ok.Oscuro",
            "Color.Escudo.Ok.Trazo", "Color.Escudo.Ok.Halo", "Color.Escudo.Ok.HaloFin"),
        NivelEscudo.Atencion => new("Color.Escudo.Atencion.Claro", "Color.Escudo.Atencion.Medio", "Color.Escudo.Atencion.Oscuro",
            "Color.Escudo.Atencion.Trazo", "Color.Escudo.Atencion.Halo", "Color.Escudo.Atencion.HaloFin"),
        NivelEscudo.Amenaza => new("Color.Escudo.Amenaza.Claro", "Color.Escudo.Amenaza.Medio", "Color.Escudo.Amenaza.Oscuro",
            "Color.Escudo.Amenaza.Trazo", "Color.Escudo.Amenaza.Halo", "Color.Escudo.Amenaza.HaloFin"),
        _ => new("Color.Escudo.Neutro.Claro", "Color.Escudo.Neutro.Medio", "Color.Escudo.Neutro.Oscuro",
            "Color.Escudo.Neutro.Trazo", "Color.Escudo.Neutro.Halo", "Color.Escudo.Neutro.HaloFin"),
    };

    /// <summary>Da al escudo el color de su estado; el dibujo es el mismo para todos (DESIGN_UX §6).</summary>
    public void Pintar(NivelEscudo nivel)
    {
        Nivel = nivel;
        var c = ClavesDe(nivel);
        _cuerpo.Fill = new LinearGradientBrush(new GradientStopCollection
        {
            new(Col(c.Claro), 0),
            new(Col(c.Medio), 0.55),
            new(Col(c.Oscuro), 1),
        }, new Point(0, 0), new Point(1, 1));
        _cuerpo.Stroke = new SolidColorBrush(Col(c.Trazo));
        _halo.Fill = new RadialGradientBrush(new GradientStopCollection
        {
            new(Col(c.Halo), 0),
            new(Col(c.HaloFin), 0.66),
        });
        // La marca solo cuando todo está bien; la admiración, en atención y amenaza.
        _marca.Visibility = nivel == NivelEscudo.Ok ? Visibility.Visible : Visibility.Collapsed;
        // Desconocido shows neither the check nor the exclamation mark.
        bool atencion = nivel is NivelEscudo.Atencion or NivelEscudo.Amenaza;
        _alertaBarra.Visibility = _alertaPunto.Visibility = atencion ? Visibility.Visible : Visibility.Collapsed;
    }
}
