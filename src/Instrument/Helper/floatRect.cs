/*
 * Rectangle given by its left-top and right-bottom floatPoint corners.
 */
namespace BelteVik.Instrument.Helper
{
    public class floatRect
    {
        public floatPoint lefttop;
        public floatPoint rightbottom;
    }
}
