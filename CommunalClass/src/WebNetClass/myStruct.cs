/*
 * Serializable carriers for data exchanged between the front end and the back end: a type code
 * with a payload, three full tables with a timestamp, account report data, and a full table with
 * per-ID updates, deletions and additions. The file also holds a per-user session record and a
 * receive-state object for socket reads. Only the StateObject constructor has code; every other
 * class is public fields with defaults.
 */
using System;
using System.Data;
using System.IO;
using System.Timers;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.IO.Pipes;

namespace CommunalClass.WebNetClass
{
    public class myStruct
    {
        /// <summary>
        /// body share Function Data
        /// </summary>
        [Serializable]
        public class sendData
        {
            /// <summary>
            /// A type code paired with an object payload; the payload must itself be serializable
            /// for the whole object to serialize.
            /// </summary>
            public int type;
            public object content;
        }


        [Serializable] //socket full data
        public class sendWebData
        {
            /// <summary>
            /// Three slots are created on construction, and each stays null until the sender fills
            /// it.
            /// </summary>
            public DataTable[] fullData = new DataTable[3];

            #region 增量更新專用
            public ulong upTime = 0;
            #endregion
        }

        [Serializable]
        public class sendAccRejData //帳戶管理回報轉檔
        {
            public object fullData;
            public string ListId = "";
            /// <summary>
            /// Defaults to a full transfer; delIdList below carries the deleted IDs when it is not.
            /// </summary>
            public bool isFull = true;

            #region 增量更新專用
            public string delIdList = "";
            #endregion
        }

        /// <summary>
        /// Not marked Serializable, unlike its neighbours, and it holds the user's live Socket.
        /// </summary>
        public class userinfo
        {
            public string username;
            public Socket sock;
            public string userid;
            /// <summary>
            /// Set when the object is constructed, by the field initializer.
            /// </summary>
            public DateTime logTime = DateTime.Now; //登入時間
            public string session = "";
            public short limit = 0;
            public string listId = "";
            public string listUpdate = "";
            public bool isOpen1X2 = false;
        }

        /// <summary>
        /// 前台跟後台共用 送出的資訊
        /// </summary>
        [Serializable]
        public class StakeplaceIncrementalUpdate
        {
            /// <summary>
            /// 要更新此資訊。
            /// </summary>
            public bool flag = false;
            /// <summary>
            /// 完整檔。
            /// </summary>
            public DataTable FullDT = new DataTable();
            /// <summary>
            /// dataID,DangerStatus。
            /// </summary>
            public Dictionary<string, ModifyContent> UpdateDic = new Dictionary<string, ModifyContent>();
            /// <summary>
            /// dataID。
            /// </summary>
            public List<string> DeleteDic = new List<string>();
            /// <summary>
            /// dataID,完整一筆資訊Row的欄位值(ItemArray)。
            /// </summary>
            public Dictionary<string, object[]> AddDic = new Dictionary<string, object[]>();
            /// <summary>
            /// 三個risk初始化選項
            /// </summary>
            [Serializable]
            public class ModifyContent
            {
                /// <summary>
                /// Plain auto-properties; the class is Serializable so that it can travel inside
                /// UpdateDic.
                /// </summary>
                public string DangerStatus { get; set; }
                public string Operator1 { get; set; }
                public string Operator2 { get; set; }
            }
        }
    }
    public class StateObject
    {
        // Receive buffer.
        public byte[] buffer = null;
        // Client socket.
        public Socket workSocket = null;
        public Stream Datastream = new MemoryStream();
        public long residualSize = 0;
        public int packSize = 0;
        public int Cortrol = 0;
        // Create the state object.
        public StateObject(int bufferSize, Socket WorkSocket)
        {
            // The buffer length is fixed by the caller and is never resized here; Datastream
            // starts as an empty MemoryStream.
            buffer = new byte[bufferSize];
            workSocket = WorkSocket;
        }
    }

}
