// Stand-in for the DCI host framework: the base of a hosted module, and the heartbeat it sends.
using vs.com.dalbero.easbg.easbu.dci.ped.itf;
using vs.com.dalbero.gdsbg.easbu.dci.ped.itf;

namespace vs.com.dalbero.easbg.easbu.dci.ped.impl
{
    /// <summary>
    /// The host creates the module, calls init(), then start() on a thread of its own, and stop()
    /// at shutdown.
    /// </summary>
    public abstract class DCIApplicationBase : IDCITask
    {
        private IDCILog m_idcil;
        private volatile bool m_IsStopped = false;

        public DCIApplicationBase(IDCIConfiguration idcic, IDCILog idcil)
        {
            m_idcil = idcil;
        }

        public IDCITask ParentApplication { get; }

        public bool IsStopped
        {
            get { return m_IsStopped; }
        }

        public bool IsTaskDisposing { get; set; }

        public virtual bool init()
        {
            return true;
        }

        public virtual bool start()
        {
            return true;
        }

        public virtual void stop()
        {
            m_IsStopped = true;
        }

        public void log(int iLogLevel, string sMsg)
        {
            m_idcil.write(iLogLevel, sMsg, null);
        }
    }

    public static class DCIProcessLife
    {
        /// <summary>
        /// The stand-in has no host process to report the heartbeat to.
        /// </summary>
        public static void onHeartBeating()
        {
        }
    }
}
