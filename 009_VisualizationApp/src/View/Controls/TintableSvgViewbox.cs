/*
 * Shows an SVG image whose fills can be recoloured by one brush, and falls back to a stock icon
 * when loading fails. Setting SvgPath turns the text into a relative URI and hands it to the base
 * viewbox's Source, while setting TintBrush re-runs OnSettingsChanged. After the base class has
 * built the drawing, the fill of every GeometryDrawing on the canvas is bound to TintBrush, so the
 * whole image takes one colour. Load failures are logged, and an IOException swaps SvgPath for the
 * path stored in the ICON_FallbackNotFound application resource.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using Logging;
using SharpVectors.Converters;
using SharpVectors.Runtime;

namespace Visualization.App.View.Controls
{
    /// <summary>
    /// A <see cref="SvgViewbox"/> that supports tinting.
    /// </summary>
    internal class TintableSvgViewbox : SvgViewbox
    {
        public static readonly DependencyProperty TintBrushProperty =
            DependencyProperty.Register(
                nameof(TintBrush),
                typeof(Brush),
                typeof(TintableSvgViewbox),
                new FrameworkPropertyMetadata(null, OnTintBrushChanged));

        public static readonly DependencyProperty SvgPathProperty =
            DependencyProperty.Register(
                nameof(SvgPath),
                typeof(string),
                typeof(TintableSvgViewbox),
                new FrameworkPropertyMetadata(null, OnSvgPathChanged));

        private static void OnTintBrushChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is TintableSvgViewbox tsvg)
            {
                tsvg.OnSettingsChanged();
            }
        }

        public Brush? TintBrush
        {
            get => GetValue(TintBrushProperty) as Brush;
            set => SetValue(TintBrushProperty, value);
        }

        public string? SvgPath
        {
            get => (string) GetValue(SvgPathProperty);
            set => SetValue(SvgPathProperty, value);
        }

        private static void OnSvgPathChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is TintableSvgViewbox tsvg)
            {
                if (e.NewValue is string newUri)
                {
                    Uri? uri = null;

                    // An empty string leaves uri null, so Source is cleared just as it is for a
                    // null path.
                    if (!string.IsNullOrEmpty(newUri))
                    {
                        uri = new Uri(newUri, UriKind.Relative);
                    }

                    try
                    {
                        tsvg.Source = uri;
                    }
                    catch (IOException ioex)
                    {
                        Logger.Default().Error("Failed to set SVG source.", ioex);
                        var fallback = GetFallbackImage();
                        // Assigning SvgPath re-enters this handler. The fallback is therefore used
                        // only when it exists and differs from the path that just failed;
                        // otherwise the path is cleared, which ends the chain.
                        if (!string.IsNullOrWhiteSpace(fallback)
                            && fallback != newUri)
                        {
                            tsvg.SvgPath = fallback;
                        }
                        else
                        {
                            tsvg.SvgPath = null;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Other failures are only logged, and SvgPath keeps the value that failed.
                        Logger.Default().Error("Failed to set SVG source", ex);
                    }
                }
                else
                {
                    tsvg.Source = null;
                }
            }
        }

        protected override void OnSettingsChanged()
        {
            try
            {
                // Rebuilds the drawing from the current source. A failed read sets SvgPath to the
                // fallback, and that property's change handler then loads it.
                base.OnSettingsChanged();
            }
            catch (IOException ioex)
            {
                Logger.Default().Error("Failed to load SVG source.", ioex);
                SvgPath = GetFallbackImage();
                return;
            }
            catch (Exception ex)
            {
                Logger.Default().Error("Failed to apply settings to TintableSvgViewbox", ex);
                return;
            }

            // Without a tint brush the image keeps its own colours.
            if (TintBrush == null)
            {
                return;
            }

            if (!(Child is SvgDrawingCanvas canvas))
            {
                return;
            }

            // Only GeometryDrawing fills are bound; other drawing types and every pen keep their
            // colours.
            foreach (var drawing in canvas.DrawObjects)
            {
                if (!(drawing is GeometryDrawing geometryDrawing))
                {
                    continue;
                }

                // The binding tracks TintBrush on this control, so replacing the brush also
                // recolours drawings that already exist.
                var binding = new Binding("TintBrush")
                {
                    Source = this,
                    Mode = BindingMode.OneWay
                };

                BindingOperations.SetBinding(geometryDrawing, GeometryDrawing.BrushProperty, binding);
            }
        }

        /// <summary>
        /// Returns the fallback path from application resources, or null if the resource is
        /// missing, is not a string or cannot be read. FindResource throws for a missing key, and
        /// that case and the non-string case are logged in one place.
        /// </summary>
        private static string? GetFallbackImage()
        {
            try
            {

                if (Application.Current.FindResource("ICON_FallbackNotFound") is string fallback)
                {
                    return fallback;
                }

                throw new FileNotFoundException("Resource for the fallback icon was not found.");
            }
            catch (Exception ex)
            {
                Logger.Default().Error("Failed to locate fallback SVG icon.", ex);
                return null;
            }
        }

        /// <summary>
        /// Errors reported by the base viewbox are logged with the exception's type and message,
        /// except at design time.
        /// </summary>
        protected override void OnHandleError(string message, Exception exception)
        {
            if (DesignMode)
                return;
            Logger.Default().Error("[TintableSvgViewbox.OnHandleError] " + message + ": " + exception?.GetType().Name + " - " + exception?.Message);
        }

        /// <summary>
        /// Alerts go to the same error log and are also skipped at design time.
        /// </summary>
        protected override void OnHandleAlert(string message)
        {
            if (DesignMode)
                return;
            Logger.Default().Error("[TintableSvgViewbox.OnHandleError] " + message);
        }
    }
}
