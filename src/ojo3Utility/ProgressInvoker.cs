using System;

namespace ojo3Utility.Global {
    /// <summary>
    /// Hands each progress message of its owner on to whoever subscribes to ProgressChanged.
    /// </summary>
    public class ProgressInvoker {

        #region Events

        public event EventHandler<ProgressEventArgs> ProgressChanged;
        #endregion


        #region Constructors

        /// <param name="source">The source file of the owner that raises the messages.</param>
        public ProgressInvoker(string source) { }
        #endregion


        #region Methods

        public void OnProgressChanged(ProgressEventArgs e) {
            ProgressChanged?.Invoke(this, e);
        }
        #endregion
    }
}
