/*
 * Parses text such as "M:1.5, B:0.2,PIN:3" into an analog channel's pin number and its M and b
 * coefficients.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BelteVik.Instrument.Helper
{
    public class AnalogConfig
    {
        public string PinName;
        public int Pin;
        public float M;
        public float b;

        List<string> ValidKeys = new List<string>() { "M", "B", "PIN" };

        public void PraseStr(string val) {
            var arr = val.Split(',');

            foreach (var str in arr) {
                var items = str.Split(':');
                if(items.Length == 2)
                {
                    var key = items[0].Trim();
                    // The key check is case-sensitive, so only an exact M, B or PIN passes.
                    // Entries without exactly one colon are skipped, and a bad number throws after
                    // the earlier fields are already set.
                    if (ValidKeys.Contains(key))
                    {
                        if ("M" == key.ToUpper()) { M = (float)Convert.ToDouble(items[1]); }
                        else if ("B" == key.ToUpper()) { b = (float)Convert.ToDouble(items[1]); }
                        else if ("PIN" == key.ToUpper()) { Pin = Convert.ToInt32(items[1]); }
                    }
                }
            }
        }
    }
}
