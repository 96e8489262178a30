/*
 * Converts between streams, byte arrays, UTF-8 strings and BinaryFormatter-serialized objects,
 * optionally passing through zipClass for compression. ObjectToStream wraps a DataTable or
 * DataTable[] in a temporary DataSet before serializing. StreamToObject unwraps on the way back: a
 * DataSet with one table returns that DataTable, and one with several returns a DataTable[]. Null
 * or empty input gives a per-method default (null, "", an empty stream or an empty DataTable)
 * rather than an exception. Some errors are logged through LogsRecord, and others are returned as
 * text.
 */
using System;
using System.IO;
using System.Text;
using System.Data;
using System.Runtime.Serialization.Formatters.Binary;
namespace CommunalClass
{
    public class StreamConvert
    {
        private static BinaryFormatter bfm = new BinaryFormatter();
        //-------------------- Stream --> byte[] ------------------------
        public static byte[] StreamToByteArray(Stream s, bool isCompress, bool DisposeIt)
        {
            // Both a null stream and a zero-length stream give null, not an empty array.
            if (s == null) return null;
            else if (s.Length == 0) return null;
            byte[] by = null;
            try
            {
                // When decompressing, s is replaced, so DisposeIt then applies to the stream that
                // Decompress returned. Reading starts at the current position, which the caller
                // must set.
                if (isCompress) s = zipClass.Decompress(s);
                by = new byte[s.Length];
                // Loops until the array is full or Read returns 0. For example, if the first Read
                // returns 3000 of 5000 bytes, the next call asks for 2000 bytes at offset 3000.
                for (int got = 0, n = 1; n > 0 && got < by.Length; got += n) n = s.Read(by, got, by.Length - got);
                if (DisposeIt)
                {
                    s.Dispose();
                }
            }
            catch (Exception e) {
                // On error the exception is logged and whatever was assigned to the array so far
                // is returned, which can be null.
                LogsRecord.write("StreamToByteArray_Error", e.ToString());
            }
            return by;
        }
        public static String StreamToString(Stream s, bool isCompress, bool DisposeIt)
        {
            if (s == null) return "";
            else if (s.Length == 0) return "";
            String res = null;
            try
            {
                // Rewinds before decompressing or reading, unlike StreamToByteArray.
                s.Position = 0;
                if (isCompress) s = zipClass.Decompress(s);
                Byte[] byArr = new byte[s.Length];
                for (int got = 0, n = 1; n > 0 && got < byArr.Length; got += n) n = s.Read(byArr, got, byArr.Length - got);
                res = Encoding.UTF8.GetString(byArr);
                if (DisposeIt)
                {
                    s.Dispose();
                }
            }
            catch (Exception e)
            {
                // Errors come back as text starting with "Error: " instead of being thrown.
                res = "Error: " + e.ToString();
            }
            return res;
        }
        public static Stream StringToStream(String s, bool compress)
        {
            Stream ans = new MemoryStream();
            // An empty or null string gives an empty, uncompressed stream even when compress is
            // true.
            if (String.IsNullOrEmpty(s)) return ans;
            Byte[] byArr = System.Text.Encoding.UTF8.GetBytes(s);
            ans.Write(byArr, 0, byArr.Length);
            byArr = null;
            if (compress) return zipClass.Compress(ans);
            else {
                // Rewinds so callers can read from the first byte.
                ans.Position = 0;
                return ans;
            }
        }
        public static Stream ObjectToStream(Object dt, bool compress)
        {
            return ObjectToStream(dt, compress, false);
        }
        public static Stream ObjectToStream(Object obj, bool compress, bool UnSafe)
        {
            if (obj == null) return new MemoryStream();
            object dt;
            if (obj is DataTable)
            {
                DataSet ds = new DataSet("temp");
                // A table already owned by a DataSet cannot join another one, so it is copied. A
                // free table is added as-is and released again by the finally block.
                if (((DataTable)obj).DataSet != null) ds.Tables.Add(((DataTable)obj).Copy());
                else ds.Tables.Add((DataTable)obj);
                dt = ds;
            }
            else if (obj is DataTable[])
            {
                DataSet ds = new DataSet("temp");
                for (int i = 0; i < ((DataTable[])obj).Length; i++)
                {
                    DataTable tb = ((DataTable[])obj)[i];
                    if (tb.DataSet != null) ds.Tables.Add(tb.Copy());
                    else ds.Tables.Add(tb);
                }
                dt = ds;
            }
            else
                dt = obj;
            Stream stream = new MemoryStream();
            try{
            bfm.Serialize(stream, dt);
            }catch(Exception err){
            // Logs the formatter, the stream and the object's text, and for a DataTable also dumps
            // its column names and rows tab-separated, before returning an empty stream.
            LogsRecord.write("ObjectToStreamError",string.Format("bfm: {0}; stream: {1}; dt: {2}\r\n{3}",bfm,stream,obj.ToString(),err));
            if(obj is DataTable){
            string strErrData="Data:"+"\r\n";
            foreach(DataColumn dc in ((DataTable)obj).Columns){
            strErrData+=dc.ColumnName+"\t";
            }
            strErrData+="\r\n";
            int colC=((DataTable)obj).Columns.Count;
            foreach(DataRow dr in ((DataTable)obj).Rows){
            for(int i=0;i<colC;i++){
            strErrData+=dr[i].ToString()+"\t";
            }
            strErrData+="\r\n";
            }
            LogsRecord.write("ObjectToStream_ErrData",strErrData);
            }
            return new MemoryStream();
            }finally{
            //only the temp DataSet gives the caller's tables back, so they can join another DataSet later; a caller's own DataSet keeps its tables
            if (dt != obj) ((DataSet)dt).Tables.Clear();
            }
            // Compression and rewinding happen only after successful serialization.
            if (compress) stream = zipClass.Compress(stream);
            else stream.Position = 0;
            if (dt is DataSet) ((DataSet)dt).Dispose();
            return stream;
        }
        public static object StreamToObject(Stream s, bool isCompress, bool DisposeIt)
        {
            // Null or empty input returns a new empty DataTable, not null.
            if (s == null) return new DataTable();
            else if (s.Length == 0) return new DataTable();
            if (isCompress) s = zipClass.Decompress(s);
            // Seeks to the start, so the caller's stream position does not matter.
            s.Seek(0, SeekOrigin.Begin);
            object dt = bfm.Deserialize(s);
            if (DisposeIt) s.Dispose();
            if (dt is DataSet)
            {
                int cnt = ((DataSet)dt).Tables.Count;
                // Any DataSet with exactly one table, including one serialized directly by a
                // caller, comes back as that DataTable. A DataSet with no tables is returned
                // unchanged.
                if (cnt == 1) return ((DataSet)dt).Tables[0];
                else if (cnt > 1)
                {
                    DataTable[] dta = new DataTable[cnt];
                    for (int i = 0; i < cnt; i++)
                    {
                        dta[i] = ((DataSet)dt).Tables[i];
                    }
                    return dta;
                }
            }
            return dt;
        }
        public static object StreamToObject(Stream s, bool isCompress) {
            // This overload always disposes the stream after reading.
            return StreamToObject(s, isCompress, true);
        }
        public static byte[] StreamToBytes(Stream stream)
        {
            // Rewinds before and after copying, so the stream stays open and readable from the
            // start. It is not disposed.
            stream.Position = 0;
            byte[] bArr = new byte[stream.Length];
            for (int got = 0, n = 1; n > 0 && got < bArr.Length; got += n) n = stream.Read(bArr, got, bArr.Length - got);
            stream.Position = 0;
            return bArr;
        }
    }
}
