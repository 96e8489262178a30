/*
 * Polices connections per address. Callers report bad events with addRecord, which counts them per
 * address on a thread-pool thread and blacklists an address once a count reaches its limit;
 * checkIP answers whether an address may connect. Two timers drive this: one empties all counters
 * every bvCheckInterval milliseconds, so limits count events per interval, and the other removes
 * blacklist entries older than BlockTime hours every three minutes. All policy values, lists and
 * counters live in one detailsClass object that is loaded at construction and saved again after
 * each list or policy change. Each dictionary is locked on itself.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace DordaTec
{
    public class DenfencePro
    {
        /// <summary>
        /// Name under which the settings object is loaded and saved by
        /// CommunalClass.ObjectSaveClass.
        /// </summary>
        private const string dtcName = "NetSecure";

        /// <summary>
        /// Shared by both timers, the pool threads started by addRecord and the callers; its
        /// dictionaries also serve as their own locks.
        /// </summary>
        private detailsClass config;

        private System.Threading.Timer checkTimer;
        private System.Threading.Timer blockTimer;


        public DenfencePro()
        {
            // A missing or differently typed saved object falls back to the defaults below, with
            // policing disabled.
            object o = CommunalClass.ObjectSaveClass.getSaved(dtcName);
            if (o is detailsClass)
            {
                config = (detailsClass)o;
            }
            else
            {
                config = new detailsClass();
                config.Enabled = false;

                // Defaults: counters are emptied every 60 s, an address is blocked after 3 error
                // requests, 5 blank connections or 90 requests within one window, and blocks last
                // 12 hours.
                config.bvCheckInterval = 60000;
                config.bvErrorRequestTimes = 3;
                config.bvBlankConnections = 5;
                config.bvRequestMaxTimes = 90;
                config.BlockTime = 12;
            }

            //ip黑名单计时器
            blockTimer = new System.Threading.Timer(new System.Threading.TimerCallback(blockTimer_call), null, 180000, 180000);
            //分析计时器
            checkTimer = new System.Threading.Timer(new System.Threading.TimerCallback(checkTimer_call), null, config.bvCheckInterval, config.bvCheckInterval);
        }

        /// <summary>
        /// Replaces all limits and saves them; only the counter timer is restarted, so the new
        /// interval counts from now, while the three-minute expiry timer and existing blacklist
        /// entries are untouched. BlackTime is in hours, as compared in blockTimer_call.
        /// </summary>
        public void setPolicy(int bvCheckInterval, int bvErrorRequestTimes,
                            int bvBlankConnections, int bvRequestMaxTimes, int BlackTime)
        {
            config.BlockTime = BlackTime;
            config.bvCheckInterval = bvCheckInterval;
            checkTimer.Change(bvCheckInterval, bvCheckInterval);
            config.bvErrorRequestTimes = bvErrorRequestTimes;
            config.bvBlankConnections = bvBlankConnections;
            config.bvRequestMaxTimes = bvRequestMaxTimes;
            saveConfig();
        }

        /// <summary>
        /// Ends the current counting window by emptying the three counters, each under its own
        /// lock; these clears are not saved.
        /// </summary>
        private void checkTimer_call(object sender)
        {
            lock (config.ErrorRequestRecords)
            {
                config.ErrorRequestRecords.Clear();
            }

            lock (config.BlankConnectionRecords)
            {
                config.BlankConnectionRecords.Clear();
            }

            lock (config.RequestRecords)
            {
                config.RequestRecords.Clear();
            }
        }

        /// <summary>
        /// Drops blacklist entries older than BlockTime hours; with the 12-hour default and a
        /// three-minute period an address stays blocked between 12 hours and about 12 hours 3
        /// minutes. Removals are persisted only by the next saveConfig.
        /// </summary>
        private void blockTimer_call(object sender)
        {
            List<string> s;

            lock (config.Blacklist)
            {
                // Expired keys are gathered first and removed afterwards, because removing from a
                // Dictionary while enumerating its Keys throws.
                s = new List<string>(20);
                foreach (string ip in config.Blacklist.Keys)
                {
                    if (DateTime.Now.Subtract(config.Blacklist[ip]).TotalHours > config.BlockTime) s.Add(ip);
                }
                foreach (string ip in s)
                {
                    config.Blacklist.Remove(ip);
                }
                s.Clear();
            }
        }

        /// <summary>
        /// 增加和删除白名单
        /// </summary>
        /// <param name="ip"></param>
        /// <param name="isAdd"></param>
        internal void procWhiteList(string ip, bool isAdd)
        {
            // Adding an address already present keeps its first timestamp; removing an absent one
            // changes nothing; in both cases the config is saved once the lock is released.
            lock (config.WhiteList)
            {
                if (isAdd)
                {
                    if (config.WhiteList.ContainsKey(ip)) return;

                    config.WhiteList.Add(ip, DateTime.Now);
                }
                else
                {
                    if (config.WhiteList.ContainsKey(ip))
                        config.WhiteList.Remove(ip);
                }
            }

            saveConfig();
        }

        /// <summary>
        /// 添加日志信息
        /// type 1 错误请求计数器
        /// type 2 空请求计数器
        /// type 3 频繁请求计数器
        /// </summary>
        internal void addRecord(string ip, short type)
        {
            // While disabled, events are dropped rather than counted.
            if (!config.Enabled) return;

            // Counting runs on a pool thread so the caller never waits on the counter locks, which
            // means the count may land after this returns. The type travels boxed as a short and
            // is unboxed as a short.
            System.Threading.ThreadPool.QueueUserWorkItem(
                new System.Threading.WaitCallback(addRecordArgs),
                new object[2] { ip, type });
        }

        /// <summary>
        /// 添加日志记录
        /// </summary>
        /// <param name="o"></param>
        private void addRecordArgs(object o)
        {
            string ip = (string)((object[])o)[0];
            short type = (short)((object[])o)[1];

            string ip2 = "";
            try
            {
                ip2 = ip.Split(':')[0];
            }
            catch
            {
                return;
            }
            int p;
            // The block is added after the counter's lock is left, because saving takes every
            // list's lock.
            string reason = null;

            // Each case takes only its own counter's lock. With bvErrorRequestTimes 3: the first
            // event stores 1, the second stores 2, the third computes 3 >= 3 and sets a reason,
            // and the stored count stays 2 until the window is emptied. Types other than 1 to 3
            // match no case and are ignored.
            switch (type)
            {
                case 1:
                    lock (config.ErrorRequestRecords)
                    {
                        if (config.ErrorRequestRecords.ContainsKey(ip2))
                        {
                            p = config.ErrorRequestRecords[ip2] + 1;
                            if (p >= config.bvErrorRequestTimes)
                            {
                                reason = "Error requests too many times.";
                            }
                            else
                            {
                                config.ErrorRequestRecords[ip2] = p;
                            }
                        }
                        else
                            config.ErrorRequestRecords.Add(ip2, 1);
                    }
                    break;
                case 2:
                    lock (config.BlankConnectionRecords)
                    {
                        if (config.BlankConnectionRecords.ContainsKey(ip2))
                        {
                            p = config.BlankConnectionRecords[ip2] + 1;
                            if (p >= config.bvBlankConnections)
                            {
                                reason = "Too many blank connections.";
                            }
                            else
                            {
                                config.BlankConnectionRecords[ip2] = p;
                            }
                        }
                        else
                            config.BlankConnectionRecords.Add(ip2, 1);
                    }
                    break;
                case 3:
                    lock (config.RequestRecords)
                    {
                        // This counter is keyed by the address exactly as passed, port included,
                        // while a resulting block uses the stripped address.
                        if (config.RequestRecords.ContainsKey(ip))
                        {
                            p = config.RequestRecords[ip] + 1;
                            if (p >= config.bvRequestMaxTimes)
                            {
                                reason = "Requests is too frequently.";
                            }
                            else
                            {
                                config.RequestRecords[ip] = p;
                            }
                        }
                        else
                            config.RequestRecords.Add(ip, 1);
                    }
                    break;
            }
            // addBlackList returns early for an address already listed, so repeated triggers log
            // and save only once.
            if (reason != null) addBlackList(ip2, reason);
        }

        /// <summary>
        /// 检查IP是否被允许连接
        /// </summary>
        /// <param name="ip"></param>
        /// <returns>true表示允许,false表示禁止访问</returns>
        public bool checkIP(string ip)
        {
            // When policing is off every address is allowed, blacklisted ones included.
            if (!config.Enabled) return true;

            string ip2 = "";
            try
            {
                ip2 = ip.Split(':')[0];
            }
            catch
            {
                // A null address is denied.
                return false;
            }

            // The whitelist is checked first, so an address on both lists is allowed; each lookup
            // takes only that list's lock.
            lock (config.WhiteList)
                if (config.WhiteList.ContainsKey(ip2)) return true;
            lock (config.Blacklist)
                if (config.Blacklist.ContainsKey(ip2)) return false;
            return true;
        }

        /// <summary>
        /// Persists the whole config, current counters included, under dtcName.
        /// </summary>
        internal void saveConfig()
        {
            // Every list and counter is locked, always in this order, while it is serialised, and
            // no caller holds one of these locks when it saves.
            lock (config.Blacklist)
            lock (config.WhiteList)
            lock (config.ErrorRequestRecords)
            lock (config.BlankConnectionRecords)
            lock (config.RequestRecords)
                CommunalClass.ObjectSaveClass.save(config, dtcName);
        }

        /// <summary>
        /// One line per blocked address with the time it was added, or "No list" when empty.
        /// </summary>
        internal string getBlackList
        {
            get
            {
                if (config.Blacklist.Count == 0) return "No list";

                StringBuilder sb = new StringBuilder();
                lock (config.Blacklist)
                    foreach (string key in config.Blacklist.Keys)
                    {
                        sb.AppendLine(key + ", " + config.Blacklist[key].ToString());
                    }

                return sb.ToString();
            }
        }

        /// <summary>
        /// One line per whitelisted address with the time it was added, or "No list" when empty.
        /// </summary>
        internal string GetWhiteList
        {
            get
            {
                if (config.WhiteList.Count == 0) return "No list";

                StringBuilder sb = new StringBuilder();
                lock (config.WhiteList)
                    foreach (string key in config.WhiteList.Keys)
                    {
                        sb.AppendLine(key + ", " + config.WhiteList[key].ToString());
                    }

                return sb.ToString();
            }
        }

        /// <summary>
        /// 增加到black list
        /// </summary>
        /// <param name="ip"></param>
        /// <param name="reason"></param>
        internal void addBlackList(string ip, string reason)
        {
            // The check and the add share one lock, so two pool threads reaching a limit at once
            // add and log the address only once.
            lock (config.Blacklist)
            {
                if (config.Blacklist.ContainsKey(ip))
                {
                    return;
                }

                config.Blacklist.Add(ip, DateTime.Now);
                // The reason is appended straight after the address, with no separator.
                CommunalClass.LogsRecord.write("Blacklist", ip + reason);
            }
            // Saving happens outside this lock, since saveConfig takes every list's lock itself.
            saveConfig();
        }

        /// <summary>
        /// Unblocks an address before it expires; the config is saved even if the address was not
        /// listed.
        /// </summary>
        internal void delBlackIP(string ip)
        {
            lock (config.Blacklist)
            {
                if (config.Blacklist.ContainsKey(ip)) config.Blacklist.Remove(ip);
            }
            saveConfig();
        }

        /// <summary>
        /// Turning policing off leaves both timers running, so counters are still emptied and
        /// blocks still expire.
        /// </summary>
        internal bool EnabledFirewall
        {
            get { return config.Enabled; }
            set { config.Enabled = value; saveConfig(); }
        }
    }

    /// <summary>
    /// Serializable lets the whole object, counters and lists included, be serialised as one unit.
    /// </summary>
    [Serializable]
    class detailsClass
    {
        private bool enabled;
        /// <summary>
        /// 启用
        /// </summary>
        public bool Enabled
        {
            get { return enabled; }
            set { enabled = value; }
        }

        private int checkInterval;
        //错误请求记录检查时间间隔（毫秒）
        //每隔checkInterval就清一次记录，
        //在这个记录忠，相同IP出现的错误请求达到bvErrorRequestTimes次则加入黑名单
        //检查时间间隔
        public int bvCheckInterval
        {
            get { return checkInterval; }
            set { checkInterval = value; }
        }


        private int ErrorRequestTimes;
        //相同IP的错误请求的次数
        public int bvErrorRequestTimes
        {
            get { return ErrorRequestTimes; }
            set { ErrorRequestTimes = value; }
        }


        private int BlankConnections;
        //空连接的次数
        public int bvBlankConnections
        {
            get { return BlankConnections; }
            set { BlankConnections = value; }
        }


        /// <summary>
        /// Limit on counted requests from one address within one check interval.
        /// </summary>
        private int RequestTimes;
        public int bvRequestMaxTimes
        {
            get { return RequestTimes; }
            set { RequestTimes = value; }
        }

        /// <summary>
        /// Hours a blacklist entry lasts before blockTimer_call removes it.
        /// </summary>
        private int blockTime;

        public int BlockTime
        {
            get { return blockTime; }
            set { blockTime = value; }
        }

        /// <summary>
        /// Each maps an address to the time it was added.
        /// </summary>
        public Dictionary<string, DateTime> Blacklist = new Dictionary<string, DateTime>(100);
        public Dictionary<string, DateTime> WhiteList = new Dictionary<string, DateTime>(100);

        /// <summary>
        /// Per-address event counts for the current window, emptied by checkTimer_call.
        /// </summary>
        public Dictionary<string, int> ErrorRequestRecords = new Dictionary<string, int>(100);
        public Dictionary<string, int> BlankConnectionRecords = new Dictionary<string, int>(100);
        public Dictionary<string, int> RequestRecords = new Dictionary<string, int>(100);

        public detailsClass() { }
    }
}
