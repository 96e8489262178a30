using System;

namespace CommunalClass
{
    public class IPConvert
    {
        /// <summary>
        /// Describes one address range and its place name, and the long bounds can hold the values
        /// IP2long returns.
        /// </summary>
        [Serializable]
        public class IPDetailsClass
        {
            public long IPStart;//IP的起始值
            public long IPEnd;//IP的结束值
            public string location;//该IP段对应的归属地
        }

        /// <summary>
        /// IP地址转无符号int
        /// </summary>
        /// <param name="ip">ip</param>
        /// <returns>ip对应的int值</returns>
        public static uint IP2Int(string ip)
        {
            var items = ip.Split('.');
            if (items.Length != 4)
                return 0;
            // byte.Parse is not inside a try block, so a non-numeric octet or one above 255 throws
            // instead of returning 0.
            var bytes = new[]
            {
                byte.Parse(items[0]),
                byte.Parse(items[1]),
                byte.Parse(items[2]),
                byte.Parse(items[3])
            };
            return BitConverter.ToUInt32(bytes, 0);
        }

        /// <summary>
        /// IP校验
        /// </summary>
        /// <param name="ip">待验证的IP</param>
        /// <returns>是否是合法IP</returns>
        public static bool IsCorrenctIP(string ip)
        {
            // Each octet is 0-255: one or two digits, 100-199, 200-249 or 250-255. A two-digit
            // octet may have a leading zero, such as 01.
            string num = "(\\d{1,2}|1\\d\\d|2[0-4]\\d|25[0-5])";
            string regStr = "^" + num + "\\." + num + "\\." + num + "\\." + num + "$";
            if(System.Text.RegularExpressions.Regex.IsMatch(ip, regStr))
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// 无符号int转IP
        /// </summary>
        /// <param name="value">int value</param>
        /// <returns>converted IP</returns>
        public static string Int2IP(uint value)
        {
            try
            {
                byte[] temp = BitConverter.GetBytes(value);
                return temp[0] + "." + temp[1] + "." + temp[2] + "." + temp[3];
            }
            catch
            {
                return "0.0.0.0";
            }
        }

        /// <summary>
        /// ip转成0x格式
        /// </summary>
        /// <param name="ip">待转IP</param>
        /// <returns>转后的结果</returns>
        public static long IP2long(string ip)
        {
            try
            {
                string[] ips = ip.Split('.');

                if (ips.Length != 4)
                    return 0;

                long value = long.Parse(ips[3]);
                value = value + long.Parse(ips[2]) * 256;
                value = value + long.Parse(ips[1]) * 256 * 256;
                value = value + long.Parse(ips[0]) * 256 * 256 * 256;

                return value;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// IP 0x格式转IP格式
        /// </summary>
        /// <param name="ip">待转IP</param>
        /// <returns>转后的结果</returns>
        public static string long2IP(long ip)
        {
            //第一段
            string[] ipEach = new string[4];
            ipEach[0] = Convert.ToString(ip / (256 * 256 * 256));
            ip = ip % (256 * 256 * 256);

            //第二段
            ipEach[1] = Convert.ToString(ip / (256 * 256));
            ip = ip % (256 * 256);

            //第三段
            ipEach[2] = Convert.ToString(ip / (256));
            ip = ip % (256);

            //第四段
            ipEach[3] = Convert.ToString(ip);
            string retStr = String.Join(".", ipEach);
            return retStr;
        }

        /// <summary>
        /// 域名转IP
        /// </summary>
        /// <param name="domain">ip domain</param>
        /// <returns>转后的结果</returns>
        public static string Domain2IP(string domain)
        {
            try
            {
                return System.Net.Dns.GetHostEntry(domain).AddressList[0].ToString();
            }
            catch
            {
                return "0.0.0.0";
            }
        }
    }
}
