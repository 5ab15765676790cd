/*
 * Reads and writes rows of the Promotions table through PromotionHelper, which opens a separate
 * PromotionDatabase for each call. The insert binds its values as parameters. The single-row reads
 * format the SQL text, take one DataRow and map it to a PromotionRecord, and a missing row becomes
 * null.
 */
using System;
using System.Data;
using System.Data.SQLite;
using SOLROTIA.Database.Promotion.Record;
using System.Text;

namespace SOLROTIA.Database.Promotion.List
{
    public class PromotionList
    {
        #region AddPromotion
        /// <summary>
        /// The record's PromotionID is the primary key, so it must not already be in the table.
        /// </summary>
        public static void AddPromotion(PromotionRecord promotion)
        {
            string sql = "INSERT INTO Promotions (PromotionID, Title, Message, URL, IntervalMinutes, LifetimeHours, DateCreated) VALUES (@PromotionID, @Title, @Message, @URL, @IntervalMinutes,@LifetimeHours, @DateCreated)";

            var command = new SQLiteCommand(sql);

            command.Parameters.AddWithValue("@PromotionID", promotion.PromotionID);
            command.Parameters.AddWithValue("@Title", promotion.Title);
            command.Parameters.AddWithValue("@Message", promotion.Message);
            command.Parameters.AddWithValue("@URL", promotion.URL);
            command.Parameters.AddWithValue("@IntervalMinutes", promotion.IntervalMinutes);
            command.Parameters.AddWithValue("@LifetimeHours", promotion.LifetimeHours);
            // DateCreated comes from the local clock at insert time; any DateCreated already set
            // on the record is not written.
            SQLiteParameter p = new SQLiteParameter("@DateCreated", DbType.DateTime);
            p.Value = DateTime.Now;
            command.Parameters.Add(p);

            PromotionHelper.ExecuteInsert(command);
        }
        #endregion

        #region GetPromotion
        public static PromotionRecord GetPromotion(int promotionID)
        {
            StringBuilder sqlb = new StringBuilder("SELECT * FROM Promotions WHERE PromotionID = {0} ");

            string sql = string.Format(sqlb.ToString(), promotionID);

            DataRow row = PromotionHelper.ExecuteRowQuery(sql);

            return MapRowToPromotionRecord(row);
        }

        /// <summary>
        /// Returns the promotion with the highest PromotionID, or null when no row comes back.
        /// </summary>
        public static PromotionRecord GetPromotion()
        {
            string sql = "SELECT * FROM Promotions ORDER BY PromotionID DESC LIMIT 1";
            DataRow row = PromotionHelper.ExecuteRowQuery(sql);

            if (row != null)
            {
                return MapRowToPromotionRecord(row);
            }
            else
            {
                return null;
            }
        }
        #endregion

        #region ClearPromotionTable
        /// <summary>
        /// Removes every promotion row; the table itself stays.
        /// </summary>
        public static void ClearPromotionTable()
        {
            string sql = "DELETE FROM Promotions";

            PromotionHelper.ExecuteNonQuery(sql);
        }
        #endregion
        #region MapRowToPromotionRecord
        private static PromotionRecord MapRowToPromotionRecord(DataRow row)
        {
            // Lets both GetPromotion overloads pass a missing row through as null.
            if (row == null)
            {
                return null;
            }
            // SQLite hands INTEGER columns back as boxed Int64, so each value is unboxed to long
            // before it is narrowed to Int32. Unboxing straight to int would throw
            // InvalidCastException.
            return new PromotionRecord
            {
                PromotionID = (Int32)(long)row["PromotionID"],
                Title = row["Title"].ToString(),
                Message = row["Message"].ToString(),
                URL = row["URL"].ToString(),
                IntervalMinutes = (Int32)(long)row["IntervalMinutes"],
                LifetimeHours = (Int32)(long)row["LifetimeHours"],
                DateCreated = (DateTime)row["DateCreated"]
            };
        }
        #endregion
    }
}
