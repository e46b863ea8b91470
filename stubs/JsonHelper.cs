// Stand-in for the DCI host framework's JSON helper, doing the work through Newtonsoft.Json.
using System.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace vs.com.dalbero.quabenex.telrerel.dci.ped.helper
{
    public class JsonHelper
    {
        private static readonly JsonHelper m_instance = new JsonHelper();

        public static JsonHelper getInstance()
        {
            return m_instance;
        }

        /// <summary>
        /// The module asks only for a DataRow, read from a JSON object with a column for each
        /// property.
        /// </summary>
        public T Deserialize<T>(string sJson)
        {
            return (T)(object)new JArray(JObject.Parse(sJson)).ToObject<DataTable>().Rows[0];
        }

        /// <summary>
        /// A DataTable becomes the JSON array of its rows.
        /// </summary>
        public string Serialize(object oValue)
        {
            return JsonConvert.SerializeObject(oValue);
        }
    }
}
