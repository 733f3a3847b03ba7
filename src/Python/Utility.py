"""BelteVik's focus-map helpers, called through pythonnet by InterpolatUtils (scheme 3)."""
import numpy as np
from scipy.interpolate import griddata


def InterpolateM_3(x, y, z, x2, y2):
    """Z at the points (x2, y2), linear over the Delaunay triangles of the anchors (x, y, z);
    NaN where a point lies outside the anchors' hull."""
    anchors = np.column_stack((np.asarray(x, dtype=float), np.asarray(y, dtype=float)))
    points = (np.asarray(x2, dtype=float), np.asarray(y2, dtype=float))
    return griddata(anchors, np.asarray(z, dtype=float), points, method="linear")


def showPointClouds(x, y, z):
    """Prints the point cloud's extent and its Z range."""
    x, y, z = (np.asarray(v, dtype=float) for v in (x, y, z))
    print("point cloud: %d points, X %.4f..%.4f, Y %.4f..%.4f, Z %.4f..%.4f (mean %.4f), %d without Z"
          % (len(z), x.min(), x.max(), y.min(), y.max(), np.nanmin(z), np.nanmax(z), np.nanmean(z),
             np.count_nonzero(np.isnan(z))))
