/*
 * A circular progress view that draws, with SkiaSharp, a stroked arc whose length follows
 * Progress, plus a gauge of tick marks and numeric labels taken from a Gauge object. Bindable
 * properties clamp or store their values, rebuild the paints where needed, and invalidate the
 * canvas. Canvas_PaintSurface does all the drawing and advances the easing and spin state by the
 * time measured between paints. While the drawn value lags Progress, or spinning or easing is
 * still under way, each paint arranges one more redraw after 30 ms, so the animation keeps itself
 * going until it settles.
 */
using System.Diagnostics;
using Parallax.Models;
using Microsoft.Maui.Controls.Xaml;
using Microsoft.Maui.Dispatching;
using SkiaSharp;
using SkiaSharp.Views.Maui;
using SkiaSharp.Views.Maui.Controls;

namespace Parallax.Views;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class CircularProgressBar : ContentView
{
    /// <summary>
    /// The coerce callback clamps any value into 0..100, so bindings that call SetValue directly
    /// are bounded too, not just the property setter.
    /// </summary>
    public static readonly BindableProperty ProgressProperty =
        BindableProperty.Create(nameof(Progress), typeof(double), typeof(CircularProgressBar), default(double), propertyChanged: OnProgressPropertyChanged, defaultBindingMode: BindingMode.TwoWay, coerceValue: (bindable, value) => Math.Max(0d, Math.Min(100d, (double)value)));

    public static readonly BindableProperty ColorProperty =
        BindableProperty.Create(nameof(Color), typeof(Color), typeof(CircularProgressBar), Color.FromArgb("#00000000"), propertyChanged: OnColorPropertyChanged, defaultBindingMode: BindingMode.TwoWay);

    public static readonly BindableProperty StrokeProperty =
        BindableProperty.Create(nameof(Stroke), typeof(double), typeof(CircularProgressBar), 9d, propertyChanged: OnStrokePropertyChanged, defaultBindingMode: BindingMode.TwoWay);

    public static readonly BindableProperty SpinProperty =
        BindableProperty.Create(nameof(Spin), typeof(bool), typeof(CircularProgressBar), default(bool), propertyChanged: OnAnimatedPropertyChanged, defaultBindingMode: BindingMode.TwoWay);

    public static readonly BindableProperty EasingProperty =
        BindableProperty.Create(nameof(Easing), typeof(bool), typeof(CircularProgressBar), default(bool), propertyChanged: OnEasingPropertyChanged, defaultBindingMode: BindingMode.TwoWay);

    public static readonly BindableProperty GaugeProperty =
        BindableProperty.Create(nameof(Gauge), typeof(Gauge), typeof(CircularProgressBar), default(Gauge), propertyChanged: OnGaugePropertyChanged, defaultBindingMode: BindingMode.TwoWay);

    /// <summary>
    /// Arc bounds, recomputed on every paint from the surface size and stroke width.
    /// </summary>
    SKRect _rect;
    SKPaint _paint;
    SKPaint _tickmarkPaint;
    /// <summary>
    /// Easing position from 0 to 1 along the current move from _currentProgress toward Progress; 0
    /// restarts the move.
    /// </summary>
    float _easing;
    /// <summary>
    /// Spin offset in degrees, kept within 0..360 by wrapping.
    /// </summary>
    float _rotate;
    const int _padding = 2;
    /// <summary>
    /// _currentProgress is where the current animated move started; _value is the progress actually
    /// drawn on the last paint.
    /// </summary>
    double _currentProgress;
    double _value;
    /// <summary>
    /// Measures the time between paints so that animation speed does not depend on how often paints
    /// arrive.
    /// </summary>
    readonly Stopwatch _time = new Stopwatch();
    readonly TimeSpan _drawInterval = TimeSpan.FromMilliseconds(30);

    public CircularProgressBar()
    {
        // Builds the paints from the default Color and Stroke before any paint can run; otherwise
        // the null-paint guard in Canvas_PaintSurface would skip drawing.
        UpdatePaint();
        InitializeComponent();

        if (canvas != null)
        {
            canvas.PaintSurface += Canvas_PaintSurface;
        }
    }

    public double Progress
    {
        get { return (double)GetValue(ProgressProperty); }
        set
        {
            // Captures the drawn value as the start of the next move; the change callback does the
            // same for values set through bindings.
            _currentProgress = (float)_value;
            SetValue(ProgressProperty, Math.Max(0, Math.Min(100, value)));
        }
    }

    public Color Color
    {
        get { return (Color)GetValue(ColorProperty); }
        set { SetValue(ColorProperty, value); }
    }

    public double Stroke
    {
        get { return (double)GetValue(StrokeProperty); }
        set { SetValue(StrokeProperty, value); }
    }

    public bool Spin
    {
        get { return (bool)GetValue(SpinProperty); }
        set { SetValue(SpinProperty, value); }
    }

    public bool Easing
    {
        get { return (bool)GetValue(EasingProperty); }
        set { SetValue(EasingProperty, value); }
    }

    public Gauge Gauge
    {
        get { return (Gauge)GetValue(GaugeProperty); }
        set { SetValue(GaugeProperty, value); }
    }

    private static void OnProgressPropertyChanged(BindableObject bindable, object oldValue, object newValue)
    {
        CircularProgressBar progressBar = (CircularProgressBar)bindable;
        // Starts the new move from what is on screen now rather than from the old target, with
        // easing reset to 0, so a change during an animation does not jump.
        progressBar._currentProgress = progressBar._value;
        progressBar._easing = 0;
        progressBar?.canvas?.InvalidateSurface();
    }

    private static void OnColorPropertyChanged(BindableObject bindable, object oldValue, object newValue)
    {
        CircularProgressBar progressBar = (CircularProgressBar)bindable;
        progressBar?.UpdatePaint();
        progressBar?.canvas?.InvalidateSurface();
    }

    private static void OnStrokePropertyChanged(BindableObject bindable, object oldValue, object newValue)
    {
        CircularProgressBar progressBar = (CircularProgressBar)bindable;
        progressBar?.UpdatePaint();
        progressBar?.canvas?.InvalidateSurface();
    }

    private static void OnAnimatedPropertyChanged(BindableObject bindable, object oldValue, object newValue)
    {
        CircularProgressBar progressBar = (CircularProgressBar)bindable;
        progressBar?.canvas?.InvalidateSurface();
    }

    private static void OnEasingPropertyChanged(BindableObject bindable, object oldValue, object newValue)
    {
        CircularProgressBar progressBar = (CircularProgressBar)bindable;
        progressBar?.canvas?.InvalidateSurface();
    }

    private static void OnGaugePropertyChanged(BindableObject bindable, object oldValue, object newValue)
    {
        CircularProgressBar progressBar = (CircularProgressBar)bindable;
        progressBar?.canvas?.InvalidateSurface();
    }

    protected override void InvalidateLayout()
    {
        base.InvalidateLayout();
        // The arc and ticks depend on the surface size, so a layout change forces a redraw.
        canvas?.InvalidateSurface();
    }

    void UpdatePaint()
    {
        // Paints are replaced, not mutated, whenever Color or Stroke changes; stroke width is in
        // pixels from XamDIUConvertToPixels.
        _paint = new SKPaint
        {
            Style = SKPaintStyle.Stroke,
            Color = Color.ToSKColor(),
            StrokeCap = SKStrokeCap.Butt,
            StrokeJoin = SKStrokeJoin.Bevel,
            StrokeWidth = XamDIUConvertToPixels(Stroke),
            IsAntialias = true
        };

        _tickmarkPaint = new SKPaint
        {
            Style = SKPaintStyle.StrokeAndFill,
            Color = SKColor.Parse("#FFFFFF"),
            StrokeCap = SKStrokeCap.Square,
            StrokeJoin = SKStrokeJoin.Bevel,
            StrokeWidth = XamDIUConvertToPixels(3),
            IsAntialias = true,
            TextSize = 36,
            TextAlign = SKTextAlign.Center
        };
    }

    private void Canvas_PaintSurface(object sender, SKPaintSurfaceEventArgs e)
    {
        if (Gauge == null)
        {
            return;
        }

        _time?.Stop();
        double minimum_animation_sample = 0.1;
        double maximum_animation_sample = 10;
        // The frame factor is the elapsed time in 30 ms units, clamped to 0.1..10; for example 60
        // ms gives 2, so easing advances 0.1 and spin 16 degrees on that paint.
        float frame = (float)Math.Max(minimum_animation_sample, Math.Min(maximum_animation_sample, (_time?.ElapsedMilliseconds ?? 0) / _drawInterval.TotalMilliseconds));
        _time?.Reset();
        _time?.Start();

        // At 0.05 per 30 ms unit, easing reaches 1 after about 600 ms. With neither Easing nor
        // Spin set, it is 1 at once and the arc jumps to the target.
        if (Easing || Spin)
        {
            _easing += (float)(0.05 * frame);
            _easing = Math.Min(1, _easing);
        }
        else
        {
            _easing = 1;
        }

        if (Spin)
        {
            _rotate += 8 * frame;

            if (_rotate > 360)
            {
                _rotate -= 360;
            }
        }
        else
        {
            _rotate = 0;
        }

        // This check runs before _value is updated for this paint. The timer callback returns
        // false, so it fires once; each paint schedules at most the next one.
        if (Progress != _value || (Spin && Progress > 0 && Progress < 100) || (Easing && _easing > 0 && _easing < 1))
        {
            Application application = Application.Current;
            if (application != null)
            {
                application.Dispatcher.StartTimer(_drawInterval, () =>
                {
                    canvas?.InvalidateSurface();
                    return false;
                });
            }
        }

        SKCanvas skCanvas = e.Surface?.Canvas;

        if (skCanvas == null || _paint == null || _tickmarkPaint == null)
        {
            return;
        }

        skCanvas.Clear();

        // Insetting by half the stroke keeps the thick arc inside the surface; the extra padding
        // trims a little more from width and height.
        _rect.Size = new SKSize(e.Info.Width - _paint.StrokeWidth - _padding, e.Info.Height - _paint.StrokeWidth - _padding);
        _rect.Location = new SKPoint(_paint.StrokeWidth / 2, _paint.StrokeWidth / 2);

        // Example: moving from 20 to 60 with easing 0.5 gives CubicInOut of 0.5, which is 0.5, so
        // the diff is 20 and 40 is drawn.
        double diffProgress = (Progress - _currentProgress) * (float)Microsoft.Maui.Easing.CubicInOut.Ease(_easing);

        _value = _currentProgress + diffProgress;

        double sweepAngle = (_value / 100) * 360;
        // 270 degrees in Skia's clockwise, y-down angles is the top of the circle, so the arc
        // grows clockwise from the top, offset by the spin; a value of 25 sweeps 90 degrees.
        double startAngle = _rotate + 270;

        SKPath path = new SKPath();
        path.AddArc(_rect, (float)startAngle, (float)sweepAngle);
        skCanvas.DrawPath(path, _paint);

        int minorTickes = Gauge.MinorTickCount;
        int majorTickes = Gauge.MajorTickCount;
        float minVal = Gauge.MinimumValue;
        float majorStep = Gauge.MajorTickStep;

        // Example: 10 major and 4 minor ticks give 50 steps of 5.4 degrees, spanning 270 degrees.
        // With 5 major, the odd-count adjustment adds Floor(10.8 / 25), which is 0.
        float totalTickes = (minorTickes + 1) * majorTickes;
        float rotation = 270 / totalTickes;

        if (majorTickes % 2 != 0)
        {
            rotation += MathF.Floor(rotation / totalTickes);
        }

        float cx = e.Info.Width / 2, cy = e.Info.Height / 2;

        // Tick lengths scale with the half-width; a 400-pixel surface gives major ticks of 20 and
        // minor ticks of 10.
        float length = cx * 0.1f;
        float minorTickLn = (float)(length * 0.5);

        skCanvas.Save();
        skCanvas.RotateDegrees(90, cx, cy);

        // The loop runs majorTickes + 1 times, giving one more major mark than intervals. Minor
        // marks are drawn only between majors, so none follow the last one. Each mark is drawn at
        // the same spot on a canvas that keeps rotating about the centre.
        for (int i = 0; i < majorTickes + 1; i++)
        {
            skCanvas.DrawRect(0, cy, length, 4, _tickmarkPaint);

            if (i != majorTickes)
            {
                skCanvas.RotateDegrees(rotation, cx, cy);

                for (int j = 0; j < minorTickes; j++)
                {
                    skCanvas.DrawRect(0, cy, minorTickLn, 3, _tickmarkPaint);
                    skCanvas.RotateDegrees(rotation, cx, cy);
                }
            }
        }

        skCanvas.Restore();

        // This rotation is not restored; it orients the label ring that follows.
        skCanvas.RotateDegrees(135, cx, cy);

        float step = majorStep;

        // Labels shrink when the largest span exceeds 999 and scale with width; a 400-pixel
        // surface gives 32 or 24.
        _tickmarkPaint.TextSize = ((majorStep * majorTickes) > 999 ? 12 : 16) * (e.Info.Width / 200f);

        float angle = 135;
        float radius = (float)(cx * 0.75);

        SKRect textRect = new SKRect();

        for (int i = 0; i < majorTickes + 1; i++)
        {
            string txt = $"{minVal}";
            _tickmarkPaint.MeasureText(txt, ref textRect);
            // Adding half the measured text height lowers the baseline so that each label sits
            // roughly centred on its point.
            float textOffset = textRect.Height / 2;

            float currAngle = (float)(angle * (Math.PI / 180));
            float x = (float)(radius * Math.Cos(currAngle)) + cx;
            float y = (float)(radius * Math.Sin(currAngle)) + cy;

            skCanvas.DrawText(txt, x, y + textOffset, _tickmarkPaint);

            minVal += step;
            // Each label advances by one major interval, 27 degrees in the 10-by-4 example, so the
            // labels line up with the major ticks.
            angle += rotation * (minorTickes + 1);
        }
    }

    static float XamDIUConvertToPixels(double XamDIU)
    {
        // Example: a density of 3 and a stroke of 9 give 13.5 pixels.
        return (float)(DeviceDisplay.MainDisplayInfo.Density / 2 * XamDIU);
    }
}
