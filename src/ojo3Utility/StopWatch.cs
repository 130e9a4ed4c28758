using System.Diagnostics;

namespace ojo3Utility.Common {
    /// <summary>
    /// Times one run at a time: Start begins it, Stop ends it and gives it back.
    /// </summary>
    public class StopWatch {

        #region Fields

        private static StopWatch _current;

        private readonly string _name;

        private readonly Stopwatch _stopwatch = Stopwatch.StartNew();
        #endregion


        #region Properties

        /// <summary>
        /// The elapsed time as text, followed by the run's name.
        /// </summary>
        public string Display => $"{_stopwatch.Elapsed:hh\\:mm\\:ss\\.fff} ({_name})";
        #endregion


        #region Constructors

        private StopWatch(string name) {
            _name = name;
        }
        #endregion


        #region Methods

        public static void Start(string name) {
            _current = new StopWatch(name);
        }

        public static StopWatch Stop() {
            _current._stopwatch.Stop();
            return _current;
        }
        #endregion
    }
}
