using Agent.Core.SystemStates;

namespace Agent.Core.Monitoring
{
    /// <summary>
    /// Holds the one system state the agent shares.
    /// </summary>
    public class SystemStateService
    {
        public static readonly SystemStateService Singleton = new SystemStateService();

        private readonly SystemState state = new SystemState();

        private SystemStateService()
        {
        }

        public SystemState GetCurrentState()
        {
            return state;
        }
    }

    public class SysMonWorker
    {
        public static readonly SysMonWorker Instance = new SysMonWorker();

        private SysMonWorker()
        {
        }

        /// <summary>
        /// Tells the subscribers of the current state.
        /// </summary>
        public void GetSystemState()
        {
            SystemStateService.Singleton.GetCurrentState().RaiseSystemStateChanged();
        }
    }
}
