/*
 * Lets any value be wrapped fluently, for example using (var x = item.AsDisposable()), so that it
 * is released on disposal.
 */
namespace GalsaLia.EmailManager.Features.Com
{
    public static class LandLordExtensions
    {
        #region Public Methods

        public static LandLord<TWrapped> AsDisposable<TWrapped>(this TWrapped tenant)
        {
            return new LandLord<TWrapped>(tenant);
        }

        #endregion
    }
}
