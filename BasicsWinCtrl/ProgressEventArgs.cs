using System;

namespace BasicsWinCtrl
{
    /// <summary>
    /// A status message, with an optional progress Value between Minimum and Maximum that the
    /// host form shows in its progress bar when UseProgressBar is set.
    /// </summary>
    public class ProgressEventArgs : EventArgs
    {
        #region Constructor
        public ProgressEventArgs(string Message)
            : this(Message, 0, 0)
        {
        }
        public ProgressEventArgs(string Message, int Minimum, int Maximum)
        {
            this.Message = Message;
            this.Minimum = Minimum;
            this.Maximum = Maximum;
            Value = Minimum;
        }
        #endregion Constructor

        #region Properties
        public string Message { get; set; }
        public int Minimum { get; set; }
        public int Maximum { get; set; }
        public int Value { get; set; }
        public bool UseProgressBar { get; set; }
        #endregion Properties
    }
}
