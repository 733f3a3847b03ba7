/*
 * Observers receive image events from the imager and give a name.
 */
using BelteVik.Helper.Common.Utils;

namespace BelteVik.Imager
{
    public interface IImagerObserver
    {
        void ImageNotifyEvent(ImageEventData img);

        string GetNotifyName();
    }
}
