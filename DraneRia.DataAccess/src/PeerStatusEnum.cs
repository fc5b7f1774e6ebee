/*
 * Review status values; Pending and Archived have no description, so their names serve as text.
 */
using System.ComponentModel;

namespace DraneRia.DataAccess
{
    public enum PeerStatusEnum
    {
        [Description("Not Scheduled")]
        NotScheduled = 0,
        Pending = 10,
        [Description("New Review")]
        NewReview = 30,
        Archived = 100
    }
}
