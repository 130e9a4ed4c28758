using System;

namespace ojo3Utility.Global {
    /// <summary>
    /// One progress report; a subscriber reads Completed to learn a job has finished.
    /// </summary>
    public class ProgressEventArgs : EventArgs {

        #region Properties

        public string Message { get; set; }

        public Exception Exception { get; set; }

        public bool Completed { get; set; }
        #endregion
    }
}
