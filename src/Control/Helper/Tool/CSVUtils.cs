/*
 * Writes and reads comma-separated rows as string arrays. Fields are joined with commas on write
 * and split on every comma on read, with no quoting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace BelteVik.Control.Helper.Tool
{
    public class CSVUtils
    {
        private CSVUtils()
        { }
        /// <summary>
        /// Overwrites the file, since append is false.
        /// </summary>
        public static void WriteCSV(string filePathName, List<string[]> ls)
        {
            WriteCSV(filePathName, false, ls);
        }
        public static void WriteCSV(string filePathName, bool append, List<string[]> ls)
        {
            // Writes UTF-8, which ReadCSV reads back.
            System.IO.StreamWriter sw = new System.IO.StreamWriter(filePathName, append, Encoding.UTF8);
            foreach (string[] arr in ls)
            {
                sw.WriteLine(string.Join(",", arr));
            }
            sw.Flush();
            sw.Close();
        }


        public static List<string[]> ReadCSV(string filePathName)
        {
            List<string[]> list = new List<string[]>();
            System.IO.StreamReader sr = new System.IO.StreamReader(filePathName);
            string st = "";
            while (st != null)
            {
                st = sr.ReadLine();
                // Empty lines are skipped, so a row written from an empty array does not come
                // back. A field holding a comma comes back split in two.
                if (st != null && st.Length > 0)
                    list.Add(st.Split(','));
            }
            sr.Close();
            return list;
        }
    }
}
