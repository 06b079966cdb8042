/*
 * Stand-in for the store's rate-and-review dialog, which no served package gives: it shows
 * nothing and returns a finished Task.
 */
using System.Threading.Tasks;

namespace HeicViewer.Utils
{
    public static class RateUtils
    {
        public static Task ShowRatingReviewDialog()
        {
            return Task.CompletedTask;
        }
    }
}
