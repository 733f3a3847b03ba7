/*
 * Builds a height map over a grid of points by calling into Python through pythonnet, then answers
 * height queries at arbitrary x,y. All state is static and shared, so calls must run in order:
 * PreLoad starts the engine and imports numpy and Utility, Initial stores the grid and its
 * dimensions, Calculate fills each grid point's Z from anchor points, and GetZ reads a nearby grid
 * Z. Calculated gates GetZ, and every call that touches Python takes the GIL first.
 */
using DataModels;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;

namespace BelteVik.Helper.Common.Utils
{
    public class InterpolatUtils
    {
        /// <summary>
        /// Grid whose Z values Calculate overwrites; Initial stores the caller's array itself, not
        /// a copy.
        /// </summary>
        private static DataModels.ACSPoint[] pointClouds = null;
        /// <summary>
        /// Picks the interpolation branch in Calculate and GetZ; GetZ returns a value only for 3,
        /// because its 1 and 2 branch is empty.
        /// </summary>
        private static int scheme = 3;
        /// <summary>
        /// Number of intervals per row, which is points per row minus one, as set by Initial.
        /// </summary>
        private static int colFovCnt;
        /// <summary>
        /// Holds whatever Utility.InterpolateM_2 returns in scheme 2.
        /// </summary>
        private static dynamic funDynamic;
        private static int rowFovCnt;

        /// <summary>
        /// Set true only when Calculate completes; Initial, Dispose or a thrown exception reset it,
        /// and GetZ returns null while it is false.
        /// </summary>
        public static bool Calculated { get; private set; } = false;

        private InterpolatUtils()
        {
        }

        /// <summary>
        /// Writes an anchor section, a blank line, then a model section as CSV to
        /// ModelData/model_data.csv under the base directory, replacing the file each run.
        /// </summary>
        private static void SaveModelData(ACSPoint[] anchorPoints, ACSPoint[] fovPoints)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.AppendLine("AnchorX,AnchorY,AnchorZ");
            foreach (var item in anchorPoints)
            {
                sb.AppendLine(string.Format("{0},{1},{2}", item.X, item.Y, item.Z));
            }

            sb.AppendLine();
            // 写fov数据部分
            sb.AppendLine("ModelX,ModelY,ModelZ");
            foreach (ACSPoint point in fovPoints)
            {
                sb.AppendLine(string.Format("{0},{1},{2}", point.X, point.Y, point.Z));
            }

            string dir = System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "ModelData");
            if (!System.IO.Directory.Exists(dir)) System.IO.Directory.CreateDirectory(dir);
            string pt = System.IO.Path.Combine(dir, "model_data.csv");
            System.IO.File.WriteAllText(pt, sb.ToString(), System.Text.Encoding.UTF8);
        }

        /// <summary>
        /// 计算数据
        /// </summary>
        /// <param name="anchors"></param>
        /// <returns>
        /// 0 - 成功
        /// -1 - 失败
        /// </returns>
        public static int Calculate(List<ACSPoint> anchors)
        {
            // The GIL is needed for every Python call, because PreLoad released it with
            // BeginAllowThreads.
            using (Python.Runtime.Py.GIL())
            {
                try
                {
                    dynamic np = Python.Runtime.Py.Import("numpy");
                    dynamic pyUtils = Python.Runtime.Py.Import("Utility");
                    var xs = anchors.Select(p => p.X).ToList();
                    var ys = anchors.Select(p => p.Y).ToList();
                    var zs = anchors.Select(p => p.Z).ToList();
                    // yz 差值
                    if (scheme == 1)
                    {
                        dynamic xsLst = np.array(xs.ToList());
                        dynamic ysLst = np.array(ys.ToList());
                        dynamic zsLst = np.array(zs.ToList());
                        pyUtils.InterpolateM_1(xsLst, ysLst, zsLst);
                    } // xz 差值
                    else if (scheme == 2)
                    {
                        dynamic xsLst = np.array(xs.ToList());
                        dynamic ysLst = np.array(ys.ToList());
                        dynamic zsLst = np.array(zs.ToList());
                        funDynamic = pyUtils.InterpolateM_2(xsLst, ysLst, zsLst); // 计算结果
                    } // 全采点
                    else if (scheme == 3)
                    {
                        // Without Initial there is no grid, so this returns -1 and leaves
                        // Calculated unchanged.
                        if (pointClouds is null) return -1;
                        // Copies only positions, so a second interpolation can run without
                        // touching the first pass's results.
                        var cloneArray = pointClouds.Select(p => new ACSPoint(p.X, p.Y, p.Z)).ToArray();
                        var xsLst = xs.ToList();
                        var ysLst = ys.ToList();
                        var zsLst = zs.ToList();
                        // First pass uses the anchors alone and writes straight into pointClouds;
                        // points it cannot resolve come back NaN and are patched below.
                        InterpPointClouds(np, pyUtils, xsLst, ysLst, zsLst, pointClouds); // 根据四个角扩充原始数据
                        // Treats the first and last grid points as opposite corners of the grid.
                        ACSPoint lb = cloneArray[0];
                        ACSPoint rt = cloneArray.Last();
                        var xexlst = xs.ToList();
                        var yexlst = ys.ToList();
                        var zexlst = zs.ToList();
                        var posArr = new double[] { lb.X, lb.X, rt.X, rt.X };
                        var yosArr = new double[] { lb.Y, rt.Y, lb.Y, rt.Y };
                        var exzvals = new double[4];
                        xexlst.AddRange(posArr);
                        yexlst.AddRange(yosArr); // - 计算z
                        // Gives each corner the Z of its nearest anchor by squared distance. With
                        // corner (0,0) and anchors (1,1,z=5) and (3,0,z=7), distances are 2 and 9,
                        // so the corner gets 5. An anchor at squared distance 1e7 or more never
                        // wins, leaving that corner at 0.
                        for (int i = 0; i < 4; i++)
                        {
                            double minDis = 10e6d;
                            for (int j = 0; j < xs.Count(); j++)
                            {
                                var x = xs.ElementAt(j);
                                var y = ys.ElementAt(j);
                                var pdis = Math.Pow(x - posArr[i], 2) + Math.Pow(y - yosArr[i], 2);
                                if (pdis < minDis)
                                {
                                    minDis = pdis;
                                    exzvals[i] = zs.ElementAt(j);
                                }
                            }
                        }
                        zexlst.AddRange(exzvals);
                        // Second pass adds the four corners, so it can cover points the first pass
                        // left NaN.
                        InterpPointClouds(np, pyUtils, xexlst, yexlst, zexlst, cloneArray);
                        int len = pointClouds.Length;
                        // Keeps the first-pass value where defined and falls back to the second
                        // pass only for NaN.
                        for (int i = 0; i < len; i++)
                        {
                            if (double.IsNaN(pointClouds[i].Z))
                                pointClouds[i].Z = cloneArray[i].Z;
                        }

                        int cnt = xs.Count();
                        var anchorArr = new ACSPoint[cnt];
                        for (int i = 0; i < cnt; i++)
                        {
                            anchorArr[i] = new ACSPoint(xs.ElementAt(i), ys.ElementAt(i), zs.ElementAt(i));
                        }

                        dynamic mx = np.array(pointClouds.Select(p => p.X).ToList());
                        dynamic my = np.array(pointClouds.Select(p => p.Y).ToList());
                        dynamic mz = np.array(pointClouds.Select(p => p.Z).ToList());
                        pyUtils.showPointClouds(mx, my, mz);
                        SaveModelData(anchorPoints: anchorArr, fovPoints: pointClouds);
                    }
                    // Reached by all three schemes, including scheme 1, which keeps no result.
                    Calculated = true;
                }
                catch (Exception)
                {
                    // Any failure inside Python or the loops ends here and returns -1.
                    Calculated = false;
                    return -1;
                }
            }

            return 0;
        }

        /// <summary>
        /// Sends anchor x,y,z and the grid's x,y to Utility.InterpolateM_3 and writes the i-th
        /// returned value into the i-th grid point, so the result needs at least as many entries as
        /// the grid.
        /// </summary>
        private static void InterpPointClouds(dynamic np, dynamic util, List<double> xsLst, List<double> ysLst, List<double> zsLst, ACSPoint[] pointClouds)
        {
            dynamic mx = np.array(xsLst.ToList());
            dynamic my = np.array(ysLst.ToList());
            dynamic mz = np.array(zsLst.ToList());
            dynamic mx2 = np.array(pointClouds.Select(p => p.X).ToList());
            dynamic my2 = np.array(pointClouds.Select(p => p.Y).ToList());
            dynamic zRes = util.InterpolateM_3(mx, my, mz, mx2, my2);
            int cnt = pointClouds.Length;
            for (int i = 0; i < cnt; i++)
            {
                var cpoint = pointClouds[i];
                cpoint.Z = zRes[i];
            }
        }

        public static void Dispose()
        {
            Calculated = false;
        }

        public static double? GetZ(double x, double y)
        {
            if (!Calculated) return null;
            double? res = null;
            using (Python.Runtime.Py.GIL())
            {
                // yz 差值 或 xz 差值
                if (scheme is 1 || scheme is 2)
                {
                }
                else if (scheme is 3)
                {
                    int len = pointClouds.Length;
                    double i_stp = Math.Abs(pointClouds[1].Y - pointClouds[0].Y);
                    // Assumes a row-major grid whose first and last points are opposite corners: X
                    // changes between rows and Y within a row, so these give the Y and X spans.
                    double j_stp = Math.Abs(pointClouds[len - 1].Y - pointClouds[0].Y);
                    double nr = Math.Abs(pointClouds[0].X - pointClouds[len - 1].X);
                    double r = Math.Abs(pointClouds[0].X - x) / nr; // 确定行
                    double v = Math.Abs(y - pointClouds[0].Y) / j_stp; // 确定列
                    // Example with 3 rows by 4 columns (rowFovCnt 2, colFovCnt 3), X from 0 to 10
                    // and Y from 0 to 30: query (6,17) gives r=0.6 so row 1, and v≈0.57 so col 1,
                    // giving index 1*4+1=5.
                    int row = (int)(r * rowFovCnt);
                    int col = (int)(v * colFovCnt);
                    int index = row * (colFovCnt + 1) + col; // 没必要计算最近点，计算出离的最近四个点中，最近的那个点

                    // A candidate with squared distance 10000 or more is ignored, so a far query
                    // returns null.
                    double mindis = 10000;
                    // The four corners of the cell: col and col+1 in this row and the next.
                    // Indices past the array end are skipped.
                    int[] tempArr = new int[4] { index, index + 1, index + colFovCnt + 1, index + colFovCnt + 1 + 1 };
                    for (int i = 0; i < 4; i++)
                    {
                        int tempIndex = tempArr[i];
                        if (tempIndex >= pointClouds.Length) continue;
                        var dis = Math.Pow(pointClouds[tempIndex].X - x, 2) + Math.Pow(pointClouds[tempIndex].Y - y, 2);
                        if (dis < mindis)
                        {
                            mindis = dis;
                            res = pointClouds[tempIndex].Z;
                        }
                    }
                    // Double equality treats NaN as equal to NaN, so a NaN grid Z is reported as
                    // null.
                    if (res.Equals(double.NaN)) res = null;
                }
            }

            return res;
        }

        /// <summary>
        /// The counts are points per row and per column, stored as interval counts; any earlier
        /// result is marked invalid.
        /// </summary>
        public static void Initial(ACSPoint[] pPointClouds, int rowPointCnt, int colPointCnt)
        {
            pointClouds = pPointClouds;
            rowFovCnt = rowPointCnt - 1;
            colFovCnt = colPointCnt - 1;
            Calculated = false;
        }

        public static void PreLoad()
        {
            // BeginAllowThreads releases the GIL from this thread, so later Py.GIL calls can
            // acquire it from any thread.
            Python.Runtime.PythonEngine.Initialize();
            Python.Runtime.PythonEngine.BeginAllowThreads();
            using (Python.Runtime.Py.GIL())
            {
                try
                {
                    ((dynamic)Python.Runtime.Py.Import("sys")).path.append(AppDomain.CurrentDomain.BaseDirectory);
                    Python.Runtime.Py.Import("numpy");
                    Python.Runtime.Py.Import("Utility");
                }
                catch (Exception ex)
                {
                    // Import errors are only traced, so a later Calculate fails and returns -1.
                    Trace.WriteLine("python库 加载错误:" + ex.Message);
                }
            }
        }
    }
}
