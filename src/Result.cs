/*
 * Carries the outcome of a server call: an integer status code, a message, and optional payloads
 * as a string dictionary, an arbitrary object or a dynamic value. Callers compare Status against
 * the static OK, FAIL and ERROR codes.
 */
using System.Collections.Generic;
namespace USBShareSDKFAQG
{
    public class Result
    {
        /// <summary>
        /// These are mutable static fields, so assigning to one changes the code every caller
        /// compares against.
        /// </summary>
        public static int OK = 0;
        public static int FAIL = 1;
        public static int ERROR = 2;

        /// <summary>
        /// A new Result starts as OK with an empty message. Callers that expect failure must set
        /// the status themselves.
        /// </summary>
        protected int m_status = OK;
        protected string m_message = "";
        protected object m_obj;
        /// <summary>
        /// This dictionary is created with the instance and has no setter. Callers fill it through
        /// Data.Add, which throws on a repeated key.
        /// </summary>
        protected Dictionary<string, string> m_data = new Dictionary<string, string>();

        /// <summary>
        /// Holds a parsed response whose shape is not fixed, so members are only resolved at run
        /// time.
        /// </summary>
        public dynamic dynamicVal;

        public Result() { }

        public Result(int _status, string _message)
        {
            m_status = _status;
            m_message = _message;
        }

        public int Status
        {
            set { m_status = value; }
            get
            {
                return m_status;
            }
        }

        public string Message
        {
            set { m_message = value; }
            get
            {
                return m_message;
            }
        }

        public object DataObj
        {
            set { m_obj = value; }
            get
            {
                return m_obj;
            }
        }

        public Dictionary<string, string> Data
        {
            get
            {
                return m_data;
            }
        }
    }
}
