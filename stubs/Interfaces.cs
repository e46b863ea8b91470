// Stand-in for the DCI host framework: the interfaces and the enum that the module uses.
namespace vs.com.dalbero.gdsbg.easbu.dci.ped.itf
{
    public interface IDCIConfiguration
    {
        /// <summary>
        /// A Dictionary&lt;string, object&gt; of the module's settings.
        /// </summary>
        object GlobalParamMap { get; }
    }
}

namespace vs.com.dalbero.easbg.easbu.dci.ped.itf
{
    public interface IDCILog
    {
        void write(int iLogLevel, string sMsg, object oValue);
    }

    public interface IDCITask
    {
        /// <summary>
        /// null for the root task.
        /// </summary>
        IDCITask ParentApplication { get; }
        void stop();
    }

    public enum DCILogLevel
    {
        DEBUG = 1, INFO, NOTICE, WARNING, ERROR
    }
}
