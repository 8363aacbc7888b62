// Stand-in for the UClassLibrary library: PhaseProgressNotifier, a phase's 0..100 progress
// mapped onto a range of the global progress (see README).
namespace UClassLibrary
{
    public delegate void GlobalProgressEventHandler(string phaseId, uint globalProgress);

    public class PhaseProgressNotifier
    {
        private readonly object m_lock = new object();
        private ulong m_phaseProgress;

        public PhaseProgressNotifier(string phaseId, uint start, uint end)
        {
            PhaseId = phaseId;
            Start = start;
            End = end;
        }

        public event GlobalProgressEventHandler GlobalProgress;

        public string PhaseId { get; private set; }

        public uint Start { get; private set; }

        public uint End { get; private set; }

        /// <summary>
        /// 0..100 within the phase; every set raises GlobalProgress with
        /// Start + (End - Start) * PhaseProgress / 100.
        /// </summary>
        public ulong PhaseProgress
        {
            get { lock (m_lock) { return m_phaseProgress; } }
            set
            {
                uint global;
                lock (m_lock)
                {
                    m_phaseProgress = value > 100 ? 100 : value;
                    global = GlobalValue(m_phaseProgress);
                }

                GlobalProgressEventHandler handler = GlobalProgress;
                if (handler != null)
                    handler(PhaseId, global);
            }
        }

        private uint GlobalValue(ulong phase)
        {
            if (End <= Start)
                return End;

            ulong global = Start + (End - Start) * phase / 100;
            return global > End ? End : (uint)global;
        }
    }
}
