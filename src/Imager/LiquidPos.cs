/*
 * Holds an x, y, z position for a liquid-path dispense point, plus a No value, and converts it to
 * and from text like "x:1,y:2,z:3". ToString writes that form with the invariant culture, and
 * PraseString reads it back. PraseString sets each field as soon as its pair is parsed, and throws
 * on a wrong pair count or an unknown or repeated key.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BelteVik.Imager
{
    /// <summary>
    /// 液路注液位置
    /// </summary>
    [Serializable]
    public class LiquidPos
    {
        public double No { get; set; } 
        public double x { get; set; } 
        public double y { get; set; } 
        public double z { get; set; }
        /// <summary>
        /// Declared with new, so it hides object.ToString instead of overriding it; No is not
        /// written, so a round trip through PraseString leaves No unchanged.
        /// </summary>
        public new string ToString()
        {
            return string.Format(System.Globalization.CultureInfo.InvariantCulture, "x:{0},y:{1},z:{2}", x, y, z);
        }
        public void PraseString(string strPos)
        {
            try
            {
                string[] tagArray = { "x", "y", "z" };
                // Each key is removed once used, so a repeated key such as "x:1,x:2,y:3" fails the
                // Contains check and is treated as malformed.
                List<string> paraList = new List<string>(tagArray);
                bool malformed = false;
                string[] strArray = strPos.Split(',');
                if (strArray.Length == 3)
                {
                    foreach (var strPair in strArray)
                    {
                        string[] keyValue = strPair.Split(':');
                        // A pair without exactly one colon is skipped, so that field keeps its
                        // earlier value.
                        if (keyValue.Length == 2)
                        {
                            if (paraList.Contains(keyValue[0]))
                            {
                                paraList.Remove(keyValue[0]);
                                Double val = Convert.ToDouble(keyValue[1], System.Globalization.CultureInfo.InvariantCulture);
                                if (keyValue[0] == "x")
                                {
                                    x = val;
                                }
                                else if (keyValue[0] == "y")
                                {
                                    y = val;
                                }
                                else if (keyValue[0] == "z")
                                {
                                    z = val;
                                }
                            }
                            else
                            {
                                malformed = true;
                                break;
                            }
                        }
                    }
                }
                else
                {
                    malformed = true;
                }
                if (malformed)
                {
                    throw new Exception("Paras error!");
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
    }
}
