// Stand-in for the DCI host framework: the host's side of the configuration and the log, which
// the example and the tests share.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using Newtonsoft.Json.Linq;
using vs.com.dalbero.easbg.easbu.dci.ped.itf;
using vs.com.dalbero.gdsbg.easbu.dci.ped.itf;

namespace vs.com.dalbero.easbg.easbu.dci.ped.impl
{
    /// <summary>
    /// Loads GlobalParamMap from a JSON object: each string property as its string, each array of
    /// objects as a DataTable with a column for each property.
    /// </summary>
    public class DCIJsonConfiguration : IDCIConfiguration
    {
        private Dictionary<string, object> m_dicParams = new Dictionary<string, object>();

        public DCIJsonConfiguration(string sFileName)
        {
            foreach (JProperty jp in JObject.Parse(File.ReadAllText(sFileName)).Properties())
                m_dicParams[jp.Name] = jp.Value.Type == JTokenType.Array
                    ? (object)jp.Value.ToObject<DataTable>()
                    : jp.Value.ToString();
        }

        public object GlobalParamMap
        {
            get { return m_dicParams; }
        }
    }

    public class DCIConsoleLog : IDCILog
    {
        public void write(int iLogLevel, string sMsg, object oValue)
        {
            Console.WriteLine("[DCI log {0}] {1} {2}", iLogLevel, sMsg, oValue);
        }
    }
}
