using System;

namespace Communication.Common.Client
{
    public class ConnectProgressEventArgs : EventArgs
    {
        public ConnectStage Stage { get; }
        public int? CurrentStageCounter => _StageCounter;

        private readonly int? _StageCounter;

        /// <summary>
        /// Initializes a new instance of the <see cref="ConnectProgressEventArgs"/> class.
        /// </summary>
        public ConnectProgressEventArgs(ConnectStage stage)
        {
            Stage = stage;
            _StageCounter = null;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ConnectProgressEventArgs"/> class.
        /// </summary>
        public ConnectProgressEventArgs(ConnectStage stage, int counter)
        {
            Stage = stage;
            _StageCounter = counter;
        }
    }
}
