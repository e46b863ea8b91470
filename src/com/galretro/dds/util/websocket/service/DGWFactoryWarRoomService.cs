/*
 * Streams simulated factory readings to each WebSocket client about once a second. The first
 * message from a client starts a background loop, and later messages only change the filters the
 * loop reads. On each pass the loop walks a fixed table of machine and sensor entries and gives
 * each an event type. It works out a value from each entry's type and change mode, keeping running
 * totals per entry. It then sends the kept rows to the client as one JSON-serialized table. The
 * loop ends when the connection closes.
 */
using System;
using System.Net;
using System.Data;
using System.Globalization;
using WebSocketSharp;
using WebSocketSharp.Server;
using vs.com.galretro.dds.util.websocket.util;
using vs.com.dalbero.quabenex.telrerel.dci.ped.helper;

namespace vs.com.galretro.dds.util.websocket.service
{
    /// <summary>
    /// One instance holds the totals, toggles, filters and push task for the session it serves, so
    /// these fields are never shared between connections.
    /// </summary>
    public class DGWFactoryWarRoomService :
        WebSocketBehavior
    {
        #region Properties

        /// <summary>
        /// Running INTEGER totals for INCREMENT and DECREMENT entries, keyed by "obj.tag". Each is
        /// seeded from the entry's value the first time that entry is computed.
        /// </summary>
        private System.Collections.Generic.Dictionary<string, int> dicsiValues;
        /// <summary>
        /// Float counterpart of dicsiValues, used by FLOAT entries with INCREMENT or DECREMENT
        /// mode.
        /// </summary>
        private System.Collections.Generic.Dictionary<string, float> dicsfValues;
        /// <summary>
        /// Toggled at the start of each pass; the push loop is its only writer.
        /// </summary>
        private bool m_IsErrorOnOff;
        private bool m_IsWarningOnOff;
        /// <summary>
        /// Last remote endpoint seen by OnMessage, used only in debug output.
        /// </summary>
        private IPEndPoint m_ipepClient;
        /// <summary>
        /// Written by OnClose and read by the push task on another thread; volatile makes the loop
        /// see the stop request on its next check.
        /// </summary>
        private volatile bool m_IsStopped;
        /// <summary>
        /// Fixed list of anonymous entries built in the constructor, read through dynamic binding
        /// in the loop.
        /// </summary>
        object[] m_aaoDS;
        /// <summary>
        /// Created on the first pass and cleared on every later pass, so each send holds only that
        /// pass's rows.
        /// </summary>
        DataTable m_tbRep;
        /// <summary>
        /// Null until the first message; once set, it stops further messages from starting a second
        /// loop.
        /// </summary>
        System.Threading.Tasks.Task m_tkPush;

        /// <summary>
        /// Substring filter on an entry's obj; null or empty means no filter.
        /// </summary>
        string m_sEventObj;
        /// <summary>
        /// Allowed event type numbers, matched against the enum's integer values; null means every
        /// type passes.
        /// </summary>
        int[] m_aiAllowType;

        #endregion

        #region Override Method

        /// <summary>
        /// Only logs, and only in debug mode; it does not stop the push loop.
        /// </summary>
        protected override void OnError(ErrorEventArgs e)
        {
            if (DDSHelper.IsDebug)
                Console.WriteLine("DGWFactoryWarRoomService.OnError(): client = {0}, EXP={1}\n{2}",
                   m_ipepClient, e.Exception?.Message, e.Exception?.StackTrace);
        }

        protected override void OnClose(CloseEventArgs e)
        {
            // The loop checks this flag at the top of each pass, so up to one more pass, with its
            // send, can run after close.
            m_IsStopped = true;
            if (DDSHelper.IsDebug) Console.WriteLine("DGWFactoryWarRoomService.OnClose(): client = {0}",
                m_ipepClient);
        }

        protected override void OnMessage(MessageEventArgs e)
        {
            // Refreshed on every message so debug logs show the current client.
            m_ipepClient = base.Context.UserEndPoint;

            JsonHelper ojsHelper = JsonHelper.getInstance();
            string sMessage = e.Data;
            // The JSON message becomes a DataRow whose table columns are its keys, which is why
            // the filters below test Columns.Contains.
            DataRow drJSON = ojsHelper.Deserialize<DataRow>(sMessage);

            // "0,2" becomes [0, 2], allowing ERROR and INFO. A part that is not an integer makes
            // int.Parse throw before the loop starts. A message without the key sets the filter
            // back to null.
            this.m_aiAllowType = drJSON.Table.Columns.Contains("event_type") ? 
                Array.ConvertAll(drJSON["event_type"].ToString().Split(','), new Converter<string, int>(int.Parse)) : null;

            // A message without this key removes the object filter for the passes that follow.
            this.m_sEventObj = drJSON.Table.Columns.Contains("event_object") ? 
                drJSON["event_object"].ToString() : null;

            // The push loop runs on a task of its own, started by the first message, so OnMessage
            // returns and a later message only changes the filters that the loop reads. The totals
            // and toggles stay with the one loop.
            if (m_tkPush != null)
                return;

            // LongRunning asks the scheduler for a dedicated thread, since this loop blocks with
            // Sleep for the life of the connection.
            m_tkPush = System.Threading.Tasks.Task.Factory.StartNew(() =>
            {
                // m_tbRep, the toggles and the totals are touched only inside this loop.
                while (!m_IsStopped)
                {
                    #region Initiate Result Table

                    if (m_tbRep == null)
                    {
                        // Columns: type holds the event type, tag holds "obj.tag", and value holds
                        // an int, float or string depending on the entry.
                        m_tbRep = new DataTable("Result");
                        m_tbRep.Columns.Add(new DataColumn("type", Type.GetType("System.Int16")));
                        m_tbRep.Columns.Add(new DataColumn("tag", Type.GetType("System.String")));
                        m_tbRep.Columns.Add(new DataColumn("value", Type.GetType("System.Object")));
                    }
                    else
                        m_tbRep.Clear();

                    #endregion

                    // The error flag flips every pass and the warning flag every second pass, so the
                    // is_random entries cycle through ERROR, WARNING, ERROR and INFO, ERROR winning
                    // when both are set.
                    m_IsErrorOnOff = !m_IsErrorOnOff;
                    if (!m_IsErrorOnOff)
                        m_IsWarningOnOff = !m_IsWarningOnOff;
                    // Entries are visited in constructor order, so rows in each message keep that
                    // order.
                    foreach (dynamic aoEach in m_aaoDS)
                    {
                        DataRow drEach = m_tbRep.NewRow();
                        // filter specified event object first
                        if (!string.IsNullOrEmpty(m_sEventObj) && aoEach.obj.IndexOf(m_sEventObj) == -1)
                            continue;

                        // This caption is also the key into the running-total dictionaries, so two
                        // entries with the same obj and tag would share one total.
                        string sCaption = aoEach.obj + "." + aoEach.tag;
                        drEach["tag"] = sCaption;

                        DGWFactoryWarRoomService_EventType etEach = DGWFactoryWarRoomService_EventType.INFO;
                        bool bIsError = false, bIsWarning = false;
                        // Only entries with is_random set can become ERROR or WARNING; every other
                        // entry is always INFO.
                        if (this.m_IsErrorOnOff && aoEach.is_random)
                            bIsError = true;

                        if (this.m_IsWarningOnOff && aoEach.is_random)
                            bIsWarning = true;

                        if (bIsError)
                            etEach = DGWFactoryWarRoomService_EventType.ERROR;
                        else if (bIsWarning)
                            etEach = DGWFactoryWarRoomService_EventType.WARNING;

                        // filter specified event type secondly
                        if (m_aiAllowType != null && 
                            !Array.Exists<int>(m_aiAllowType, x => x == (int)etEach))
                            continue;

                        // Set only after the type filter passes, so rows that are dropped never
                        // reach the table.
                        drEach["type"] = etEach;

                        // Matches on the enum stored in each anonymous entry.
                        switch (aoEach.type)
                        {
                            case DGWFactoryWarRoomService_ValueType.INTEGER:
                                int newValue = -1;
                                // On ERROR or WARNING the value cell is never assigned, so the row
                                // goes out with no value.
                                if (!bIsError && !bIsWarning)
                                {
                                    switch (aoEach.value_change_mode)
                                    {
                                        case DGWFactoryWarRoomService_ValueChangeMode.INCREMENT:
                                            if (!this.dicsiValues.ContainsKey(sCaption))
                                            { this.dicsiValues.Add(sCaption, int.Parse(aoEach.value)); } // init data
                                            // Entry FA_Resource001 with value "1000" is seeded to
                                            // 1000, so the first pass sends 1001 and the next
                                            // sends 1002. A pass that filters the entry out does
                                            // not advance it.
                                            newValue = this.dicsiValues[sCaption] + 1;
                                            this.dicsiValues[sCaption] = newValue;
                                            break;
                                        case DGWFactoryWarRoomService_ValueChangeMode.DECREMENT:
                                            if (!this.dicsiValues.ContainsKey(sCaption))
                                            { this.dicsiValues.Add(sCaption, int.Parse(aoEach.value)); }  // init data
                                            newValue = this.dicsiValues[sCaption] - 1;
                                            this.dicsiValues[sCaption] = newValue;
                                            break;
                                        case DGWFactoryWarRoomService_ValueChangeMode.RANGE:
                                            // Random.Next(0, 20) returns 0 to 19, so "120" yields
                                            // 120 to 139. Nothing is stored, so RANGE values do
                                            // not drift.
                                            newValue = int.Parse(aoEach.value) + m_rad.Next(0, 20);
                                            break;
                                    }
                                    drEach["value"] = newValue;
                                }
                                break;
                            case DGWFactoryWarRoomService_ValueType.FLOAT:
                                float newfValue = -1;
                                // Same flow as the INTEGER case, but the state lives in
                                // dicsfValues.
                                if (!bIsError && !bIsWarning)
                                {
                                    switch (aoEach.value_change_mode)
                                    {
                                        case DGWFactoryWarRoomService_ValueChangeMode.INCREMENT:
                                            // InvariantCulture keeps "30.5" parsed with a dot
                                            // decimal separator whatever the server locale is.
                                            if (!this.dicsfValues.ContainsKey(sCaption))
                                            { this.dicsfValues.Add(sCaption, float.Parse(aoEach.value, CultureInfo.InvariantCulture)); }  // init data
                                            newfValue = this.dicsfValues[sCaption] + 1;
                                            this.dicsfValues[sCaption] = newfValue;
                                            break;
                                        case DGWFactoryWarRoomService_ValueChangeMode.DECREMENT:
                                            if (!this.dicsfValues.ContainsKey(sCaption))
                                            { this.dicsfValues.Add(sCaption, float.Parse(aoEach.value, CultureInfo.InvariantCulture)); } // init data
                                            newfValue = this.dicsfValues[sCaption] - 1;
                                            this.dicsfValues[sCaption] = newfValue;
                                            break;
                                        case DGWFactoryWarRoomService_ValueChangeMode.RANGE:
                                            // "30.5" gives 30.5 to 49.5 in whole steps, since the
                                            // random offset is an integer.
                                            newfValue = float.Parse(aoEach.value, CultureInfo.InvariantCulture) + m_rad.Next(0, 20);
                                            break;
                                    }
                                    drEach["value"] = newfValue;
                                }
                                break;
                            case DGWFactoryWarRoomService_ValueType.STRING:
                                // String entries carry their fixed text on INFO and an empty
                                // string on ERROR or WARNING.
                                drEach["value"] = (bIsError || bIsWarning) ? string.Empty : aoEach.value;
                                break;
                        }

                        // Reached only by entries that passed both filters.
                        m_tbRep.Rows.Add(drEach);
                    }

                    // Prepare send datas
                    string strMessage = ojsHelper.Serialize(m_tbRep);

                    // Send message to client
                    Send(strMessage);

                    // Sets the pace of about one message per second, plus the time the pass itself
                    // takes.
                    System.Threading.Thread.Sleep(1000);
                }
            }, System.Threading.Tasks.TaskCreationOptions.LongRunning);
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Assigned once in the constructor and used only from the push task.
        /// </summary>
        System.Random m_rad;

        /// <summary>
        /// Sets up the per-session state before any message arrives; the push loop starts later, in
        /// OnMessage.
        /// </summary>
        public DGWFactoryWarRoomService()
        {
            this.dicsiValues = new System.Collections.Generic.Dictionary<string, int>();
            this.dicsfValues = new System.Collections.Generic.Dictionary<string, float>();
            
            m_IsErrorOnOff = false;
            m_IsWarningOnOff = false;
            m_IsStopped = false;

            // Each entry has obj, tag, type, value (always a string, parsed per type), is_random
            // and value_change_mode. Only MU-145 thermo1 and pressure1 have is_random set.
            m_aaoDS = new object[]{
                // factory energy
                new { obj = "FA_Resource001", tag = "用電量",
                    type = DGWFactoryWarRoomService_ValueType.INTEGER, value = "1000", is_random = false, value_change_mode = DGWFactoryWarRoomService_ValueChangeMode.INCREMENT},
                new { obj = "FA_Resource001", tag = "用水量",
                    type = DGWFactoryWarRoomService_ValueType.INTEGER, value = "1000", is_random = false, value_change_mode = DGWFactoryWarRoomService_ValueChangeMode.INCREMENT},
                // factory envirmonment
                new { obj = "FA_Envirmonment001", tag = "溫度", type = DGWFactoryWarRoomService_ValueType.FLOAT,
                    value = "30.5", is_random = false, value_change_mode = DGWFactoryWarRoomService_ValueChangeMode.RANGE},
                new { obj = "FA_Envirmonment001", tag = "濕度", type = DGWFactoryWarRoomService_ValueType.FLOAT,
                    value = "63", is_random = false, value_change_mode = DGWFactoryWarRoomService_ValueChangeMode.RANGE},
                new { obj = "FA_Envirmonment001", tag = "PM25", type = DGWFactoryWarRoomService_ValueType.FLOAT,
                    value = "119", is_random = false, value_change_mode = DGWFactoryWarRoomService_ValueChangeMode.RANGE},
                new { obj = "FA_Envirmonment001", tag = "CO2", type = DGWFactoryWarRoomService_ValueType.FLOAT,
                    value = "881", is_random = false, value_change_mode = DGWFactoryWarRoomService_ValueChangeMode.RANGE},
                // machine mu-145
                new { obj = "MU-145", tag = "thermo1", type = DGWFactoryWarRoomService_ValueType.INTEGER,
                    value = "120", is_random = true, value_change_mode = DGWFactoryWarRoomService_ValueChangeMode.RANGE},
                new { obj = "MU-145", tag = "thermo2", type = DGWFactoryWarRoomService_ValueType.INTEGER,
                    value = "25", is_random = false, value_change_mode = DGWFactoryWarRoomService_ValueChangeMode.RANGE},
                new { obj = "MU-145", tag = "pressure1", type = DGWFactoryWarRoomService_ValueType.FLOAT,
                    value = "1000.25", is_random = true, value_change_mode = DGWFactoryWarRoomService_ValueChangeMode.RANGE},
                new { obj = "MU-145", tag = "round1", type = DGWFactoryWarRoomService_ValueType.INTEGER,
                    value = "5400", is_random = false, value_change_mode = DGWFactoryWarRoomService_ValueChangeMode.RANGE},
                new { obj = "MU-145", tag = "mode", type = DGWFactoryWarRoomService_ValueType.STRING,
                    value = "basic", is_random = false, value_change_mode = DGWFactoryWarRoomService_ValueChangeMode.RANGE},
                // machine mu-233
                new { obj = "MU-233", tag = "thermo1", type = DGWFactoryWarRoomService_ValueType.INTEGER,
                    value = "200", is_random = false, value_change_mode = DGWFactoryWarRoomService_ValueChangeMode.RANGE},
                new { obj = "MU-233", tag = "thermo2", type = DGWFactoryWarRoomService_ValueType.INTEGER,
                    value = "30", is_random = false, value_change_mode = DGWFactoryWarRoomService_ValueChangeMode.RANGE},
                new { obj = "MU-233", tag = "pressure1", type = DGWFactoryWarRoomService_ValueType.FLOAT,
                    value = "1500.5", is_random = false, value_change_mode = DGWFactoryWarRoomService_ValueChangeMode.RANGE},
                new { obj = "MU-233", tag = "round1", type = DGWFactoryWarRoomService_ValueType.INTEGER,
                    value = "7200", is_random = false, value_change_mode = DGWFactoryWarRoomService_ValueChangeMode.RANGE},
                new { obj = "MU-233", tag = "mode", type = DGWFactoryWarRoomService_ValueType.STRING,
                    value = "fullspeed", is_random = false, value_change_mode = DGWFactoryWarRoomService_ValueChangeMode.RANGE},
                // machine da-100
                new { obj = "DA-100", tag = "gap1", type = DGWFactoryWarRoomService_ValueType.FLOAT,
                    value = "13.5", is_random = false, value_change_mode = DGWFactoryWarRoomService_ValueChangeMode.RANGE},
                new { obj = "DA-100", tag = "round1", type = DGWFactoryWarRoomService_ValueType.INTEGER,
                    value = "500", is_random = false, value_change_mode = DGWFactoryWarRoomService_ValueChangeMode.RANGE},
                new { obj = "DA-100", tag = "mode", type = DGWFactoryWarRoomService_ValueType.STRING,
                    value = "normal", is_random = false, value_change_mode = DGWFactoryWarRoomService_ValueChangeMode.RANGE}                           
            };

            // Created after the entry list; the first use is inside the loop, which starts only
            // after construction.
            m_rad = new Random();
        }

        /// <summary>
        /// Chooses how an entry's value string is parsed and emitted.
        /// </summary>
        public enum DGWFactoryWarRoomService_ValueType
        { 
            INTEGER, FLOAT, STRING
        }

        /// <summary>
        /// INCREMENT and DECREMENT step a stored total by 1 on each pass; RANGE adds a fresh random
        /// offset to the fixed base.
        /// </summary>
        public enum DGWFactoryWarRoomService_ValueChangeMode
        {
            INCREMENT, DECREMENT, RANGE
        }

        /// <summary>
        /// Declared order sets the numbers clients send in event_type: ERROR 0, WARNING 1, INFO 2,
        /// DEBUG 3.
        /// </summary>
        public enum DGWFactoryWarRoomService_EventType{ ERROR, WARNING, INFO, DEBUG            }

        #endregion
    }
}
