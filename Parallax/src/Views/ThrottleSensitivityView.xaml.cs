/*
 * Shows a throttle curve of eleven chart entries as a line with a dot on each entry, drawn on a
 * SkiaSharp canvas. The constructor registers the view with the shared container view model,
 * creates its own view model and fills both entry lists from GetEntries. Entries and
 * OriginalEntries therefore hold equal but separate objects. The paint handler reads Entries on
 * every redraw, spreading the entries evenly across the width and placing each one by its value up
 * the height.
 */
using LatestVersionMAUI;
using Microcharts;
using Microsoft.Maui.Controls;
using Parallax.ViewModels;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using TouchTracking;
using SkiaSharp.Views.Maui;
using SkiaSharp.Views.Maui.Controls;
using Microsoft.Maui.Networking;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Maui.Graphics.Platform;
using Microsoft.Maui.Controls.PlatformConfiguration;
using Newtonsoft.Json;
using Shiny;
using Microsoft.Maui.Platform;


namespace Parallax.Views
{
    public partial class ThrottleSensitivityView : InteractiveView
    {
        private bool incrementFlag;
        private List<ChartEntry> _entries = new List<ChartEntry>();
        private List<ChartEntry> _originalEntries = new List<ChartEntry>();

        public List<ChartEntry> Entries
        {
            get { return _entries; }
            // Only assigning a new list triggers a redraw; changing the list in place, as
            // UpdatePoints does, does not invalidate the canvas.
            set { _entries = value; canvasView.InvalidateSurface(); }
        }

        public List<ChartEntry> OriginalEntries
        {
            get { return _originalEntries; }
            set { _originalEntries = value; }
        }

        public ThrottleSensitivityViewModel ViewModel { get; set; }

        public ThrottleSensitivityView()
        {
            ThrottleSensitivityContainerViewModel.Instance.ThrottleSensitivityView = this;

            InitializeComponent();

            BindingContext = ViewModel = new ThrottleSensitivityViewModel();

            UpdatePoints();

            Focused += BaseViewModel_Focused;
        }

        public void BaseViewModel_Focused(object sender, EventArgs e)
        {
        }

        private void UpdatePoints()
        {
            Entries.Clear();
            Entries.AddRange(GetEntries());

            // Gives touchPoints one new TouchPoint per entry so its length matches Entries, which
            // is why Entries is filled first.
            touchPoints = Enumerable.Range(0, Entries.Count).Select(i => new TouchPoint()).ToArray();

            OriginalEntries.Clear();
            // A second call to GetEntries builds new ChartEntry objects, so changes to entries in
            // Entries do not reach OriginalEntries.
            OriginalEntries.AddRange(GetEntries());
        }

        public ChartEntry[] GetEntries()
        {
            var entries = new List<ChartEntry>();

            // Generate 11 points from 0% to 100% in 10% increments
            for (int i = 0; i <= 10; i++)
            {
                float xValue = i / 10f; // Normalized value between 0 and 1
                entries.Add(new ChartEntry(xValue)
                {
                    Color = SKColor.Parse("#2020FF"),
                    Label = $"{(int)(xValue * 100)}%",
                    ValueLabel = ($"{xValue * 100:##0}")
                });
            }

            return entries.ToArray();

        }

        private void OnCanvasViewPaintSurface(object sender, SKPaintSurfaceEventArgs args)
        {
            SKImageInfo info = args.Info;
            SKSurface surface = args.Surface;
            SKCanvas canvas = surface.Canvas;

            canvas.Clear();

            // The curve through the entries: throttle 0-100% across, each entry's value (0-1) up.
            using var paint = new SKPaint { Style = SKPaintStyle.Stroke, StrokeWidth = 4, IsAntialias = true };
            using var path = new SKPath();
            for (int i = 0; i < Entries.Count; i++)
            {
                // With 11 entries, entry 5 lands at half the width. A value of 0.3 sits at 0.7 of
                // the height from the top, so larger values are drawn higher and a null value sits
                // on the bottom edge.
                var point = new SKPoint(info.Width * i / (Entries.Count - 1f), info.Height * (1 - (Entries[i].Value ?? 0)));
                if (i == 0)
                {
                    path.MoveTo(point);
                }
                else
                {
                    path.LineTo(point);
                }
                paint.Color = Entries[i].Color;
                // The paint uses the stroke style, so each dot is a ring in that entry's colour.
                canvas.DrawCircle(point, 8, paint);
            }
            // The line is drawn after the loop, so it takes the colour of the last entry.
            canvas.DrawPath(path, paint);
        }

    }

}
