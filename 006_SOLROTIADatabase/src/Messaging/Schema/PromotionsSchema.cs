/*
 * Describes the Promotions table as SQL fragments: a column definition, the table name, a column
 * list in the same order, and no extra indexes. PromotionID is INTEGER PRIMARY KEY without
 * AUTOINCREMENT, so each insert supplies its own ID, as PromotionList.AddPromotion does.
 */
using SOLROTIA.Database.Schema;
using System.Collections.Generic;

namespace SOLROTIA.Database.Messaging.Schema
{
    public class PromotionsSchema : SchemaDefinition
    {
        #region ISchemaDefinition Members

        #region ColumnDefinition

        public override string ColumnDefinition
        {
            get
            {
                // Every column is NOT NULL, so an insert must bind all seven values.
                return "PromotionID INTEGER PRIMARY KEY, Title NVARCHAR(255) NOT NULL, Message NVARCHAR(1000) NOT NULL, URL NVARCHAR(255) NOT NULL, IntervalMinutes INTEGER NOT NULL, LifetimeHours INTEGER NOT NULL, DateCreated DATETIME NOT NULL"; 
            }
        }
        #endregion

        #region TableName
        public override string TableName
        {
            get { return "Promotions"; }
        }
        #endregion

        #region Columns
        public override string Columns
        {
            get { return "PromotionID, Title, Message, URL, IntervalMinutes, LifetimeHours, DateCreated"; }
        }
        #endregion

        #region CreateIndicesText
        public override IEnumerable<string> CreateIndicesText
        {
            get { return new string[] { }; }
        }
        #endregion

        #endregion

        
    }
}
