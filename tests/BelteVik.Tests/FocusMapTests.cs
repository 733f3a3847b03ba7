using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BelteVik.Helper.Common.Utils;
using DataModels;
using Xunit;

namespace BelteVik.Tests
{
    /// <summary>
    /// The focus map (InterpolatUtils, scheme 3) on a 5 x 6 grid, rows along X (0..40 step 10),
    /// Y 0..50 step 10 within a row, and four anchors on the plane z = 1 + 0.01x + 0.02y.
    /// </summary>
    public class FocusMapTests
    {
        internal static readonly Lazy<bool> PreLoaded = new Lazy<bool>(() => { InterpolatUtils.PreLoad(); return true; });

        public FocusMapTests()
        {
            Setup.Configs();
            _ = PreLoaded.Value;
        }

        private static double Plane(double x, double y) => 1 + 0.01 * x + 0.02 * y;

        [Fact]
        public void CalculateMapsAnchorsInsideAndCornersOutside()
        {
            InterpolatUtils.Initial(null, 0, 0);
            Assert.Equal(-1, InterpolatUtils.Calculate(new List<ACSPoint> { new ACSPoint(0, 0, 1) }));

            var grid = new List<ACSPoint>();
            for (int x = 0; x <= 40; x += 10)
                for (int y = 0; y <= 50; y += 10)
                    grid.Add(new ACSPoint(x, y, 0));
            InterpolatUtils.Initial(grid.ToArray(), 5, 6);
            var anchors = new[] { (0, 40), (20, 0), (20, 40), (40, 20) }
                .Select(a => new ACSPoint(a.Item1, a.Item2, Plane(a.Item1, a.Item2))).ToList();
            string csv = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ModelData", "model_data.csv");
            File.Delete(csv);

            Assert.Equal(0, InterpolatUtils.Calculate(anchors));

            Assert.True(InterpolatUtils.Calculated);
            // Inside the anchors: the plane, from the anchors alone (the nearest grid point of
            // (12, 21) is (10, 20)).
            Assert.Equal(Plane(10, 20), InterpolatUtils.GetZ(12, 21).Value, 9);
            Assert.Equal(Plane(20, 20), InterpolatUtils.GetZ(20, 20).Value, 9);
            // Outside: each grid corner takes the Z of its nearest anchor, and no grid point is left
            // without a height.
            Assert.Equal(Plane(20, 0), InterpolatUtils.GetZ(0, 0).Value, 9);
            Assert.Equal(Plane(20, 40), InterpolatUtils.GetZ(40, 50).Value, 9);
            Assert.All(grid, p => Assert.NotNull(InterpolatUtils.GetZ(p.X, p.Y)));
            var lines = File.ReadAllLines(csv);
            Assert.Equal(new[] { "AnchorX,AnchorY,AnchorZ", "0,40,1.8" }, lines.Take(2));
            Assert.Equal(3 + 4 + 30, lines.Length);
        }
    }
}
