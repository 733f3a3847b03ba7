/* BrinoDexAlogrithm: BelteVik's focus-score library (imported by src/Imager/ExternAlogrithmHelper.cs,
 * cdecl). The score is the mean absolute 4-neighbour Laplacian of the 16-bit pixels: the sharper
 * the image, the higher the score. */
#include <stdlib.h>

/* Mean |4p - left - right - up - down| over the pixels of [x0, x1) x [y0, y1) whose neighbours
 * lie in that window too; rows are stride pixels apart. */
static float AbsLaplacianMean(const unsigned short *p, int stride, int x0, int y0, int x1, int y1)
{
    double sum = 0;
    long n = 0;
    for (int y = y0 + 1; y < y1 - 1; y++)
    {
        const unsigned short *r = p + (long)y * stride;
        for (int x = x0 + 1; x < x1 - 1; x++, n++)
            sum += abs(4 * r[x] - r[x - 1] - r[x + 1] - r[x - stride] - r[x + stride]);
    }
    return n > 0 ? (float)(sum / n) : 0.0f;
}

/* Score of the window (startX, startY, fovWidth x fovHeight), clipped to the image. */
float LapImageQuality(int imgWidth, int imgHeight, const unsigned short *pData, int startX, int startY,
                      int fovWidth, int fovHeight)
{
    int x0 = startX < 0 ? 0 : startX, y0 = startY < 0 ? 0 : startY;
    int x1 = startX + fovWidth > imgWidth ? imgWidth : startX + fovWidth;
    int y1 = startY + fovHeight > imgHeight ? imgHeight : startY + fovHeight;
    return AbsLaplacianMean(pData, imgWidth, x0, y0, x1, y1);
}

/* Score of the whole image. */
float CalImageQuality(int imgWidth, int imgHeight, const unsigned short *pData)
{
    return AbsLaplacianMean(pData, imgWidth, 0, 0, imgWidth, imgHeight);
}

/* 1: the library is loaded. */
int Test(void)
{
    return 1;
}
