// Plain stand-in for the SharpVectors SVG viewbox: it checks that the source can be opened and shows an empty
// drawing canvas; no SVG is parsed or drawn.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SharpVectors.Runtime;

namespace SharpVectors.Converters
{
    public class SvgViewbox : Viewbox
    {
        public static readonly DependencyProperty SourceProperty = DependencyProperty.Register(nameof(Source), typeof(Uri), typeof(SvgViewbox),
            new FrameworkPropertyMetadata(null, (d, e) => ((SvgViewbox)d).OnSettingsChanged()));

        public Uri Source
        {
            get => (Uri)GetValue(SourceProperty);
            set => SetValue(SourceProperty, value);
        }

        protected bool DesignMode => DesignerProperties.GetIsInDesignMode(this);

        /// <summary>
        /// Loads the source again; a file source that cannot be found throws an <see cref="IOException"/>.
        /// </summary>
        protected virtual void OnSettingsChanged()
        {
            Uri source = Source;
            if (source == null)
            {
                Child = null;
                return;
            }

            string path = source.IsAbsoluteUri ? (source.IsFile ? source.LocalPath : null) : Path.GetFullPath(source.OriginalString);
            if (path != null && !File.Exists(path))
            {
                throw new FileNotFoundException("SVG file not found.", path);
            }

            Child = new SvgDrawingCanvas();
        }

        protected virtual void OnHandleError(string message, Exception exception)
        {
        }

        protected virtual void OnHandleAlert(string message)
        {
        }
    }
}

namespace SharpVectors.Runtime
{
    public class SvgDrawingCanvas : Canvas
    {
        public IList<Drawing> DrawObjects { get; } = new List<Drawing>();
    }
}
