/*
 * Static string utilities: salted MD5 hex digests, lenient date parsing over several fixed en-US
 * patterns, builders that turn text or bytes into complete raw HTTP 200 or 302 responses, JSON
 * string quoting, random codes and a reversible XOR hex encoding. The response builders gzip the
 * body through zipClass.Compress, either when the caller asks or when the text is long enough.
 * Date parse failures are logged through LogsRecord before the exception is rethrown. The
 * toDateTimeNN pair are instance methods; every other member is static.
 */
using System;
using System.IO;
using System.Data;
using System.Text;
using System.Collections.Generic;
using System.Globalization; 

namespace CommunalClass
{
    public class stringCoding
    {
        #region MD5加密

        /// <summary>
        /// Prepended to the input before hashing, so a digest only matches digests computed with
        /// this same salt.
        /// </summary>
        private static string salt = "<MD5_SALT>";
        public static string GetMD5(string orgString)
        {
            System.Security.Cryptography.MD5CryptoServiceProvider md5CSP = new System.Security.Cryptography.MD5CryptoServiceProvider();
            // Encoding.Default depends on the runtime and system settings, so non-ASCII input can
            // give different bytes, and so different hashes, across machines; ASCII input is
            // unaffected.
            byte[] byteStr = System.Text.Encoding.Default.GetBytes(salt + orgString);
            byte[] hash = md5CSP.ComputeHash(byteStr);
            md5CSP.Clear();

            string str = "";
            for (int i = 0; i < hash.Length; i++)
            {
                // Each byte becomes two lowercase hex digits: 0x0a formats as "a" and is padded to
                // "0a". The 16-byte hash therefore yields a 32-character string.
                str = str + hash[i].ToString("x").PadLeft(2, '0');
            }
            return str;
        }

        #endregion //MD5加密

        #region 時間轉換
        /// <summary>
        /// 將字串批次時間轉換為Datetime
        /// </summary>
        public static DateTime toDateTime(object dateString)
        {
            DateTime newTime;
            // Tries the current culture's general parse first and falls back to the fixed-pattern
            // overload only if that fails. A null argument throws here on ToString, before the
            // null handling of the two-argument overload is reached.
            if (DateTime.TryParse(dateString.ToString(), out newTime))
            {
                return newTime;
            }
            else
            {
                return toDateTime(dateString, "M/d/yyyy HH:mm:ss");
            }
        }

        /// <summary>
        /// Same logic as toDateTime, but as an instance method. Its fallback goes to the instance
        /// overload, whose 12-hour pattern differs.
        /// </summary>
        public DateTime toDateTimeNN(object dateString)
        {
            DateTime newTime;
            if (DateTime.TryParse(dateString.ToString(), out newTime))
            {
                return newTime;
            }
            else
            {
                return toDateTimeNN(dateString, "M/d/yyyy HH:mm:ss");
            }
        }

        /// <summary>
        /// 將字串時間轉換為Datetime
        /// </summary>
        public static DateTime toDateTime(object dateString, string dateFormat)
        {
            // Null becomes an empty string, which matches no pattern and ends in the logged
            // FormatException below.
            string tempDatestr = dateString == null ? "" : dateString.ToString();
            try
            {
                DateTime newTime;
                // Patterns are tried in order: the caller's format, then month-first 12-hour with
                // AM/PM, then day-first 24-hour. With the default format, a value whose first
                // field is above 12, such as 25/3/..., fails the month-first patterns and is read
                // day-first. A value with both fields at 12 or less is always read month-first.
                if (DateTime.TryParseExact(tempDatestr, dateFormat, new CultureInfo("en-US"), DateTimeStyles.None, out newTime))
                {
                    return newTime;
                }
                else if (DateTime.TryParseExact(tempDatestr, "M/d/yyyy h:mm:ss tt", new CultureInfo("en-US"), DateTimeStyles.None, out newTime))
                {
                    return newTime;
                }
                else if (DateTime.TryParseExact(tempDatestr, "d/M/yyyy HH:mm:ss", new CultureInfo("en-US"), DateTimeStyles.None, out newTime))
                {
                    return newTime;
                }
                else
                {
                    // Last attempt: month-first with seven fractional-second digits. ParseExact
                    // throws if this also fails, and the catch below handles it.
                    return DateTime.ParseExact(tempDatestr, "M/d/yyyy HH:mm:ss.fffffff", new CultureInfo("en-US"));
                }
            }
            catch
            {
                // Every failure, whatever the exception type, is written with the raw text to the
                // ConvertDateTimeFailed daily log and then rethrown unchanged to the caller.
                LogsRecord.write("ConvertDateTimeFailed", "string: " + tempDatestr);
                throw;
            }
        }

        public DateTime toDateTimeNN(object dateString, string dateFormat)
        {
            string tempDatestr = dateString == null ? "" : dateString.ToString();
            try
            {
                DateTime newTime;
                // Differs from the static overload only in the second pattern, which uses hh
                // instead of h for the hour. The order of patterns and the logging on failure are
                // the same.
                if (DateTime.TryParseExact(tempDatestr, dateFormat, new CultureInfo("en-US"), DateTimeStyles.None, out newTime))
                {
                    return newTime;
                }
                else if (DateTime.TryParseExact(tempDatestr, "M/d/yyyy hh:mm:ss tt", new CultureInfo("en-US"), DateTimeStyles.None, out newTime))
                {
                    return newTime;
                }
                else if (DateTime.TryParseExact(tempDatestr, "d/M/yyyy HH:mm:ss", new CultureInfo("en-US"), DateTimeStyles.None, out newTime))
                {
                    return newTime;
                }
                else
                {
                    return DateTime.ParseExact(tempDatestr, "M/d/yyyy HH:mm:ss.fffffff", new CultureInfo("en-US"));
                }
            }
            catch
            {
                LogsRecord.write("ConvertDateTimeFailed", "string: " + tempDatestr);
                throw;
            }
        }
        #endregion
        /// <summary>
        /// 建立http回應資料(網頁 UTF-8)
        /// </summary>
        public static byte[] getReturnByte(string content)
        {
            // Wraps text as a text/html response through the string overload below.
            return madeResponseData(content, ContentType.text_html);
        }
        /// <summary>
        /// 建立http回應資料
        /// </summary>
        /// <param name="content">要回應的內容</param>
        /// <param name="contentType">Content-Type:</param>
        /// <returns></returns>
        /// Ex. text/html;ExpiresAbsolute=Thu, 10-Oct-90 12:00:00 GMT charset=utf-8
        public static byte[] madeResponseData(string content, string contentType)
        {
            //是否壓縮(內容小於指定大小不壓)
            bool Compress = true;
            // The threshold counts UTF-16 characters, not encoded bytes. For example, 400 Chinese
            // characters, about 1200 UTF-8 bytes, stay uncompressed.
            if (content.Length < 500) Compress = false;

            System.IO.Stream MsStream = new System.IO.MemoryStream();
            byte[] bytes = Encoding.UTF8.GetBytes(content);
            // Starts as the raw UTF-8 length and is replaced by the gzip size when compressing, so
            // the header always states the number of bytes actually placed after it.
            int ContentLength = bytes.Length;//解壓縮後傳回的值
            if (Compress)
            {
                MsStream.Write(bytes, 0, bytes.Length);
                // Compress closes the stream it is given and returns a new one at position 0, so
                // the variable must be reassigned. The Read further down relies on that position.
                MsStream = zipClass.Compress(MsStream);
                ContentLength = (int)MsStream.Length;
            }

            StringBuilder head = new StringBuilder(400);
            // The status line is always 200. A JSON content type, compared by string value, gets
            // three no-cache headers; every other type gets Cache-Control: private.
            head.AppendLine("HTTP/1.1 200 OK");
            //禁止cache
            if (contentType == ContentType.json)
            {
                head.AppendLine("Expires: 0"); //設定為O，表示沒有cache
                head.AppendLine("Pragma: no-cache");
                head.AppendLine("cache-control: no-cache,must-revalidate");
            }
            else
                head.AppendLine("Cache-Control: private");

            // charset=utf-8 is added for every type, which matches the UTF-8 encoding of the body
            // text.
            head.AppendLine("Content-Type: " + contentType + "; charset=utf-8");
            if (Compress) head.AppendLine("Content-Encoding: gzip");
            head.AppendLine("Date: " + DateTime.Now.ToString("r"));
            head.AppendLine("Connection: Close");
            // AppendLine adds Environment.NewLine, CRLF on Windows, after the extra CRLF here.
            // Together they form the empty line that ends the header block.
            head.AppendLine("Content-Length: " + ContentLength + "\r\n");

            byte[] headerBytes = Encoding.UTF8.GetBytes(head.ToString());
            // One buffer holds the header followed by the body. For uncompressed text, a 150-byte
            // header and 30 UTF-8 body bytes give 180 bytes.
            byte[] responseBytes = new byte[headerBytes.Length + ContentLength];
            headerBytes.CopyTo(responseBytes, 0);

            if (Compress)
            {
                // Copies the gzip bytes directly after the header. ContentLength equals the stream
                // length, so the buffer ends exactly where the compressed data ends.
                MsStream.Read(responseBytes, headerBytes.Length, (int)MsStream.Length);
                MsStream.Close();
                MsStream.Dispose();
            }
            else
            {
                bytes.CopyTo(responseBytes, headerBytes.Length);
            }

            return responseBytes;
        }

        /// <summary>
        /// 建立http回應資料
        /// </summary>
        /// <param name="content">要回應的內容(二進位)</param>
        /// <param name="type">傳回的資料類型(Content-Type)</param>
        /// <param name="Compress">是否開啓壓縮</param>
        /// <returns></returns>
        /// Content-Encoding: gzip
        public static byte[] madeResponseData(byte[] content, DataFormat type, bool Compress, bool KeepAlive, string Cookies, string IF_NONE_MATCH)
        {
            // Kept for integer values outside the enum's named members, since every named member
            // has a case below; exe maps to this same value explicitly.
            string contentType = "application/octet-stream";
            switch (type)
            {
                case DataFormat.flash:
                    contentType = "application/x-shockwave-flash";
                    break;
                case DataFormat.html:
                    contentType = "text/html";
                    break;
                case DataFormat.jpg:
                case DataFormat.jpeg:
                    contentType = "image/jpeg";
                    break;
                case DataFormat.gif:
                    contentType = "image/gif";
                    break;
                case DataFormat.png:
                    contentType = "image/png";
                    break;
                case DataFormat.x_javascript:
                    contentType = "application/x-javascript";
                    break;
                case DataFormat.javascript:
                    contentType = "text/javascript";
                    break;
                case DataFormat.css:
                    contentType = "text/css";
                    break;
                case DataFormat.xml:
                    contentType = "application/xml";
                    break;
                case DataFormat.json:
                    contentType = "application/json";
                    break;
                case DataFormat.bmp:
                    contentType = "image/bmp";
                    break;
                case DataFormat.ajax:
                    contentType = "application/ajax";
                    break;
                case DataFormat.flex:
                    contentType = "application/flex";
                    break;
                case DataFormat.silverlight:
                    contentType = "application/silverlight";
                    break;
                case DataFormat.mp3:
                case DataFormat.mpeg:
                    contentType = "audio/mpeg";
                    break;
                case DataFormat.mid:
                    contentType = "audio/midi";
                    break;
                case DataFormat.wav:
                    contentType = "audio/x-wav";
                    break;
                case DataFormat.mov:
                    contentType = "video/quicktime";
                    break;
                case DataFormat.exe:
                    contentType = "application/octet-stream";
                    break;
                case DataFormat.gz:
                    contentType = "application/x-gzip";
                    break;
                case DataFormat.pdb:
                    contentType = "chemical/x-pdb";
                    break;
                case DataFormat.pdf:
                    contentType = "application/pdf";
                    break;
                case DataFormat.ppt:
                    contentType = "application/mspowerpoint";
                    break;
                case DataFormat.ra:
                    contentType = "audio/x-realaudio";
                    break;
                case DataFormat.ram:
                case DataFormat.rm:
                    contentType = "audio/x-pn-realaudio";
                    break;
                case DataFormat.rtf:
                    contentType = "text/rtf";
                    break;
                case DataFormat.rtx:
                    contentType = "text/richtext";
                    break;
                case DataFormat.src:
                    contentType = "application/x-wais-source";
                    break;
                case DataFormat.tif:
                case DataFormat.tiff:
                    contentType = "image/tiff";
                    break;
                case DataFormat.txt:
                    contentType = "text/plain";
                    break;
                case DataFormat.xls:
                    contentType = "application/vnd.ms-excel";
                    break;
                case DataFormat.zip:
                    contentType = "application/zip";
                    break;
            }

            // In this overload compression is purely the caller's choice, with no size threshold
            // as in the string overload.
            System.IO.Stream MsStream = new System.IO.MemoryStream();
            int ContentLength = content.Length;//解壓縮後傳回的值
            if (Compress)
            {
                MsStream.Write(content, 0, content.Length);
                MsStream = zipClass.Compress(MsStream);
                ContentLength = (int)MsStream.Length;
            }

            StringBuilder head = new StringBuilder(400);
            // DataFormat.json maps to the same text as ContentType.json, so only that format gets
            // the no-cache headers below.
            head.AppendLine("HTTP/1.1 200 OK");
            //禁止cache
            if (contentType == ContentType.json)
            {
                head.AppendLine("Expires: 0"); //設定為O，表示沒有cache
                head.AppendLine("Pragma: no-cache");
                head.AppendLine("cache-control: no-cache,must-revalidate");
            }
            else
                head.AppendLine("Cache-Control: private");

            // charset=utf-8 is appended even for binary types such as image/png.
            head.AppendLine("Content-Type: " + contentType + "; charset=utf-8");
            if (Compress) head.AppendLine("Content-Encoding: gzip");
            head.AppendLine("Date: " + DateTime.Now.ToString("r"));
            // KeepAlive only changes this header. On a kept connection, the Content-Length below
            // is what lets a client find the end of the body.
            if (KeepAlive) head.AppendLine("Connection: Keep-Alive");
            else head.AppendLine("Connection: Close");
            head.AppendLine("Content-Length: " + ContentLength);
            // Cookies is written verbatim as one Set-Cookie header, so the caller supplies the
            // complete cookie string.
            if (!string.IsNullOrEmpty(Cookies)) head.AppendLine("Set-Cookie: " + Cookies);
            // The value passed as IF_NONE_MATCH is echoed back as the ETag, so a client that
            // revalidates with that tag receives the same tag.
            if (!string.IsNullOrEmpty(IF_NONE_MATCH)) head.AppendLine("ETag: " + IF_NONE_MATCH);
            // Unlike the string overload, the blank line that ends the headers is a separate
            // AppendLine placed after the optional headers.
            head.AppendLine();

            byte[] headerBytes = Encoding.UTF8.GetBytes(head.ToString());
            byte[] responseBytes = new byte[headerBytes.Length + ContentLength];
            headerBytes.CopyTo(responseBytes, 0);

            if (Compress)
            {
                MsStream.Read(responseBytes, headerBytes.Length, (int)MsStream.Length);
                MsStream.Close();
                MsStream.Dispose();
            }
            else
            {
                content.CopyTo(responseBytes, headerBytes.Length);
            }

            return responseBytes;
        }

        public static byte[] GetBytes(string content)
        { 
            return System.Text.Encoding.UTF8.GetBytes(content);
        }

        /// <summary>
        /// 建立http轉址回應資料
        /// </summary>
        /// <param name="url">要轉址的網址</param>
        /// <returns></returns>
        public static byte[] madeResponseData_forRedirect(string url)
        {
            StringBuilder head = new StringBuilder(400);
            // No content type and no compression; the whole response is a header block plus a
            // one-character body.
            head.AppendLine("HTTP/1.1 302 Found");
            head.AppendLine("Date: " + DateTime.Now.ToString("r"));
            head.AppendLine("Location: " + url); //轉址用
            head.AppendLine("Connection: Close");
            // Content-Length: 1 covers only the '?' after the blank line. The newline that
            // AppendLine adds after it lies past the declared body.
            head.AppendLine("Content-Length: 1\r\n\r\n?"); //有多一？會被刪除，用來當他的內容
            byte[] headerBytes = Encoding.UTF8.GetBytes(head.ToString());
            return headerBytes;
        }

        /// <summary>  
        /// 生成Json格式  
        /// </summary>  
        /// <param name="s">原始字串</param>  
        /// <returns>Json格式字串</returns>  
        public static string JsonFormat(string s)
        {
            // Null and empty input both produce the two-character JSON empty string literal.
            if (s == null || s.Length == 0)
            {
                return "\"\"";
            }
            char c;
            int i;
            int len = s.Length;
            // The initial capacity covers the two quotes plus a little room for escapes; the
            // builder grows as needed.
            StringBuilder sb = new StringBuilder(len + 4);

            sb.Append('"');
            for (i = 0; i < len; i += 1)
            {
                c = s[i];
                switch (c)
                {
                    // Example: the input a"b\ becomes "a\"b\\" including the surrounding quotes.
                    case '\"':
                    case '\\':
                        sb.Append("\\");
                        sb.Append(c);
                        break;
                    case '\b':
                        sb.Append("\\b");
                        break;
                    // A single quote is not escaped but replaced with a backtick, so it's comes
                    // out as it`s.
                    case '\'': //單引号替換
                        sb.Append("`");
                        break;
                    case '\t':
                        sb.Append("\\t");
                        break;
                    case '\n':
                        sb.Append("\\n");
                        break;
                    case '\f':
                        sb.Append("\\f");
                        break;
                    case '\r':
                        sb.Append("\\r");
                        break;
                    default:
                        if (c < ' ')
                        {
                            sb.Append("\\u" + ((int)c).ToString("x4"));
                        }
                        else
                        {
                            sb.Append(c);
                        }
                        break;
                }
            }
            sb.Append('"');
            return sb.ToString();
        }


        /// <summary>
        /// Both madeResponseData overloads compare against these values to decide the cache
        /// headers.
        /// </summary>
        public static class ContentType
        {
            public static string text_html = "text/html";
            public static string json = "application/json";
        }
        /// <summary>
        /// Every member has a case in the byte overload's switch, and some pairs such as jpg and
        /// jpeg share one MIME type.
        /// </summary>
        public enum DataFormat
        {
            flash,
            html,
            jpg,
            jpeg,
            gif,
            png,
            x_javascript,
            javascript,
            css,
            xml,
            json,
            bmp,
            ajax,
            flex,
            silverlight,
            mp3,
            mpeg,
            mid,
            wav,
            mov,
            exe,
            gz,
            pdb,
            pdf,
            ppt,
            ra,
            ram,
            rm,
            rtf,
            rtx,
            src,
            tif,
            tiff,
            txt,
            xls,
            zip
        }

        /// <summary>
        /// 產生亂碼
        /// </summary>
        /// <param name="VcodeNum">碼數</param>
        /// <returns></returns>
        public static string RndNum(int VcodeNum)
        {
            //加入字母依亂
            string str = "0,1,2,3,4,5,6,7,8,9,a,b,c,d,e,f,g,h,i,j,k,m,n,o,p,q,r,s,t,u,v,w,x,y,z,A,B,C,D,E,F,G,H,J,K,L,M,N,O,P,Q,R,S,T,U,V,W,X,Y,Z";
            string[] VcArray = str.Split(',');
            string VNum = "";

            using (System.Security.Cryptography.RNGCryptoServiceProvider rng = new System.Security.Cryptography.RNGCryptoServiceProvider())
            {
                byte[] buffer = new byte[4];
                // Each character takes four fresh random bytes, read as an unsigned integer modulo
                // 60. For example, 125 gives index 5, the character 5. A VcodeNum of zero or less
                // returns an empty string.
                for (int i = 0; i < VcodeNum; i++)
                {
                    rng.GetBytes(buffer);
                    VNum += VcArray[BitConverter.ToUInt32(buffer, 0) % (uint)VcArray.Length];
                }
            }
            return VNum;
        }


        /// <summary>
        /// 取得系統累計毫秒
        /// </summary>
        /// <returns></returns>
        public static ulong getNowDateTime()
        {
            // The reference moment is parsed on every call and, like DateTime.Now, treated as
            // local time. Convert.ToUInt64 then rounds the fractional milliseconds to a whole
            // number.
            DateTime begin = DateTime.Parse("2010-03-01 01:01:01");
            TimeSpan ts = DateTime.Now.Subtract(begin);
            ulong nowDate = Convert.ToUInt64(ts.TotalMilliseconds);
            return nowDate;
        }

        /// <summary>
        /// 字串加密
        /// </summary>
        /// <param name="OrgString">要加密的字串</param>
        /// <param name="Key">密鑰</param>
        /// <returns></returns>
        public static string EncryString(string OrgString, string Key)
        {
            return EncryString(OrgString, Key, "utf-8");
        }
        /// <summary>
        /// 字串加密
        /// </summary>
        /// <param name="OrgString">要加密的字串</param>
        /// <param name="Key">密鑰</param>
        /// <returns></returns>
        public static string EncryString(string OrgString, string Key, string StringCoding)
        {
            StringBuilder ResultString = new StringBuilder("");
            // Input and key are encoded with the same named encoding. DecryString must be given
            // that same encoding to reverse the result.
            byte[] Org = System.Text.Encoding.GetEncoding(StringCoding).GetBytes(OrgString);
            byte[] KEY = System.Text.Encoding.GetEncoding(StringCoding).GetBytes(Key);
            int index = 0;
            foreach (byte b in Org)
            {
                // The key repeats: with a 3-byte key, the fourth input byte uses the first key
                // byte again.
                if (index == KEY.Length) index = 0;
                // Each XORed byte becomes two uppercase hex digits. For example, 'A' (0x41) with
                // key 'B' (0x42) gives 03, so the output is twice as long as the encoded input.
                ResultString.AppendFormat("{0:X2}", b ^ KEY[index]);
                index++;
            }
            return ResultString.ToString();
        }

        /// <summary>
        /// 字串解密
        /// </summary>
        /// <param name="OrgString">要解密的字串</param>
        /// <param name="Key">密鑰</param>
        /// <returns></returns>
        public static string DecryString(string OrgString, string Key)
        {
            return DecryString(OrgString, Key, "utf-8");
        }
        /// <summary>
        /// 字串解密
        /// </summary>
        /// <param name="OrgString">要解密的字串</param>
        /// <param name="Key">密鑰</param>
        /// <returns></returns>
        public static string DecryString(string OrgString, string Key,string StringCoding)
        {
            try
            {
                // Integer division ignores a trailing odd hex digit, so a string of length 5
                // decodes two bytes.
                byte[] Org = new byte[OrgString.Length / 2];
                byte[] KEY = System.Text.Encoding.GetEncoding(StringCoding).GetBytes(Key);
                byte b;
                int index = 0;

                for (int i = 0; i < OrgString.Length / 2; i++)
                {
                    if (index == KEY.Length) index = 0;
                    // Parsing each pair as hex and XORing it with the same cycling key byte undoes
                    // EncryString. For example, 03 with key 'B' gives 0x41, which is 'A'.
                    b = (byte)Convert.ToInt16(OrgString.Substring(i * 2, 2), 16);
                    Org[i] = (byte)(b ^ KEY[index]);
                    index++;
                }
                return System.Text.Encoding.GetEncoding(StringCoding).GetString(Org, 0, Org.Length);
            }
            catch
            {
                // Any failure, such as a non-hex pair or an unknown encoding name, yields an empty
                // string instead of an exception. Callers therefore cannot tell it apart from an
                // empty result.
                return "";
            }
        }
    }
}
