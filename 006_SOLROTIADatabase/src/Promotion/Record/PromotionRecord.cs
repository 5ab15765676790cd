/*
 * Holds one Promotions row as public fields. PromotionList fills it from a DataRow and reads it
 * when inserting.
 */
using System;

namespace SOLROTIA.Database.Promotion.Record
{
    public class PromotionRecord
    {
        public Int32 PromotionID;
        public String Title;
        public String Message;
        public String URL;
        public Int32 IntervalMinutes;
        public Int32 LifetimeHours;
        public DateTime DateCreated;
    }
}
