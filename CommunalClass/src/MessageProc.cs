/*
 * Base class that sends messages to noticeEvent subscribers, to LogsRecord, or to both, tagged by
 * default with the runtime class name. As a MarshalByRefObject it can be reached through a proxy
 * across application domains, and the null lease below keeps that proxy from expiring.
 */
using System;

namespace CommunalClass
{
    public class MessageProc : MarshalByRefObject
    {
        public override object InitializeLifetimeService()
        {
            return null;
        }

        /// <summary>
        /// 指定消息类型是当前类名
        /// </summary>
        protected virtual string msgType()
        {
            return this.GetType().Name;
        }

        /// <summary>
        /// 指示显示消息的事件采用 myNoticeEvent 委托。把需要实现该功能的类事件（event）指定就可以了
        /// </summary>
        public event myNoticeEvent noticeEvent;

        /// <summary>
        /// 常规显示消息
        /// </summary>
        protected void msg(string mg)
        {
            // The handler starts asynchronously through BeginInvoke without EndInvoke. SubEvent
            // checks subscribers again because they may detach before it runs.
            if (noticeEvent != null)
            {
                myNoticeEvent handler = new myNoticeEvent(SubEvent);
                handler.BeginInvoke(msgType(), mg, null, null);
            }
        }

        /// <summary>
        /// 消息事件异步调用
        /// </summary>
        private void SubEvent(string type, string mg)
        {
            if (noticeEvent != null)
            {
                noticeEvent(type, mg);
            }
        }

        /// <summary>
        /// 自定义类型显示消息
        /// </summary>
        protected void msg(string type, string mg)
        {
            // Unlike msg(mg), this runs subscribers synchronously on the caller's thread and
            // passes the caller's own type.
            if (noticeEvent != null) noticeEvent(type, mg);
        }

        /// <summary>
        /// 编辑器交互信息，或者写log，或者不输出
        /// </summary>
        protected void Show(string type, string content, DebugType debugType = DebugType.LogOnly)
        {
            switch (debugType)
            {
                // The message path drops the type argument and uses msgType() instead. DebugType
                // values other than these three output nothing.
                case DebugType.MsgOnly:
                    msg(content);
                    break;

                case DebugType.LogOnly:
                    LogsRecord.write(type, content);
                    break;

                case DebugType.Both:
                    msg(content);
                    LogsRecord.write(type, content);
                    break;
            }
        }

        /// <summary>
        /// 编辑器交互信息，或者写log，或者不输出
        /// </summary>
        protected void Show(string content, DebugType debugType = DebugType.LogOnly)
        {
            // The type defaults to "Error".
            Show("Error", content, debugType);
        }

        public delegate void myNoticeEvent(string type, string mg);
    }
}
