/*
 * Wraps a StreamReader with a queue of lines that PeekLine read ahead, so callers can look at the
 * next line and still receive it from ReadLine later. Every line taken from the underlying reader
 * passes through ReadLineFromStream, which honors the Disable switch and reports the line to
 * OnReadLine.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Common.Streams {
    /// <summary>
    ///   A <see cref="StreamReader" /> which allows to peek lines while
    ///   offering <see cref="PeekLine" /> and the usual
    ///   <see cref="ReadLine" /> method to the reader stream.
    /// </summary>
    public sealed class ReadAheadStreamReader : IDisposable {
        private readonly StreamReader _Reader;
        private readonly Queue<string> _ReadAheadQueue = new Queue<string>();
        private bool _IsEnabled = true;
        private bool _IsDisposed;

        /// <summary>
        /// Called for every line pulled from the stream, whether peeked or read, including the null
        /// at end of stream. It is not called for lines served from the queue.
        /// </summary>
        public Action<string> OnReadLine;

        public ReadAheadStreamReader(StreamReader reader)
        {
            _Reader = reader ?? throw new ArgumentNullException(nameof(reader));
        }

        /// <summary>
        ///   Disables (or interrupts) this reader, so that further reads from the stream return <c>null</c>.
        /// </summary>
        public void Disable() {
            _IsEnabled = false;
        }

        /// <summary>
        /// Queued lines come first. doForceStream skips them and reads the next stream line,
        /// leaving the queue intact for later calls.
        /// </summary>
        public string ReadLine(bool doForceStream = false) {
            if (_IsDisposed) {
                throw new ObjectDisposedException(nameof(_Reader));
            }

            if (!doForceStream && _ReadAheadQueue.Count > 0) {
                return _ReadAheadQueue.Dequeue();
            }

            return ReadLineFromStream();
        }

        /// <summary>
        /// Repeated peeks return the same queued line without reading further. A null, at end of
        /// stream or while disabled, is not queued.
        /// </summary>
        public string PeekLine() {
            if (_IsDisposed) {
                throw new ObjectDisposedException(nameof(_Reader));
            }

            if (_ReadAheadQueue.Count > 0) {
                return _ReadAheadQueue.Peek();
            }

            var queuedLine = ReadLineFromStream();
            if (queuedLine != null) {
                _ReadAheadQueue.Enqueue(queuedLine);
            }

            return queuedLine;
        }

        /// <summary>
        /// Closes the wrapped reader without marking this object disposed.
        /// </summary>
        public void Close() {
            if (_IsDisposed) {
                throw new ObjectDisposedException(nameof(_Reader));
            }

            _Reader.Close();
        }

        private string ReadLineFromStream() {
            if (!_IsEnabled) {
                return null;
            }

            var line = _Reader.ReadLine();
            OnReadLine?.Invoke(line);
            // The flag is checked again after the callback, so a handler that calls Disable makes
            // this line come back as null.
            return _IsEnabled ? line : null;
        }

        /// <summary>
        /// A second call does nothing. The wrapped reader is disposed as well, and any later read,
        /// peek or close throws.
        /// </summary>
        public void Dispose() {
            if (_IsDisposed) {
                return;
            }

            _IsDisposed = true;

            _Reader?.Dispose();
        }
    }
}
