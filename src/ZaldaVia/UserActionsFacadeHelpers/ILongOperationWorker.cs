using System;

namespace ZaldaVia.UserActionsFacadeHelpers {
    /// <summary>
    /// State of the selective operation worker.
    /// </summary>
    public enum SelectiveOperationWorkerState {
                                                  /// <summary>
                                                  /// No action. The worker accept the long action.
                                                  /// </summary>
                                                  Idle,
                                                  /// <summary>
                                                  /// Long Action is processed.
                                                  /// The worker is activelly processing a specific application.
                                                  /// No another action is accepted.
                                                  /// </summary>
                                                  Working,
                                                  /// <summary>
                                                  /// Action canceled due to waiting timeout.
                                                  /// Waiting before operation is started expires.
                                                  /// </summary>
                                                  Waiting
                                              };

    /// <summary>
    /// The work is passed as an Action, so it takes no arguments and returns nothing. Any result
    /// has to travel through captured state or the OperationWorkerEventArgs of LongTaskEnded.
    /// </summary>
    public interface ILongOperationWorker {
        /// <summary>
        /// Execute a long operation.
        /// </summary>
        void DoLongOperation(Action action);

        ///<summary>
        ///Event occurs when long operation begins
        ///</summary>
        event EventHandler<EventArgs> LongTaskStart;

        /// <summary>
        /// Event occurs when long operation ends (with result information)
        /// </summary>
        event EventHandler<OperationWorkerEventArgs> LongTaskEnded;

        event EventHandler<OperationOmmitedEventArgs> OperationOmmited;

        /// <summary>
        /// Only a getter is exposed, so callers can read the in-progress flag but never set it.
        /// </summary>
        bool LongOperationInProgress { get; }

        /// <summary>
        /// Unlike LongOperationInProgress, this flag and LogWhenAborted are settable by callers.
        /// </summary>
        bool EnableOperationOmmitedEvent { get; set; }

        bool LogWhenAborted { get; set; }
    }
}
